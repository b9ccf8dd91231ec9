using System.Text.Json.Nodes;

namespace Folines;

/// <summary>
/// Reads web/config.json, the file that both the static renderer and the live page use.
/// </summary>
public sealed class ConfigStore
{
    private readonly string webRoot;

    public ConfigStore(string webRoot)
    {
        this.webRoot = webRoot;
    }

    /// <summary>The web folder that ships beside the program.</summary>
    public static string WebRoot => Path.Combine(AppContext.BaseDirectory, "web");

    public string ConfigPath => Path.Combine(webRoot, "config.json");

    /// <summary>
    /// A missing or unreadable file gives an empty object, so the renderer's own fallbacks apply.
    /// </summary>
    public JsonObject Read()
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(ConfigPath))?.AsObject() ?? new JsonObject();
        }
        catch (Exception ex)
        {
            AppLog.Error($"Could not read configuration {ConfigPath}", ex);
            return new JsonObject();
        }
    }

    /// <summary>
    /// The stored defaults.screenOrder, keeping only the slots 1 to 3; an invalid entry gives none.
    /// </summary>
    public IReadOnlyList<int> ReadScreenOrder()
    {
        try
        {
            return Read()["defaults"]?["screenOrder"]?.AsArray()
                .Select(item => item?.GetValue<int>() ?? 0)
                .Where(item => item is >= 1 and <= ScreenInventory.MaxManagedScreens)
                .ToArray() ?? [];
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            AppLog.Info($"Ignored invalid stored screen order: {ex.Message}");
            return [];
        }
    }
}
