/*
 * Drives the Control Center's three buttons on a fresh state folder and checks the status text and
 * the exit callback.
 */
namespace Folines.Tests;

public sealed class ControlCenterTests : FolinesTest
{
    [Fact]
    public void ButtonsRenderRestoreAndExit()
    {
        var exited = false;
        using var form = new ControlCenterForm(ConfigStore.WebRoot, liveMode: false, () => exited = true);
        form.Show();
        var status = form.Controls.Find("statusLabel", searchAllChildren: true).Single();

        Click(form, "Render preview");
        var preview = status.Text.Substring("Preview written to ".Length);
        Assert.True(File.Exists(preview));
        // Previews are expected to be written under the diagnostics folder.
        Assert.StartsWith(AppDiagnostics.DiagnosticsDirectory, preview);

        Click(form, "Restore previous wallpaper");
        // The base class empties the state folder first, so no backup exists.
        Assert.Equal("No previous wallpaper backup exists.", status.Text);

        Click(form, "Exit Folines");
        Assert.True(exited);
    }

    private static void Click(Form form, string text)
    {
        var layout = form.Controls[0];
        layout.Controls.OfType<Button>().Single(button => button.Text == text).PerformClick();
    }
}
