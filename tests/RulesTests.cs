/*
 * Checks the pure rules: default slot orders, how a preferred order is cleaned up, run option
 * parsing, and the one-time claim of an open request.
 */
namespace Folines.Tests;

public sealed class RulesTests : FolinesTest
{
    /// <summary>
    /// Four 10 by 10 screens placed side by side from left to right.
    /// </summary>
    private static readonly Rectangle[] Screens = [new(0, 0, 10, 10), new(10, 0, 10, 10), new(20, 0, 10, 10), new(30, 0, 10, 10)];

    [Fact]
    public void SlotResolverUsesDefaultOrdersByScreenCount()
    {
        Assert.Empty(ScreenSlotResolver.ResolveSlots([], [1]));
        Assert.Equal([3], ScreenSlotResolver.ResolveSlots(Screens.Take(1).ToArray(), []));
        Assert.Equal([2, 1], ScreenSlotResolver.ResolveSlots(Screens.Take(2).ToArray(), []));
        // Four screens still yield only three slots.
        Assert.Equal([2, 3, 1], ScreenSlotResolver.ResolveSlots(Screens, []));
    }

    [Fact]
    public void SlotResolverKeepsValidPreferredSlotsFirstAndFillsTheRest()
    {
        // The test expects 0, 4 and the repeated 1 to be dropped, leaving 1 and 3, with the unused
        // slot 2 filled in last.
        Assert.Equal([1, 3, 2], ScreenSlotResolver.ResolveSlots(Screens.Take(3).ToArray(), [0, 1, 4, 1, 3]));
        // Preferred slots beyond the number of screens are dropped.
        Assert.Equal([1], ScreenSlotResolver.ResolveSlots(Screens.Take(1).ToArray(), [1, 2]));
    }

    [Fact]
    public void RunOptionsParseFlagsAndSmokeMilliseconds()
    {
        // Switches match regardless of case, the non-numeric "x" is ignored, and the later value
        // 250 is kept.
        var options = Program.RunOptions.Parse(["--CONTROL-CENTER", "--self-test", "--live-smoke-ms", "x", "--live-smoke-ms", "250"]);

        Assert.True(options.OpenControlCenter);
        Assert.True(options.SelfTestOnly);
        Assert.False(options.ForceLiveWithLively);
        Assert.Equal(250, options.LiveSmokeTestMilliseconds);
        // A trailing switch with no value leaves the duration at 0.
        Assert.Equal(0, Program.RunOptions.Parse(["--live-smoke-ms"]).LiveSmokeTestMilliseconds);
    }

    [Fact]
    public void CommandBrokerRequestIsClaimedOnce()
    {
        Assert.False(FolinesCommandBroker.ConsumeOpenControlCenterRequest());
        FolinesCommandBroker.RequestOpenControlCenter();

        Assert.True(FolinesCommandBroker.ConsumeOpenControlCenterRequest());
        Assert.False(FolinesCommandBroker.ConsumeOpenControlCenterRequest());
    }
}
