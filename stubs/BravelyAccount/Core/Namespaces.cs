// Stand-in for the maker's account libraries: namespaces this project imports but takes nothing from any more
// (LanvabexAccount is the library's former name). Each marker only keeps its `using` line resolvable.
namespace LanvabexAccount
{
    public static class LanvabexAccountInfo
    {
        public const string CurrentName = "BravelyAccount";
    }
}

namespace BravelyAccount.Ui
{
    public static class BravelyAccountUiInfo
    {
        public const string Name = "BravelyAccount.Ui";
    }
}

namespace Bravely.AccountRelay.Abstractions
{
    public static class AccountRelayAbstractionsInfo
    {
        public const string Name = "Bravely.AccountRelay.Abstractions";
    }
}
