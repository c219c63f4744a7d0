namespace Scry.Shared.Displays;

/// <summary>
/// What a second-display request asked to do, decided against the host's own inventory.
/// </summary>
/// <param name="DisplayId">The display to show, when the plan shows one.</param>
/// <param name="DetailCode">Why the request was refused, when it was.</param>
/// <param name="Size">The size of the virtual display to create, when the plan creates one.</param>
public sealed record SecondDisplayPlan(
    SecondDisplayPlanKind Kind,
    int? DisplayId = null,
    string? DetailCode = null,
    PixelSize? Size = null)
{
    /// <summary>
    /// Close needs no display, detail or size, so one shared instance serves every close.
    /// </summary>
    public static readonly SecondDisplayPlan Close = new(SecondDisplayPlanKind.Close);

    /// <summary>
    /// A refusal carries only its detail code.
    /// </summary>
    public static SecondDisplayPlan Refuse(string detailCode) =>
        new(SecondDisplayPlanKind.Refuse, DetailCode: detailCode);

    public static SecondDisplayPlan Show(int displayId) =>
        new(SecondDisplayPlanKind.Open, DisplayId: displayId);

    /// <summary>
    /// A virtual plan names no display id; only the size for the display to create.
    /// </summary>
    public static SecondDisplayPlan Virtual(PixelSize size) =>
        new(SecondDisplayPlanKind.OpenVirtual, Size: size);
}
