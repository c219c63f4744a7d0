using Scry.InstallTokens;

namespace Scry.Tests;

/// <summary>The settings' install-token list through the signed-in account: create, revoke, revoke all.</summary>
public sealed class InstallTokensUiTests
{
    /// <summary>The list refreshes in the background after each action; waits for it to show <paramref name="done"/>.</summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public async Task CreateRevokeAndRevokeAllChangeTheList()
    {
        var (_, account) = await SettingsTests.SignedInSettingsAsync();
        var vm = new InstallTokensViewModel(new AccountInstallTokenService(account));

        var created = await vm.CreateAsync(0, 1, "Laptop");
        Assert.True(created.Succeeded, created.ToString());
        Assert.StartsWith("bit_", created.Created.Token);
        Assert.True((await vm.CreateAsync(0, 2, null)).Succeeded);
        await Until(() => vm.Rows.Count(r => r.CanRevoke) == 2 && vm.CanRevokeAll);

        await vm.RevokeAsync(created.Created.Id);
        await Until(() => vm.Rows.Count(r => r.CanRevoke) == 1 && !vm.CanRevokeAll);
        Assert.True((await vm.CreateAsync(0, 1, null)).Succeeded);
        await Until(() => vm.CanRevokeAll);
        await vm.RevokeAllAsync();

        await Until(() => vm.Rows.Count == 3 && !vm.Rows.Any(r => r.CanRevoke));
        Assert.Null(vm.Error);
    }
}
