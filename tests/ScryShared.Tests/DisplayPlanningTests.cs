using Scry.Shared.Displays;

namespace Scry.Shared.Tests;

public class DisplayPlanningTests
{
    private static SecondDisplayChoice.Context Host(params int[] inventory) =>
        new(OwnDevice: true, MainDisplay: 1, Inventory: inventory, Current: null);

    [Fact]
    public void Second_display_shows_the_first_display_that_is_not_the_main_one()
    {
        var plan = SecondDisplayChoice.Decide(SecondDisplayRequest.Open(null, null), Host(1, 2, 3));

        Assert.Equal(SecondDisplayPlanKind.Open, plan.Kind);
        Assert.Equal(2, plan.DisplayId);
    }

    [Fact]
    public void Second_display_refusals()
    {
        Assert.Equal("support", SecondDisplayChoice.Decide(SecondDisplayRequest.Close, Host(1, 2) with { OwnDevice = false }).DetailCode);
        Assert.Equal("sameDisplay", SecondDisplayChoice.Decide(SecondDisplayRequest.Open(1, null), Host(1, 2)).DetailCode);
        Assert.Equal("capture", SecondDisplayChoice.Decide(SecondDisplayRequest.Open(7, null), Host(1, 2)).DetailCode);
        Assert.Equal(SecondDisplayPlanKind.Close, SecondDisplayChoice.Decide(SecondDisplayRequest.Close, Host(1, 2)).Kind);
    }

    private sealed class FakePositions(int failStageOf = -1, int applyResult = 0) : IDisplayPositionSystem
    {
        private int _stages;
        public (int X, int Y)? Read(string device) => device == "B" ? (1920, 0) : (0, 0);
        public int Stage(string device, int x, int y, bool main) => ++_stages == failStageOf ? 5 : 0;
        public int ApplyStaged() => applyResult;
    }

    [Fact]
    public void Arrange_stages_the_new_main_display_first_and_applies_once()
    {
        var outcome = DisplayArrangeApply.Run(new FakePositions(), [new("A", 1920, 0, false), new("B", 0, 0, true)]);

        Assert.True(outcome.Ok);
        Assert.StartsWith("stage B (0,0) main", outcome.Calls[2]);
        Assert.Equal("apply -> 0", outcome.Calls[^1]);
    }

    [Fact]
    public void Arrange_rolls_back_to_the_recorded_positions_when_a_stage_fails()
    {
        var outcome = DisplayArrangeApply.Run(new FakePositions(failStageOf: 2), [new("A", 1920, 0, false), new("B", 0, 0, true)]);

        Assert.False(outcome.Ok);
        Assert.True(outcome.RolledBack);
        Assert.Contains("restore A (0,0) main -> 0", outcome.Calls);
        Assert.Contains("restore B (1920,0) -> 0", outcome.Calls);
    }

    [Fact]
    public void Virtual_display_resize_decision()
    {
        var created = new PixelSize(1920, 1080);
        Assert.Equal(VirtualResize.Nothing, VirtualDisplayPolicy.DecideResize(created, created, created));
        Assert.Equal(VirtualResize.Recreate, VirtualDisplayPolicy.DecideResize(created, created, new PixelSize(1111, 777)));
    }
}
