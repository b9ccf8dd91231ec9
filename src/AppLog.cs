namespace Folines;

/// <summary>
/// Appends timestamped lines to the state folder's logs/folines.log; a log that cannot be written
/// is skipped so that logging never stops the program.
/// </summary>
public static class AppLog
{
    private static readonly object Gate = new();

    public static string StateDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Folines");

    public static string LogFilePath => Path.Combine(StateDirectory, "logs", "folines.log");

    public static void Info(string message)
    {
        Write("INFO", message);
    }

    public static void Error(string message, Exception exception)
    {
        Write("ERROR", $"{message}: {exception}");
    }

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                File.AppendAllText(LogFilePath, $"{DateTimeOffset.Now:O} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // The log is best effort: a full disk or a locked file must not end the run.
        }
    }
}
