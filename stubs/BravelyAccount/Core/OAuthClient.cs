// Stand-in for the maker's account library (sign-in client names), written from this project's calls.
namespace BravelyAccount.OAuthClient;

/// <summary>Which sign-in provider the user picked.</summary>
public enum ProviderHint
{
    Apple,
    Google,
    Email,
}
