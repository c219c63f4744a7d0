/*
 * Two money surface kinds, Wall and SheetOverTheApp, valued 0 and 1.
 */
namespace Scry.Onboarding;

public enum OpenMoneySurfaceKind
{
    Wall,
    SheetOverTheApp,
}
