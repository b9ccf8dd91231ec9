using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Folines.Tests;

/// <summary>
/// Each test starts from an empty Folines state folder. The test command points the profile at a
/// temporary folder, so no test touches the user's own.
/// </summary>
public abstract class FolinesTest
{
    protected FolinesTest()
    {
        if (Directory.Exists(AppLog.StateDirectory))
        {
            Directory.Delete(AppLog.StateDirectory, recursive: true);
        }
    }

    protected static string Log => File.Exists(AppLog.LogFilePath) ? File.ReadAllText(AppLog.LogFilePath) : string.Empty;

    /// <summary>Starts Folines.exe as a user does, with standard output captured.</summary>
    protected static Process StartFolines(string arguments, string? livelyPath = null, string? programFolder = null)
    {
        var info = new ProcessStartInfo(Path.Combine(programFolder ?? AppContext.BaseDirectory, "Folines.exe"), arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        if (livelyPath is not null)
        {
            info.EnvironmentVariables["FOLINES_LIVELY_PATH"] = livelyPath;
        }

        return Process.Start(info)!;
    }

    /// <summary>Waits for the run to end and returns what it printed.</summary>
    protected static string Finish(Process folines)
    {
        var output = folines.StandardOutput.ReadToEnd();
        Assert.True(folines.WaitForExit(60_000), "Folines did not end.");
        return output;
    }
}
