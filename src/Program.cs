/*
 * Parses command-line flags and, when a diagnostic flag is set, writes that report and exits.
 * Otherwise it claims a named mutex so that only the first instance runs the WinForms message loop
 * with WallpaperAppContext. A later instance instead asks the running one, through
 * FolinesCommandBroker, to open its Control Center, and then exits.
 */
namespace Folines;

internal static class Program
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current user session, so instances in other
    /// sessions do not collide.
    /// </summary>
    private const string MutexName = @"Local\Folines.SingleInstance";

    [STAThread]
    private static void Main(string[] args)
    {
        var options = RunOptions.Parse(args);
        AppLog.Info($"Program entry args=[{string.Join(" ", args)}] options={options}.");

        // Diagnostic modes are checked in this order, and the first set flag wins; they return
        // before the mutex is created, so they can run beside a live instance.
        if (options.DiagnosticsOnly)
        {
            AppDiagnostics.WriteReport();
            return;
        }

        if (options.HostDiagnosticsOnly)
        {
            AppDiagnostics.WriteHostReport(options.SpawnWorkerForHostDiagnostics);
            return;
        }

        if (options.SelfTestOnly)
        {
            AppDiagnostics.WriteSelfTestReport();
            return;
        }

        if (options.PreviewRenderOnly)
        {
            AppDiagnostics.WritePreviewRenderReport(null);
            return;
        }

        // The first instance owns the mutex, and the using declaration holds it until Main returns
        // after Application.Run ends.
        using var mutex = new Mutex(initiallyOwned: true, MutexName, out var isPrimaryInstance);
        if (!isPrimaryInstance)
        {
            AppLog.Info("Another Folines instance is already running; requesting its Control Center.");
            FolinesCommandBroker.RequestOpenControlCenter();
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // With CatchException mode, UI thread exceptions arrive here and are logged, and the app
        // exits instead of continuing.
        Application.ThreadException += (_, e) =>
        {
            AppLog.Error("Unhandled UI thread exception", e.Exception);
            Application.Exit();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception exception)
            {
                AppLog.Error("Unhandled process exception", exception);
                return;
            }

            AppLog.Info($"Unhandled process exception: {e.ExceptionObject}");
        };
        Application.Run(new WallpaperAppContext(options));
    }

    public sealed record RunOptions(
        bool OpenControlCenter,
        bool AllowStaticFallback,
        bool ForceLiveWithLively,
        bool DiagnosticsOnly,
        bool HostDiagnosticsOnly,
        bool SpawnWorkerForHostDiagnostics,
        bool SelfTestOnly,
        bool PreviewRenderOnly,
        int LiveSmokeTestMilliseconds)
    {
        /// <summary>
        /// Flags match case-insensitively anywhere in the arguments, and unknown arguments are
        /// ignored.
        /// </summary>
        public static RunOptions Parse(IEnumerable<string> args)
        {
            var argumentSet = args.ToHashSet(StringComparer.OrdinalIgnoreCase);
            return new RunOptions(
                argumentSet.Contains("--control-center"),
                argumentSet.Contains("--allow-static-fallback"),
                argumentSet.Contains("--force-live-with-lively"),
                argumentSet.Contains("--diagnostics"),
                argumentSet.Contains("--host-diagnostics"),
                argumentSet.Contains("--spawn-worker-for-host-diagnostics"),
                argumentSet.Contains("--self-test"),
                argumentSet.Contains("--preview-render"),
                ReadIntArg(args.ToArray(), "--live-smoke-ms", 0));
        }

        private static int ReadIntArg(string[] args, string name, int fallback)
        {
            // The loop stops one short of the end because the value must follow the name. For the
            // arguments "--live-smoke-ms 500" the result is 500, while a name with no integer
            // after it is skipped.
            for (var index = 0; index < args.Length - 1; index++)
            {
                if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(args[index + 1], out var value))
                {
                    return value;
                }
            }

            return fallback;
        }
    }
}
