/*
 * Signals a request to open the Control Center across processes through a file under local
 * application data; writing creates the signal and a successful delete consumes it.
 */
namespace Folines;

public static class FolinesCommandBroker
{
    private static string CommandRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Folines",
        "commands");

    private static string OpenControlCenterPath => Path.Combine(CommandRoot, "open-control-center.signal");

    public static void RequestOpenControlCenter()
    {
        Directory.CreateDirectory(CommandRoot);
        File.WriteAllText(OpenControlCenterPath, DateTimeOffset.UtcNow.ToString("O"));
    }

    public static bool ConsumeOpenControlCenterRequest()
    {
        if (!File.Exists(OpenControlCenterPath))
        {
            return false;
        }

        try
        {
            File.Delete(OpenControlCenterPath);
            return true;
        }
        catch (IOException)
        {
            // If the delete fails, the file stays and a later call can still consume the request.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
