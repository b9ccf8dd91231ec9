/*
 * Builds the Control Center window: labels for the mode and screens, three action buttons and a
 * status label, stacked top to bottom. The screen description is captured once, when the form is
 * built. Both wallpaper actions run through ShowResult, which writes either the outcome or the
 * failure into the status label and the log, so no exception escapes a click. The exit action
 * comes from the caller and runs as given.
 */
namespace Folines;

/// <summary>
/// The Control Center window: shows the mode and the screens, renders a preview, restores the
/// previous wallpaper and ends Folines.
/// </summary>
internal sealed class ControlCenterForm : Form
{
    private readonly string webRoot;
    private readonly bool liveMode;
    /// <summary>
    /// The name lets tests find the label. A maximum width of 560 with height 0 wraps long text and
    /// leaves the height unlimited.
    /// </summary>
    private readonly Label statusLabel = new() { Name = "statusLabel", AutoSize = true, MaximumSize = new Size(560, 0) };

    public ControlCenterForm(string webRoot, bool liveMode, Action exitFolines)
    {
        this.webRoot = webRoot;
        this.liveMode = liveMode;
        Text = "Folines Control Center";
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        StartPosition = FormStartPosition.CenterScreen;

        var layout = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(12)
        };
        layout.Controls.Add(new Label { AutoSize = true, Text = $"Mode: {(liveMode ? "live" : "static")}" });
        layout.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            Text = $"Screens: {ScreenInventory.Describe(ScreenInventory.GetUsableScreens())}"
        });
        layout.Controls.Add(CreateButton("Render preview", RenderPreview));
        layout.Controls.Add(CreateButton("Restore previous wallpaper", RestorePreviousWallpaper));
        layout.Controls.Add(CreateButton("Exit Folines", exitFolines));
        layout.Controls.Add(statusLabel);
        // The layout panel is the form's first control, and the tests reach the buttons through
        // it.
        Controls.Add(layout);
    }

    private static Button CreateButton(string text, Action action)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => action();
        return button;
    }

    private void RenderPreview()
    {
        ShowResult("Render preview", () => $"Preview written to {StaticWallpaperRenderer.RenderPreview(webRoot)}");
    }

    private void RestorePreviousWallpaper()
    {
        ShowResult("Restore previous wallpaper", () =>
        {
            // In live mode Lively's wallpapers are closed first; if that throws, the restore is
            // skipped and the failure is shown.
            if (liveMode)
            {
                LivelyLauncher.CloseWallpapers();
            }

            var restored = StaticWallpaperRenderer.RestorePreviousWallpaper();
            // A null result means there was no backup to restore.
            return restored is null ? "No previous wallpaper backup exists." : $"Restored previous wallpaper: {restored}";
        });
    }

    private void ShowResult(string action, Func<string> run)
    {
        try
        {
            statusLabel.Text = run();
            AppLog.Info($"Control Center: {statusLabel.Text}");
        }
        catch (Exception ex)
        {
            statusLabel.Text = $"{action} failed: {ex.Message}";
            AppLog.Error($"Control Center: {action} failed", ex);
        }
    }
}
