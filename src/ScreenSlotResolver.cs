/*
 * Chooses which numbered slot each screen shows, taking the caller's preferred order first and
 * filling the gaps from built-in defaults.
 */
namespace Folines;

public static class ScreenSlotResolver
{
    private static readonly int[] DefaultThreeScreenOrder = [2, 3, 1];
    private static readonly int[] DefaultTwoScreenOrder = [2, 1];
    private static readonly int[] DefaultOneScreenOrder = [3];

    public static IReadOnlyList<int> ResolveSlots(
        IReadOnlyList<Rectangle> screenBounds,
        IReadOnlyList<int> preferredOrder)
    {
        var count = Math.Min(screenBounds.Count, ScreenInventory.MaxManagedScreens);
        if (count == 0)
        {
            return Array.Empty<int>();
        }

        var defaultOrder = count switch
        {
            1 => DefaultOneScreenOrder,
            2 => DefaultTwoScreenOrder,
            _ => DefaultThreeScreenOrder
        };

        // Preferences outside 1 to 3 and repeats are dropped. The defaults for this screen count,
        // then the three-screen order, fill in any missing slots.
        var resolved = preferredOrder
            .Where(slot => slot is >= 1 and <= ScreenInventory.MaxManagedScreens)
            .Distinct()
            .ToList();
        foreach (var slot in defaultOrder)
        {
            if (!resolved.Contains(slot))
            {
                resolved.Add(slot);
            }
        }
        foreach (var slot in DefaultThreeScreenOrder)
        {
            if (!resolved.Contains(slot))
            {
                resolved.Add(slot);
            }
        }

        // For example, two screens with the preference [3, 3, 7] give [3], then [3, 2, 1] after
        // the defaults, and the method returns [3, 2].
        return resolved.Take(count).ToArray();
    }
}
