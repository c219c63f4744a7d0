// Stand-in for the maker's account library (whether a refused trial was refused because the account already holds
// access), written from this project's calls.
namespace BravelyAccount.Onboarding;

public static class TrialGrantResultReasons
{
    public const string AlreadyEntitled = "already_entitled";

    extension(TrialGrantResult result)
    {
        /// <summary>The trial was not granted because the account already has access.</summary>
        public bool AlreadyEntitled => string.Equals(result.Reason, AlreadyEntitled, StringComparison.Ordinal);
    }
}
