// Stand-in for the maker's account library under its former name, written from this project's calls.
namespace LanvabexAccount
{
    /// <summary>
    /// The account library's former name. Nothing of it is called any more; this marker only keeps
    /// <c>using LanvabexAccount;</c> resolvable.
    /// </summary>
    public static class LanvabexAccountInfo
    {
        public const string CurrentName = "BravelyAccount";
    }
}
