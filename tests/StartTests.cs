/*
 * Starts Folines.exe as a separate process and checks what it printed and logged, covering the
 * static start, the Control Center switch, the second-launch signal, and live mode through Lively
 * with and without the fallback. Most runs end on their own through --live-smoke-ms.
 */
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Folines.Tests;

public sealed class StartTests : FolinesTest
{
    /// <summary>
    /// The test expects this file to be absent once the run has closed the wallpapers.
    /// </summary>
    private static readonly string LivelyShownPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Lively Wallpaper",
        "shown-wallpaper");

    [Fact]
    public void StartAppliesStaticWallpaperAndBacksUpTheUsersOwn()
    {
        var own = Path.GetTempFileName();
        // Points the user's wallpaper registry value at a temporary file, so the start has a
        // wallpaper of its own to back up.
        using (var desktop = Registry.CurrentUser.CreateSubKey("Control Panel\\Desktop"))
        {
            desktop.SetValue("Wallpaper", own);
            desktop.Flush();
        }

        try
        {
            using var folines = StartFolines("--live-smoke-ms 500");
            var output = Finish(folines);

            var image = Path.Combine(AppLog.StateDirectory, "folines-static-wallpaper.png");
            Assert.Equal(0, folines.ExitCode);
            // The child process writes this line to its captured standard output.
            Assert.Contains($"desktop wallpaper set to {image}", output);
            Assert.Contains($"Applied safe static wallpaper: {image}", Log);
            using (var bitmap = new Bitmap(image))
            {
                Assert.Equal(SystemInformation.VirtualScreen.Size, bitmap.Size);
            }

            var backup = JsonNode.Parse(File.ReadAllText(Path.Combine(AppLog.StateDirectory, "previous-windows-wallpaper.json")))!;
            // The backup must record the wallpaper path that was set in the registry.
            Assert.Equal(own, backup["wallpaper"]!.GetValue<string>());
        }
        finally
        {
            // Removes the value again, even when an assertion failed.
            using var desktop = Registry.CurrentUser.CreateSubKey("Control Panel\\Desktop");
            desktop.DeleteValue("Wallpaper", throwOnMissingValue: false);
            desktop.Flush();
        }
    }

    [Fact]
    public void ControlCenterSwitchOpensItAtStart()
    {
        // The 1500 ms run leaves time for the form to open before the run ends.
        using var folines = StartFolines("--control-center --live-smoke-ms 1500");
        Finish(folines);

        Assert.Equal(0, folines.ExitCode);
        Assert.Contains("Opened the Control Center.", Log);
    }

    [Fact]
    public void SecondLaunchSignalOpensTheRunningControlCenter()
    {
        using var folines = StartFolines("--live-smoke-ms 6000");
        var deadline = DateTime.Now.AddSeconds(30);
        // Waits up to 30 seconds for the start to finish before sending the signal, so the request
        // reaches a running poll timer.
        while (!Log.Contains("Applied safe static wallpaper") && DateTime.Now < deadline)
        {
            Thread.Sleep(100);
        }

        Assert.DoesNotContain("Opened the Control Center.", Log);
        // The one-second poll claims the request well within the 6000 ms run.
        FolinesCommandBroker.RequestOpenControlCenter();
        Finish(folines);

        Assert.Contains("Opened the Control Center.", Log);
        // The running process has already claimed the request.
        Assert.False(FolinesCommandBroker.ConsumeOpenControlCenterRequest());
    }

    [Fact]
    public void LiveModeShowsThePageThroughLivelyAndClosesItAtTheEnd()
    {
        using var folines = StartFolines("--force-live-with-lively --live-smoke-ms 1000");
        var output = Finish(folines);

        Assert.Equal(0, folines.ExitCode);
        Assert.Contains("Applied neutral live wallpaper base", Log);
        // Lively's process inherits the captured standard output, so what it prints appears in the
        // output here.
        Assert.Contains($"showing {Path.Combine(ConfigStore.WebRoot, "index.html")}", output);
        Assert.Contains("closed wallpapers", output);
        Assert.False(File.Exists(LivelyShownPath));
    }

    [Fact]
    public void LiveModeWithoutLivelyEndsWithExitCodeOne()
    {
        // With a missing executable, Lively throws FileNotFoundException. Without the fallback
        // this ends the start with code 1, before the static wallpaper is applied.
        using var folines = StartFolines("--force-live-with-lively --live-smoke-ms 1000", livelyPath: "/no/such/Lively.exe");
        Finish(folines);

        Assert.Equal(1, folines.ExitCode);
        Assert.Contains("Folines could not apply its wallpaper at start", Log);
        Assert.DoesNotContain("Applied safe static wallpaper", Log);
    }

    [Fact]
    public void LiveModeFailureFallsBackToStaticWhenAllowed()
    {
        // With the fallback the same failure is logged, the static wallpaper is applied, and the
        // run exits with code 0.
        using var folines = StartFolines("--force-live-with-lively --allow-static-fallback --live-smoke-ms 1000", livelyPath: "/no/such/Lively.exe");
        Finish(folines);

        Assert.Equal(0, folines.ExitCode);
        Assert.Contains("Live mode through Lively failed", Log);
        Assert.Contains("Applied safe static wallpaper", Log);
    }
}
