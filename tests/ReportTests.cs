/*
 * Runs Folines.exe with each report switch, checks the exit code, and reads the report whose path
 * is printed as the last output line.
 */
namespace Folines.Tests;

public sealed class ReportTests : FolinesTest
{
    [Fact]
    public void DiagnosticsReportDescribesTheInstall()
    {
        var report = RunReport("--diagnostics", expectedExitCode: 0);

        // Expects the shipped config to hold two text themes and two color themes.
        Assert.Contains("loaded=True textThemes=2 colorThemes=2", report);
        Assert.Contains($"Log file: {AppLog.LogFilePath}", report);
        Assert.Contains("screen 1 -> slot 2", report);
        Assert.Contains($"Lively executable: {LivelyLauncher.ExecutablePath} exists=True", report);
        // The state folder starts empty, so the backup file cannot exist yet.
        Assert.Contains("exists=False", report.Split('\n').Last(line => line.StartsWith("Previous wallpaper backup")));
    }

    [Fact]
    public void HostReportFindsNoWorkerWithoutTheSpawnMessage()
    {
        var report = RunReport("--host-diagnostics", expectedExitCode: 0);

        Assert.Contains("WorkerW after it: none found", report);
        Assert.Contains("Live wallpaper host available: False", report);
        // Without the spawn switch no message is sent, so the message value never appears in the
        // report.
        Assert.DoesNotContain("0x052C", report);
    }

    [Fact]
    public void HostReportFindsTheWorkerAfterTheSpawnMessage()
    {
        var report = RunReport("--host-diagnostics --spawn-worker-for-host-diagnostics", expectedExitCode: 0);

        // A successful SendMessageTimeout prints its non-zero result as 1.
        Assert.Contains("Sent 0x052C to Progman: returned=1", report);
        Assert.Matches("WorkerW after it: 0x[0-9A-F]+", report);
        Assert.Contains("Live wallpaper host available: True", report);
    }

    [Fact]
    public void SelfTestPassesOnAGoodInstall()
    {
        var report = RunReport("--self-test", expectedExitCode: 0);

        // The four checks are config, screens, slots and preview, and all must pass.
        Assert.Equal(4, report.Split('\n').Count(line => line.StartsWith("PASS")));
        Assert.Contains("OVERALL PASS", report);
    }

    [Fact]
    public void SelfTestFailsWithoutTheConfig()
    {
        // A copy of the program folder whose web/ lacks config.json.
        var program = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // The web folder is created empty, so reading config.json fails and the config comes back
        // as an empty object.
        Directory.CreateDirectory(Path.Combine(program, "web"));
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(file => file.EndsWith(".dll") || file.Contains("Folines.exe")))
        {
            File.Copy(file, Path.Combine(program, Path.GetFileName(file)));
        }

        // Zero theme counts fail the config check, which sets exit code 1.
        var report = RunReport("--self-test", expectedExitCode: 1, program);

        Assert.Contains("FAIL config:", report);
        Assert.Contains("OVERALL FAIL", report);
    }

    [Fact]
    public void PreviewRenderReportNamesThePngAndSlots()
    {
        var report = RunReport("--preview-render", expectedExitCode: 0);

        var preview = report.Split('\n').Single(line => line.StartsWith("Preview: ")).Substring("Preview: ".Length).Trim();
        Assert.True(File.Exists(preview));
        Assert.Contains("screen 1 -> slot 2", report);
        // Rendering a preview must not write the static wallpaper image.
        Assert.False(File.Exists(Path.Combine(AppLog.StateDirectory, "folines-static-wallpaper.png")));
    }

    private static string RunReport(string arguments, int expectedExitCode, string? programFolder = null)
    {
        using var folines = StartFolines(arguments, programFolder: programFolder);
        var output = Finish(folines);

        Assert.Equal(expectedExitCode, folines.ExitCode);
        // The last output line is the path that Save printed.
        var path = output.Trim().Split('\n').Last().Trim();
        Assert.StartsWith(AppDiagnostics.DiagnosticsDirectory, path);
        return File.ReadAllText(path);
    }
}
