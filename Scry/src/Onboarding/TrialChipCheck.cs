/*
 * Three trial chip checks, with Settled as the default value, 0.
 */
namespace Scry.Onboarding;

public enum TrialChipCheck
{
    Settled,
    Resumed,
    Ticked,
}
