/*
 * Lists the displays the app manages: screens with a positive size, sorted left to right and then
 * top to bottom, and capped at MaxManagedScreens. It also builds a one-line description of them
 * for logs.
 */
namespace Folines;

public static class ScreenInventory
{
    public const int MaxManagedScreens = 3;

    public static Screen[] GetUsableScreens()
    {
        try
        {
            return Screen.AllScreens
                .Where(screen => screen.Bounds.Width > 0 && screen.Bounds.Height > 0)
                .OrderBy(screen => screen.Bounds.Left)
                .ThenBy(screen => screen.Bounds.Top)
                .Take(MaxManagedScreens)
                .ToArray();
        }
        catch (Exception exception)
        {
            // Any failure reading the display list is logged and yields an empty array, which
            // Describe reports as no usable display.
            AppLog.Error("Failed to read Windows display inventory", exception);
            return Array.Empty<Screen>();
        }
    }

    public static string Describe(Screen[] screens)
    {
        if (screens.Length == 0)
        {
            return "no usable display reported";
        }

        return string.Join(" | ", screens.Select((screen, index) =>
            $"{index + 1}:{screen.DeviceName},primary={screen.Primary}," +
            $"bounds={screen.Bounds.Left},{screen.Bounds.Top},{screen.Bounds.Width},{screen.Bounds.Height}"));
    }
}
