/*
 * Renders a per-monitor wallpaper image from the theme configuration and either installs it as the
 * Windows desktop wallpaper or writes it as a preview without touching the desktop. Apply and
 * ApplyNeutralBase render into fixed file names under the per-user local application data folder,
 * save the user's current wallpaper settings to a JSON backup, and then set the new image;
 * RestorePreviousWallpaper reads that backup back. Render builds one bitmap covering the whole
 * virtual screen and paints each monitor's area with a gradient, a grid, particles and optionally
 * a quote, with themes resolved per screen slot. The backup must be taken before ApplyWallpaper
 * changes the registry, and it is skipped when the current wallpaper is already one of the
 * generated files, so the user's own wallpaper stays recorded.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Folines;

/// <summary>
/// The class has no fields beyond constants; what persists between calls is the backup JSON, the
/// rendered PNGs and the values under the current user's Control Panel\Desktop registry key.
/// </summary>
public static class StaticWallpaperRenderer
{
    /// <summary>
    /// Combining the two flags in ApplyWallpaper asks Windows to persist the new wallpaper to the
    /// user profile and broadcast the change to running applications.
    /// </summary>
    private const int SpiSetDesktopWallpaper = 20;
    private const int SpifUpdateIniFile = 0x01;
    private const int SpifSendChange = 0x02;

    /// <summary>
    /// SetLastError is set so that, when the call returns false, Marshal.GetLastWin32Error in
    /// ApplyWallpaper reports the real cause.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SystemParametersInfo(int action, int uParam, string value, int winIni);

    /// <summary>
    /// The output name never changes, so each call overwrites the previous image. The backup runs
    /// after rendering but before ApplyWallpaper, because it reads the registry's current Wallpaper
    /// value, which ApplyWallpaper replaces.
    /// </summary>
    public static string Apply(string webRoot)
    {
        var stateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Folines");
        Directory.CreateDirectory(stateRoot);
        var output = Path.Combine(stateRoot, "folines-static-wallpaper.png");
        Render(webRoot, output, drawQuotes: true);
        BackupCurrentWallpaperIfNeeded(stateRoot, output);
        ApplyWallpaper(output);
        AppLog.Info($"Applied safe static wallpaper: {output}");
        return output;
    }

    /// <summary>
    /// Follows the same sequence as Apply, but without quotes and into a separate file.
    /// IsFolinesGeneratedWallpaper recognises both file names, so switching between the two modes
    /// never overwrites the saved user wallpaper.
    /// </summary>
    public static string ApplyNeutralBase(string webRoot)
    {
        var stateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Folines");
        Directory.CreateDirectory(stateRoot);
        var output = Path.Combine(stateRoot, "folines-live-base.png");
        Render(webRoot, output, drawQuotes: false);
        BackupCurrentWallpaperIfNeeded(stateRoot, output);
        ApplyWallpaper(output);
        AppLog.Info($"Applied neutral live wallpaper base: {output}");
        return output;
    }

    /// <summary>
    /// Returns null only when no backup file exists. A backup that has no path, or that points to
    /// an image which has since been deleted, throws instead, and malformed JSON makes
    /// JsonNode.Parse throw. The backup file is left in place, so restoring again reapplies the
    /// same wallpaper.
    /// </summary>
    public static string? RestorePreviousWallpaper()
    {
        var stateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Folines");
        var backupPath = PreviousWallpaperBackupPath(stateRoot);
        if (!File.Exists(backupPath))
        {
            AppLog.Info("No previous Windows wallpaper backup exists.");
            return null;
        }

        var backup = JsonNode.Parse(File.ReadAllText(backupPath))?.AsObject();
        var previousWallpaperPath = backup?["wallpaper"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(previousWallpaperPath))
        {
            throw new InvalidOperationException("Previous Windows wallpaper backup does not include a wallpaper path.");
        }

        if (!File.Exists(previousWallpaperPath))
        {
            throw new FileNotFoundException("Previous Windows wallpaper file no longer exists.", previousWallpaperPath);
        }

        // Missing style values fall back to the same defaults that ApplyWallpaper uses.
        var wallpaperStyle = backup?["wallpaperStyle"]?.GetValue<string>() ?? "22";
        var tileWallpaper = backup?["tileWallpaper"]?.GetValue<string>() ?? "0";
        ApplyWallpaper(previousWallpaperPath, wallpaperStyle, tileWallpaper);
        AppLog.Info($"Restored previous Windows wallpaper: {previousWallpaperPath}");
        return previousWallpaperPath;
    }

    public static string RenderPreview(string webRoot)
    {
        return RenderPreview(webRoot, null);
    }

    /// <summary>
    /// Writes a timestamped PNG to the diagnostics directory and never touches the registry or the
    /// backup. A non-null config is rendered instead of the stored configuration, and its screen
    /// order is tried first.
    /// </summary>
    public static string RenderPreview(string webRoot, JsonObject? config)
    {
        Directory.CreateDirectory(AppDiagnostics.DiagnosticsDirectory);
        var output = Path.Combine(AppDiagnostics.DiagnosticsDirectory, $"folines-preview-{DateTime.Now:yyyyMMdd-HHmmss}.png");
        Render(webRoot, output, drawQuotes: true, config);
        AppLog.Info($"Rendered non-invasive wallpaper preview: {output}");
        return output;
    }

    /// <summary>
    /// The style values are written before the wallpaper call, which then persists and broadcasts
    /// the change. If the Desktop key cannot be opened, the null-conditional calls skip those
    /// writes and only the image is set. A rejected update throws InvalidOperationException
    /// carrying the Win32 error code.
    /// </summary>
    private static void ApplyWallpaper(string path, string wallpaperStyle = "22", string tileWallpaper = "0")
    {
        using (var desktop = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop", writable: true))
        {
            desktop?.SetValue("WallpaperStyle", wallpaperStyle);
            desktop?.SetValue("TileWallpaper", tileWallpaper);
        }

        if (!SystemParametersInfo(SpiSetDesktopWallpaper, 0, path, SpifUpdateIniFile | SpifSendChange))
        {
            throw new InvalidOperationException($"Windows rejected the wallpaper update. Win32={Marshal.GetLastWin32Error()}");
        }
    }

    /// <summary>
    /// Every exception is logged and swallowed, so a failed backup never stops the wallpaper from
    /// being applied. When the current wallpaper path is empty, nothing is written and any older
    /// backup is kept.
    /// </summary>
    private static void BackupCurrentWallpaperIfNeeded(string stateRoot, string nextWallpaperPath)
    {
        try
        {
            using var desktop = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop", writable: false);
            var currentWallpaper = desktop?.GetValue("Wallpaper") as string;
            if (string.IsNullOrWhiteSpace(currentWallpaper))
            {
                AppLog.Info("Skipping Windows wallpaper backup because the current wallpaper path is empty.");
                return;
            }

            // Skipping here preserves the first captured user wallpaper. For example, if Apply
            // runs twice, the second call sees the generated static image as current and leaves
            // the backup pointing at the user's original image.
            if (IsSamePath(currentWallpaper, nextWallpaperPath) || IsFolinesGeneratedWallpaper(currentWallpaper, stateRoot))
            {
                AppLog.Info("Keeping existing previous Windows wallpaper backup because the current wallpaper is Folines-generated.");
                return;
            }

            // Style and tile values are stored as the registry strings; absent or non-string
            // values default to "22" and "0", matching ApplyWallpaper's defaults. The savedAt
            // field uses the round-trip "O" format with the invariant culture.
            var backup = new JsonObject
            {
                ["savedAt"] = DateTimeOffset.Now.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                ["wallpaper"] = currentWallpaper,
                ["wallpaperStyle"] = desktop?.GetValue("WallpaperStyle") as string ?? "22",
                ["tileWallpaper"] = desktop?.GetValue("TileWallpaper") as string ?? "0"
            };

            Directory.CreateDirectory(stateRoot);
            File.WriteAllText(
                PreviousWallpaperBackupPath(stateRoot),
                backup.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            AppLog.Info($"Saved previous Windows wallpaper before applying Folines fallback: {currentWallpaper}");
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not save previous Windows wallpaper state", ex);
        }
    }

    internal static string PreviousWallpaperBackupPath(string stateRoot)
    {
        return Path.Combine(stateRoot, "previous-windows-wallpaper.json");
    }

    /// <summary>
    /// A separator is appended to the root before the prefix test, so a sibling folder whose name
    /// only begins the same way does not match. For example, a root of ...\Folines matches
    /// ...\Folines\folines-live-base.png but not ...\FolinesOld\folines-live-base.png. Files with
    /// either name in subfolders of the root also match, and any exception during path
    /// normalisation yields false.
    /// </summary>
    private static bool IsFolinesGeneratedWallpaper(string path, string stateRoot)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            var fullStateRoot = Path.GetFullPath(stateRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!fullPath.StartsWith(fullStateRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var fileName = Path.GetFileName(fullPath);
            return fileName.Equals("folines-static-wallpaper.png", StringComparison.OrdinalIgnoreCase)
                || fileName.Equals("folines-live-base.png", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Compares normalised full paths case-insensitively; if either path cannot be normalised, it
    /// compares the raw strings the same way.
    /// </summary>
    private static bool IsSamePath(string left, string right)
    {
        try
        {
            return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A config override replaces the ConfigStore read. Rendering throws when no usable screen is
    /// reported or the virtual screen is empty. The bitmap spans the whole virtual screen and is
    /// cleared to black, so areas that no monitor covers stay black.
    /// </summary>
    private static void Render(string webRoot, string outputPath, bool drawQuotes, JsonObject? configOverride = null)
    {
        var config = configOverride ?? new ConfigStore(webRoot).Read();
        var screens = ScreenInventory.GetUsableScreens();
        AppLog.Info($"Static renderer display inventory: {ScreenInventory.Describe(screens)}.");
        if (screens.Length == 0)
        {
            throw new InvalidOperationException("Windows did not report any usable display.");
        }

        // slots[index] is used as the slot for screens[index]. The slot number selects per-screen
        // themes, seeds the particle layout and appears in the quote label.
        var slots = ScreenSlotResolver.ResolveSlots(screens.Select(screen => screen.Bounds).ToArray(), ReadScreenOrder(config, webRoot));
        var virtualScreen = SystemInformation.VirtualScreen;
        if (virtualScreen.Width <= 0 || virtualScreen.Height <= 0)
        {
            throw new InvalidOperationException($"Windows reported an invalid virtual screen: {virtualScreen}.");
        }

        using var bitmap = new Bitmap(virtualScreen.Width, virtualScreen.Height);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        graphics.Clear(Color.Black);

        for (var index = 0; index < screens.Length; index++)
        {
            var screen = screens[index];
            var slot = slots[index];
            // Monitor bounds are relative to the primary display and can be negative, so
            // subtracting the virtual-screen origin gives bitmap pixels. For example, with a
            // virtual left of -1920, a monitor at -1920 maps to x 0 and the primary at 0 maps to x
            // 1920.
            var bounds = new Rectangle(
                screen.Bounds.Left - virtualScreen.Left,
                screen.Bounds.Top - virtualScreen.Top,
                screen.Bounds.Width,
                screen.Bounds.Height);
            DrawScreen(graphics, bounds, slot, config, drawQuotes);
        }

        bitmap.Save(outputPath, ImageFormat.Png);
    }

    /// <summary>
    /// Entries are read as integers. Null entries become 0 and are dropped, along with out-of-range
    /// values and duplicates, keeping first occurrences; for example, [2,2,0,1] becomes [2,1] when
    /// MaxManagedScreens is at least 2. An empty result or a non-integer entry falls back to
    /// ConfigStore's stored order.
    /// </summary>
    private static IReadOnlyList<int> ReadScreenOrder(JsonObject config, string webRoot)
    {
        try
        {
            var configuredOrder = config["defaults"]?["screenOrder"]?.AsArray()?
                .Select(item => item?.GetValue<int>() ?? 0)
                .Where(item => item >= 1 && item <= ScreenInventory.MaxManagedScreens)
                .Distinct()
                .ToArray();

            if (configuredOrder is { Length: > 0 })
            {
                return configuredOrder;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException or OverflowException)
        {
            AppLog.Info($"Ignored invalid preview screen order from configuration payload: {ex.Message}");
        }

        return new ConfigStore(webRoot).ReadScreenOrder();
    }

    private static void DrawScreen(Graphics graphics, Rectangle rect, int slot, JsonObject config, bool drawQuotes)
    {
        // Monitors with a zero-size area are skipped entirely.
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        var defaults = config["defaults"]?.AsObject();
        var settings = defaults?["settings"]?.AsObject();
        // textScale is a percentage that defaults to 100 and is clamped to 50 through 130 before
        // DrawQuote scales the font.
        var textScale = settings?["textScale"]?.GetValue<int>() ?? 100;
        textScale = Clamp(textScale, 50, 130);
        var screenKey = $"screen{slot}";
        var textThemeId = ResolveThemeId(defaults, screenKey, "textThemeMode", "globalTextTheme", "screenTextThemes");
        var colorThemeId = ResolveThemeId(defaults, screenKey, "colorThemeMode", "globalColorTheme", "screenColorThemes");
        var quote = LoadQuote(config["textThemes"]?.AsArray(), textThemeId);
        var colors = LoadColors(config["colorThemes"]?.AsArray(), colorThemeId);

        // Vertical gradient that runs from the top color, through the middle color at 55% of the
        // height, to the bottom color.
        using var backgroundBrush = new LinearGradientBrush(rect, colors.BackgroundTop, colors.BackgroundBottom, LinearGradientMode.Vertical);
        backgroundBrush.InterpolationColors = new ColorBlend
        {
            Colors = new[] { colors.BackgroundTop, colors.BackgroundMiddle, colors.BackgroundBottom },
            Positions = new[] { 0f, 0.55f, 1f }
        };
        graphics.FillRectangle(backgroundBrush, rect);

        // Faint grid lines in the primary color at alpha 24, with spacing of at least 64 px; a
        // 1920 px wide screen gets 106 px spacing.
        using (var gridPen = new Pen(Color.FromArgb(24, colors.Primary), 1))
        {
            var spacing = Math.Max(64, rect.Width / 18);
            for (var x = rect.Left; x < rect.Right; x += spacing)
            {
                graphics.DrawLine(gridPen, x, rect.Top, x, rect.Bottom);
            }

            for (var y = rect.Top; y < rect.Bottom; y += spacing)
            {
                graphics.DrawLine(gridPen, rect.Left, y, rect.Right, y);
            }
        }

        DrawParticles(graphics, rect, colors, slot);
        if (drawQuotes)
        {
            DrawQuote(graphics, rect, slot, quote, colors, textScale);
        }
    }

    private static void DrawParticles(Graphics graphics, Rectangle rect, ColorSet colors, int slot)
    {
        // Seeding from the slot makes the dot layout identical for a slot across renders while
        // differing between slots. It draws 36 dots of 4 px at alpha 150, cycling through
        // Particles, which LoadColors and Fallback always give at least one entry, so the modulo
        // cannot divide by zero.
        var random = new Random(slot * 7919);
        for (var i = 0; i < 36; i++)
        {
            var color = colors.Particles[i % colors.Particles.Count];
            using var brush = new SolidBrush(Color.FromArgb(150, color));
            var x = rect.Left + (float)random.NextDouble() * rect.Width;
            var y = rect.Top + (float)random.NextDouble() * rect.Height;
            graphics.FillEllipse(brush, x, y, 4, 4);
        }
    }

    /// <summary>
    /// Worked example for a 1920x1080 screen at textScale 100: padding = min(1920/14, 140) = 137,
    /// width = min(1646, 960) = 960, x = left + 480, y = top + 220, maxTextHeight = 1080 - 220 -
    /// 135 = 725, and the starting size is 960/24 = 40, clamped to 38.
    /// </summary>
    private static void DrawQuote(Graphics graphics, Rectangle rect, int slot, QuoteLine quote, ColorSet colors, int textScale)
    {
        var horizontalPadding = Math.Clamp(rect.Width / 14, 32, 140);
        var width = Math.Min(Math.Max(180, rect.Width - horizontalPadding * 2), Math.Max(280, (int)(rect.Width * 0.50)));
        var x = rect.Left + (rect.Width - width) / 2;
        var y = rect.Top + Math.Clamp(rect.Height / 4, 132, 220);
        var maxTextHeight = Math.Max(120, rect.Height - (y - rect.Top) - Math.Clamp(rect.Height / 8, 72, 160));

        using var labelFont = new Font("Segoe UI", 12, FontStyle.Bold, GraphicsUnit.Pixel);
        using var labelBrush = new SolidBrush(colors.Muted);
        using var linePen = new Pen(colors.Accent, 2);
        graphics.DrawLine(linePen, x, y - 34, x + 96, y - 34);
        graphics.DrawString($"FOLINES {slot:00}", labelFont, labelBrush, x + 116, y - 45);

        var size = Math.Clamp(width / 24f * (textScale / 100f), 22f, 38f);
        Font quoteFont;
        SizeF measured;
        // Shrinks the font by 2 px until the text fits both the width (with 4 px of slack) and
        // maxTextHeight, stopping once the next step would reach 20 or less. The loop always
        // leaves through break, so the last font created is the one drawn and then disposed by the
        // using block; starting from 38, the sizes tried are 38, 36 and so on down to 22.
        do
        {
            quoteFont = new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Pixel);
            measured = graphics.MeasureString(quote.Text, quoteFont, width);
            if ((measured.Height <= maxTextHeight && measured.Width <= width + 4) || size - 2f <= 20f)
            {
                break;
            }

            quoteFont.Dispose();
            size -= 2f;
        }
        while (size > 20f);

        using (quoteFont)
        using (var quoteBrush = new SolidBrush(colors.Primary))
        {
            graphics.DrawString(quote.Text, quoteFont, quoteBrush, new RectangleF(x, y, width, maxTextHeight));
        }

        // Since size is at most 38, size * 0.18 stays below 7, so the author font is 15 px. The
        // author line sits 26 px below the measured quote, but never lower than 92 px above the
        // screen's bottom.
        using var authorFont = new Font("Segoe UI", Math.Max(15f, size * 0.18f), FontStyle.Bold, GraphicsUnit.Pixel);
        using var authorBrush = new SolidBrush(colors.Muted);
        graphics.DrawString(quote.Author, authorFont, authorBrush, x, Math.Min(rect.Bottom - 92, y + measured.Height + 26));
    }

    /// <summary>
    /// A mode of 0 uses only the global theme. Any other value, or a missing mode, tries the
    /// per-screen entry for the screen key (for example "screen2"), then the global theme, then an
    /// empty string.
    /// </summary>
    private static string ResolveThemeId(JsonObject? defaults, string screenKey, string modeName, string globalName, string perScreenName)
    {
        if (defaults is null)
        {
            return string.Empty;
        }

        var mode = defaults[modeName]?.GetValue<int>();
        if (mode == 0)
        {
            return defaults[globalName]?.GetValue<string>() ?? string.Empty;
        }

        return defaults[perScreenName]?[screenKey]?.GetValue<string>() ?? defaults[globalName]?.GetValue<string>() ?? string.Empty;
    }

    /// <summary>
    /// Uses the theme matching the id, otherwise the first theme object. Only the first quote of
    /// that theme is drawn, and missing text or author falls back to the built-in strings.
    /// </summary>
    private static QuoteLine LoadQuote(JsonArray? themes, string themeId)
    {
        var theme = FindTheme(themes, themeId) ?? themes?.OfType<JsonObject>().FirstOrDefault();
        var first = theme?["quotes"]?.AsArray()?.OfType<JsonObject>().FirstOrDefault();
        return new QuoteLine(
            first?["text"]?.GetValue<string>() ?? "Attention has a budget. Spend it on meaning.",
            first?["author"]?.GetValue<string>() ?? "Folines safe mode");
    }

    /// <summary>
    /// With no theme at all, Fallback is returned. Otherwise each missing or unparseable color gets
    /// its own default: text[0] is Primary, text[1] is Secondary and accents[0] is Accent. Particle
    /// entries that fail to parse are replaced one by one with the default teal, and an empty list
    /// gets that single color.
    /// </summary>
    private static ColorSet LoadColors(JsonArray? themes, string themeId)
    {
        var theme = FindTheme(themes, themeId) ?? themes?.OfType<JsonObject>().FirstOrDefault();
        if (theme is null)
        {
            return ColorSet.Fallback;
        }

        var text = theme["text"]?.AsArray();
        var accents = theme["accents"]?.AsArray();
        var particleArray = theme["particles"]?.AsArray();
        var background = theme["background"]?.AsObject();
        var particles = particleArray?.Select(item => ParseColor(item?.GetValue<string>(), Color.FromArgb(145, 216, 207))).ToList() ?? [];
        if (particles.Count == 0)
        {
            particles.Add(Color.FromArgb(145, 216, 207));
        }

        return new ColorSet(
            ParseColor(text?.ElementAtOrDefault(0)?.GetValue<string>(), Color.FromArgb(255, 248, 237)),
            ParseColor(text?.ElementAtOrDefault(1)?.GetValue<string>(), Color.FromArgb(241, 207, 148)),
            ParseColor(theme["muted"]?.GetValue<string>(), Color.FromArgb(160, 244, 239, 228)),
            ParseColor(accents?.ElementAtOrDefault(0)?.GetValue<string>(), Color.FromArgb(240, 179, 90)),
            particles,
            ParseColor(background?["top"]?.GetValue<string>(), Color.FromArgb(10, 11, 12)),
            ParseColor(background?["middle"]?.GetValue<string>(), Color.FromArgb(18, 16, 13)),
            ParseColor(background?["bottom"]?.GetValue<string>(), Color.FromArgb(8, 16, 17)));
    }

    /// <summary>
    /// Matches ids case-insensitively, and the first matching theme wins.
    /// </summary>
    private static JsonObject? FindTheme(JsonArray? themes, string themeId)
    {
        return themes?.OfType<JsonObject>().FirstOrDefault(theme =>
            string.Equals(theme["id"]?.GetValue<string>(), themeId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Accepts #RRGGBB, #AARRGGBB (with alpha first, so "#80FF0000" is alpha 128 and red 255) and
    /// rgba(r, g, b, a) with a given as a fraction. Other forms, including rgb(...) and named
    /// colors, return the fallback.
    /// </summary>
    private static Color ParseColor(string? value, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        value = value.Trim();
        if (value.StartsWith('#') && (value.Length == 7 || value.Length == 9))
        {
            var offset = 1;
            var alpha = 255;
            if (value.Length == 9)
            {
                alpha = int.Parse(value.Substring(offset, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                offset += 2;
            }

            var red = int.Parse(value.Substring(offset, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            var green = int.Parse(value.Substring(offset + 2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            var blue = int.Parse(value.Substring(offset + 4, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            return Color.FromArgb(alpha, red, green, blue);
        }

        if (value.StartsWith("rgba", StringComparison.OrdinalIgnoreCase))
        {
            // Everything from the first '(' on is trimmed of its parentheses and split on commas.
            // The alpha is clamped to 0 through 1 and scaled, so rgba(10, 20, 30, 0.5) gives
            // Math.Round(127.5) = 128.
            var parts = value[value.IndexOf('(')..].Trim('(', ')').Split(',');
            if (parts.Length == 4
                && int.TryParse(parts[0], out var red)
                && int.TryParse(parts[1], out var green)
                && int.TryParse(parts[2], out var blue)
                && double.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var alpha))
            {
                return Color.FromArgb((int)Math.Round(Math.Clamp(alpha, 0, 1) * 255), red, green, blue);
            }
        }

        return fallback;
    }

    private static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));

    private sealed record QuoteLine(string Text, string Author);

    /// <summary>
    /// Primary colors the quote and grid, Muted the label and author, and Accent the label line.
    /// Fallback repeats LoadColors' per-field defaults and adds a second particle color.
    /// </summary>
    private sealed record ColorSet(Color Primary, Color Secondary, Color Muted, Color Accent, List<Color> Particles, Color BackgroundTop, Color BackgroundMiddle, Color BackgroundBottom)
    {
        public static ColorSet Fallback { get; } = new(
            Color.FromArgb(255, 248, 237),
            Color.FromArgb(241, 207, 148),
            Color.FromArgb(160, 244, 239, 228),
            Color.FromArgb(240, 179, 90),
            [Color.FromArgb(145, 216, 207), Color.FromArgb(240, 179, 90)],
            Color.FromArgb(10, 11, 12),
            Color.FromArgb(18, 16, 13),
            Color.FromArgb(8, 16, 17));
    }
}
