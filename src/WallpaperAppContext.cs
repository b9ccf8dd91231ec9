/*
 * Holds the run between start and exit. At start it picks live mode or the static wallpaper, and
 * any start failure ends the process with code 1. A one-second timer polls for a pending Control
 * Center request and opens the form when it claims one. An optional second timer ends the run
 * after a set number of milliseconds. ExitThreadCore stops both timers, closes the form and, in
 * live mode, closes Lively's wallpapers.
 */
namespace Folines;

/// <summary>
/// Keeps Folines running after the start: applies the wallpaper, polls the second-launch signal
/// once a second and opens the Control Center.
/// </summary>
internal sealed class WallpaperAppContext : ApplicationContext
{
    private readonly string webRoot = ConfigStore.WebRoot;
    private readonly bool liveMode;
    private readonly System.Windows.Forms.Timer commandTimer = new() { Interval = 1000 };
    private readonly System.Windows.Forms.Timer smokeTimer = new();
    /// <summary>
    /// Null until the first open; it is replaced once the form has been disposed.
    /// </summary>
    private ControlCenterForm? controlCenter;

    public WallpaperAppContext(Program.RunOptions options)
    {
        try
        {
            // The && means Lively is tried only when live mode is forced. A false result,
            // including a fallback, applies the static wallpaper instead.
            liveMode = options.ForceLiveWithLively && StartLiveMode(options.AllowStaticFallback);
            if (!liveMode)
            {
                StaticWallpaperRenderer.Apply(webRoot);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Folines could not apply its wallpaper at start", ex);
            // Ends the process at once with exit code 1, so no timer or form is ever created.
            Environment.Exit(1);
        }

        commandTimer.Tick += (_, _) =>
        {
            // Each request is claimed once, so one signal opens the form once.
            if (FolinesCommandBroker.ConsumeOpenControlCenterRequest())
            {
                OpenControlCenter();
            }
        };
        commandTimer.Start();

        // Zero or a negative value leaves the smoke timer unstarted, and the run continues until
        // it is ended.
        if (options.LiveSmokeTestMilliseconds > 0)
        {
            smokeTimer.Interval = options.LiveSmokeTestMilliseconds;
            smokeTimer.Tick += (_, _) =>
            {
                AppLog.Info($"Ending the run after {options.LiveSmokeTestMilliseconds} ms.");
                ExitThread();
            };
            smokeTimer.Start();
        }

        if (options.OpenControlCenter)
        {
            OpenControlCenter();
        }
    }

    public void OpenControlCenter()
    {
        if (controlCenter is null || controlCenter.IsDisposed)
        {
            // Passing ExitThread makes the form's Exit button end the whole run through
            // ExitThreadCore.
            controlCenter = new ControlCenterForm(webRoot, liveMode, ExitThread);
            controlCenter.Show();
        }

        // Runs on every call, bringing an existing or minimized form back to the front; the log
        // line is written each time.
        controlCenter.WindowState = FormWindowState.Normal;
        controlCenter.Activate();
        AppLog.Info("Opened the Control Center.");
    }

    protected override void ExitThreadCore()
    {
        // The timers stop first so that no tick reopens the form during shutdown.
        commandTimer.Stop();
        smokeTimer.Stop();
        controlCenter?.Close();
        if (liveMode)
        {
            try
            {
                LivelyLauncher.CloseWallpapers();
            }
            catch (Exception ex)
            {
                // A failure is only logged, so shutdown still reaches the base call.
                AppLog.Error("Could not close Lively's wallpapers", ex);
            }
        }

        AppLog.Info("Folines run ended.");
        base.ExitThreadCore();
    }

    /// <summary>
    /// Shows web/index.html through Lively over a neutral base. Returns false when Lively fails and
    /// the static fallback is allowed; without the fallback the failure is thrown.
    /// </summary>
    private bool StartLiveMode(bool allowStaticFallback)
    {
        // The neutral base is applied before Lively is tried, so it is already in place when the
        // fallback then applies the static wallpaper.
        StaticWallpaperRenderer.ApplyNeutralBase(webRoot);
        try
        {
            LivelyLauncher.ShowWallpaper(Path.Combine(webRoot, "index.html"));
            AppLog.Info("Live wallpaper shown through Lively.");
            return true;
        }
        catch (Exception ex) when (allowStaticFallback)
        {
            AppLog.Error("Live mode through Lively failed; applying the safe static wallpaper instead", ex);
            return false;
        }
    }
}
