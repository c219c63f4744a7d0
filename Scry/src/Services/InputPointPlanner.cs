/*
 * Value types for a point and a rectangle, empty only when all four fields are zero.
 */
namespace Scry.Services;

public readonly record struct ScryPoint(double X, double Y);

public readonly record struct ScryRect(
    double X,
    double Y,
    double Width,
    double Height)
{
    public bool IsEmpty => Width == 0 && Height == 0 && X == 0 && Y == 0;
}
