using System.Diagnostics;

namespace Folines;

/// <summary>
/// Runs Lively Wallpaper's executable to show or close a web wallpaper. A command fails with an
/// exception when the executable is missing, exits non-zero or does not exit within ten seconds.
/// </summary>
public static class LivelyLauncher
{
    private const int CommandTimeoutMilliseconds = 10_000;

    public static string ExecutablePath =>
        Environment.GetEnvironmentVariable("FOLINES_LIVELY_PATH") is { Length: > 0 } configuredPath
            ? configuredPath
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs",
                "Lively Wallpaper",
                "Lively.exe");

    public static void ShowWallpaper(string pagePath)
    {
        Run($"setwp --file \"{pagePath}\"");
    }

    public static void CloseWallpapers()
    {
        Run("closewp --monitor -1");
    }

    private static void Run(string arguments)
    {
        var executable = ExecutablePath;
        if (!File.Exists(executable))
        {
            throw new FileNotFoundException("Lively Wallpaper's executable was not found.", executable);
        }

        using var process = Process.Start(new ProcessStartInfo(executable, arguments) { UseShellExecute = false })!;
        if (!process.WaitForExit(CommandTimeoutMilliseconds))
        {
            throw new TimeoutException($"Lively did not finish '{arguments}' within {CommandTimeoutMilliseconds} ms.");
        }

        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"Lively exited with code {process.ExitCode} for '{arguments}'.");
        }

        AppLog.Info($"Lively ran '{arguments}'.");
    }
}
