/*
 * Gathers install, configuration, screen and desktop-window facts into plain-text reports, one
 * public method per report switch. Each method builds a list of lines and hands it to Save, which
 * adds a header line, writes a timestamped file into the diagnostics folder, logs the path and
 * prints it as the last console line. The host report walks the desktop's top-level windows
 * through user32. The self-test and preview-render reports set exit code 1 on failure, so a
 * calling script can test the outcome.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Folines;

/// <summary>
/// Writes the report switches' text files into the diagnostics folder. None of them changes the
/// desktop wallpaper or touches the Control Center signal.
/// </summary>
public static class AppDiagnostics
{
    /// <summary>
    /// Sent to Progman only when the host report is asked for it; the tests expect a WorkerW window
    /// after it is sent and none without it.
    /// </summary>
    private const uint SpawnWorkerMessage = 0x052C;
    /// <summary>
    /// Zero is SMTO_NORMAL, so the only limit on the wait is the timeout passed alongside it.
    /// </summary>
    private const uint SendMessageNormal = 0x0000;

    /// <summary>
    /// Recomputed from the state folder on every read; the tests check that report and preview
    /// paths start with this folder.
    /// </summary>
    public static string DiagnosticsDirectory => Path.Combine(AppLog.StateDirectory, "diagnostics");

    /// <summary>
    /// Returning true from the callback makes EnumWindows continue through every top-level window.
    /// </summary>
    private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? className, string? windowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string? className, string? windowName);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

    /// <summary>
    /// Returns zero when the call fails or times out; the window's reply goes to result.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeout(IntPtr window, uint message, IntPtr wParam, IntPtr lParam, uint flags, uint timeoutMilliseconds, out IntPtr result);

    public static void WriteReport()
    {
        var webRoot = ConfigStore.WebRoot;
        var store = new ConfigStore(webRoot);
        // A missing or unreadable config comes back as an empty object, so loaded= prints False
        // and both theme counts print 0.
        var config = store.Read();
        var screens = ScreenInventory.GetUsableScreens();
        var backupPath = StaticWallpaperRenderer.PreviousWallpaperBackupPath(AppLog.StateDirectory);
        var lines = new List<string>
        {
            $"Version: {typeof(AppDiagnostics).Assembly.GetName().Version}",
            $"OS: {Environment.OSVersion}",
            $"Runtime: {RuntimeInformation.FrameworkDescription}",
            $"Program folder: {AppContext.BaseDirectory}",
            $"Web root: {webRoot}",
            $"Config: {store.ConfigPath} loaded={config.Count > 0} textThemes={CountThemes(config, "textThemes")} colorThemes={CountThemes(config, "colorThemes")}",
            $"State folder: {AppLog.StateDirectory}",
            $"Log file: {AppLog.LogFilePath}",
            $"Screens: {ScreenInventory.Describe(screens)}",
            $"Virtual screen: {SystemInformation.VirtualScreen}",
            $"Slots: {DescribeSlots(screens, store.ReadScreenOrder())}",
            $"Lively executable: {LivelyLauncher.ExecutablePath} exists={File.Exists(LivelyLauncher.ExecutablePath)}",
            $"Previous wallpaper backup: {backupPath} exists={File.Exists(backupPath)}"
        };
        // Save adds the header line and prints the path that the report tests read back.
        Save("diagnostics", lines);
    }

    public static void WriteHostReport(bool spawnWorker)
    {
        var lines = new List<string>();
        // Zero when no Progman window exists; the message is then skipped but the window search
        // still runs.
        var progman = FindWindow("Progman", null);
        lines.Add($"Progman: {DescribeHandle(progman)}");
        if (spawnWorker && progman != IntPtr.Zero)
        {
            // Waits at most 1000 ms; returned is non-zero on success and prints as 1.
            var sent = SendMessageTimeout(progman, SpawnWorkerMessage, IntPtr.Zero, IntPtr.Zero, SendMessageNormal, 1000, out var result);
            lines.Add($"Sent 0x052C to Progman: returned={sent} result={result}");
        }

        var defViewHost = IntPtr.Zero;
        var workerW = IntPtr.Zero;
        EnumWindows((window, _) =>
        {
            // A top-level window that owns a SHELLDLL_DefView child counts as its host. If several
            // windows match, the last one enumerated overwrites the earlier handles.
            if (FindWindowEx(window, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero)
            {
                defViewHost = window;
                // With a zero parent, FindWindowEx searches top-level windows, starting after the
                // host in z-order, so this finds the first WorkerW behind it.
                workerW = FindWindowEx(IntPtr.Zero, window, "WorkerW", null);
            }

            return true;
        }, IntPtr.Zero);
        lines.Add($"SHELLDLL_DefView host: {DescribeHandle(defViewHost)}");
        lines.Add($"WorkerW after it: {DescribeHandle(workerW)}");
        // Availability rests on the WorkerW handle alone, not on the host handle.
        lines.Add($"Live wallpaper host available: {workerW != IntPtr.Zero}");
        Save("host-diagnostics", lines);
    }

    public static void WriteSelfTestReport()
    {
        var webRoot = ConfigStore.WebRoot;
        var store = new ConfigStore(webRoot);
        var config = store.Read();
        var screens = ScreenInventory.GetUsableScreens();
        var slots = ScreenSlotResolver.ResolveSlots(screens.Select(screen => screen.Bounds).ToArray(), store.ReadScreenOrder());
        var lines = new List<string>();
        var passed = true;
        // The local function records every check without stopping, so a failed check never hides
        // the ones after it.
        void Check(string name, bool ok, string detail)
        {
            // Once any check fails, passed stays false for the rest of the run.
            passed &= ok;
            lines.Add($"{(ok ? "PASS" : "FAIL")} {name}: {detail}");
        }

        var textThemes = CountThemes(config, "textThemes");
        var colorThemes = CountThemes(config, "colorThemes");
        Check("config", textThemes > 0 && colorThemes > 0, $"{store.ConfigPath} textThemes={textThemes} colorThemes={colorThemes}");
        Check("screens", screens.Length > 0, ScreenInventory.Describe(screens));
        Check(
            "slots",
            slots.Count == screens.Length && slots.Distinct().Count() == slots.Count && slots.All(slot => slot is >= 1 and <= ScreenInventory.MaxManagedScreens),
            string.Join(",", slots));
        try
        {
            var preview = StaticWallpaperRenderer.RenderPreview(webRoot);
            // Disposing the image releases the file that Image.FromFile keeps open.
            using var image = Image.FromFile(preview);
            // The preview must cover the whole virtual screen. A render or load exception becomes
            // a FAIL line carrying only the exception message.
            Check("preview", image.Size == SystemInformation.VirtualScreen.Size, $"{preview} {image.Width}x{image.Height}");
        }
        catch (Exception ex)
        {
            Check("preview", false, ex.Message);
        }

        lines.Add(passed ? "OVERALL PASS" : "OVERALL FAIL");
        Save("self-test", lines);
        if (!passed)
        {
            // Only the exit code is set here; the report file is written either way.
            Environment.ExitCode = 1;
        }
    }

    public static void WritePreviewRenderReport(JsonObject? config)
    {
        var lines = new List<string>();
        var screens = ScreenInventory.GetUsableScreens();
        try
        {
            // The given config, which may be null, goes to the renderer.
            lines.Add($"Preview: {StaticWallpaperRenderer.RenderPreview(ConfigStore.WebRoot, config)}");
        }
        catch (Exception ex)
        {
            AppLog.Error("Preview render failed", ex);
            lines.Add($"Preview render failed: {ex}");
            // On failure the report is still written, followed by the screen and slot lines.
            Environment.ExitCode = 1;
        }

        lines.Add($"Screens: {ScreenInventory.Describe(screens)}");
        // The slot order comes from the stored config file, not from the config passed in.
        lines.Add($"Slots: {DescribeSlots(screens, new ConfigStore(ConfigStore.WebRoot).ReadScreenOrder())}");
        Save("preview-render", lines);
    }

    private static int CountThemes(JsonObject config, string name)
    {
        // A missing key or a value that is not an array counts as 0.
        return config[name] is JsonArray themes ? themes.Count : 0;
    }

    private static string DescribeSlots(Screen[] screens, IReadOnlyList<int> storedOrder)
    {
        var slots = ScreenSlotResolver.ResolveSlots(screens.Select(screen => screen.Bounds).ToArray(), storedOrder);
        // For example, two screens and an empty stored order give "stored order [] -> screen 1 ->
        // slot 2 | screen 2 -> slot 1".
        return $"stored order [{string.Join(",", storedOrder)}] -> " +
            string.Join(" | ", slots.Select((slot, index) => $"screen {index + 1} -> slot {slot}"));
    }

    private static string DescribeHandle(IntPtr handle)
    {
        // Prints uppercase hex without padding, for example 0x1A2B, the form the host tests match.
        return handle == IntPtr.Zero ? "none found" : $"0x{handle.ToInt64():X}";
    }

    private static void Save(string kind, List<string> lines)
    {
        Directory.CreateDirectory(DiagnosticsDirectory);
        // The name has one-second resolution, so two reports of the same kind within one second
        // share a file and the second overwrites the first.
        var path = Path.Combine(DiagnosticsDirectory, $"folines-{kind}-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        // The header is inserted into the caller's list, so that list changes too.
        lines.Insert(0, $"Folines {kind} report, {DateTimeOffset.Now:O}");
        File.WriteAllLines(path, lines);
        AppLog.Info($"Wrote {kind} report: {path}");
        // Printed last so that a caller can take the final output line as the report path.
        Console.WriteLine(path);
    }
}
