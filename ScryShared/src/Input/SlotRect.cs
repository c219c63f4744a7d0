/*
 * Integer rectangle whose hit test includes the left and top edges but excludes the right and
 * bottom edges.
 */
namespace Scry.Shared.Input;

public readonly record struct SlotRect(int X, int Y, int Width, int Height)
{
    public bool IsUsable => Width > 0 && Height > 0;
    public bool Contains(int x, int y) => x >= X && y >= Y && x < X + Width && y < Y + Height;
}
