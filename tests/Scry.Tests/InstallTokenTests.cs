using BravelyAccount;
using Scry.InstallTokens;
using ScryLinuxHost.Services;
using LaunchTokenFile = Scry.Services.InstallTokens.InstallTokenFile;

namespace Scry.Tests;

/// <summary>The install-token command (create, list, revoke and its exit codes), and a launch's token signing the client in.</summary>
public sealed class InstallTokenTests
{
    static InstallTokenTests() => Environment.SetEnvironmentVariable(BravelyAccountManager.LocalEmailVariable, "ann@example.com");

    private static string TempDir() => Directory.CreateTempSubdirectory("scry-it-").FullName;

    private static async Task<(int Code, string Out, string Err)> Run(IInstallTokenService? service, params string[] args)
    {
        StringWriter output = new(), error = new();
        var code = await InstallTokenCli.RunAsync(args, output, error, service!);
        return (code, output.ToString(), error.ToString());
    }

    [Fact]
    public async Task CreateListRevokeThroughTheSignInOfThisComputer()
    {
        var storage = new FileBravelyStorage(Path.Combine(TempDir(), "bravely-secrets.json"));
        var manager = await BravelyAccountManager.CreateAsync(BravelyConfig.Production("scry", "1.0.0", "1.0.0"), storage);
        await manager.SignInAsync();
        using var service = new CommandClientInstallTokenService(new BravelyInstallTokenCommandClient(storage));

        var created = await Run(service, "create", "--label", "Laptop", "--uses", "2");
        Assert.Equal(InstallTokenCli.ExitOk, created.Code);
        var token = created.Out.Split('\n')[0];
        Assert.StartsWith("bit_", token);
        var id = (await manager.ListInstallTokensAsync()).Single().Id;

        var listed = await Run(service, "list");
        Assert.Equal(InstallTokenCli.ExitOk, listed.Code);
        Assert.Contains(id, listed.Out);
        Assert.Contains("Laptop", listed.Out);
        Assert.DoesNotContain(token, listed.Out);

        Assert.Equal(InstallTokenCli.ExitOk, (await Run(service, "revoke", id)).Code);
        Assert.Contains("Revoked", (await Run(service, "list")).Out);
        Assert.Equal(InstallTokenCli.ExitRefused, (await Run(service, "revoke", "itk_unknown")).Code);

        await manager.SignOutAsync();
        var signedOut = await Run(service, "list");
        Assert.Equal(InstallTokenCli.ExitNotSignedIn, signedOut.Code);
        Assert.Equal(InstallTokenCli.NotSignedInMessage, signedOut.Err.Trim());
    }

    [Fact]
    public async Task UnreachableIsExitFour() =>
        Assert.Equal(InstallTokenCli.ExitNetwork, (await Run(new Unreachable(), "list")).Code);

    [Theory]
    [InlineData("create --expires 8d", "--expires must be between 10 minutes and 7 days.")]
    [InlineData("create --expires 5m", "--expires must be between 10 minutes and 7 days.")]
    [InlineData("create --expires 2x", "Give --expires as 1h, 24h, 7d, or a number of minutes like 90m.")]
    [InlineData("create --uses 26", "--uses must be a number from 1 to 25.")]
    [InlineData("create --label --json", "--label needs a value, like --label \"Work laptop\".")]
    [InlineData("list --uses 2", "--uses works only with create.")]
    [InlineData("revoke", "Give the id of the token to revoke, or --all. `scry install-token list` shows the ids.")]
    [InlineData("revoke itk_a --all", "Give a token id or --all, not both.")]
    [InlineData("revoke bit_abc", "That isn't an install token id. Ids start with itk_; `scry install-token list` shows them.")]
    [InlineData("show", "Unknown command \"show\". Use create, list or revoke.")]
    public async Task BadArgumentsAreExitOneWithTheirLine(string args, string line)
    {
        var (code, _, err) = await Run(null, args.Split(' '));
        Assert.Equal(InstallTokenCli.ExitUsage, code);
        Assert.StartsWith(line + "\n", err);
    }

    [Fact]
    public async Task ArgumentRulesThatPass()
    {
        var command = InstallTokenCli.Parse(["create", "--expires=90m", "--uses", "3", "--label", "  "], out var error, out _);
        Assert.Equal(new InstallTokenCommand("create", 90, 3, null), command);
        Assert.Null(error);
        Assert.Equal(new InstallTokenCommand("revoke", RevokeAll: true), InstallTokenCli.Parse(["revoke", "--all"], out _, out _));
        Assert.False(InstallTokenCli.TryParseExpiry("2000000d", out _));
        Assert.Equal(InstallTokenCli.ExitOk, (await Run(null, "create", "--help")).Code);

        // A launch: the flag's next switch is left alone, the joined "-" reads standard input, the last flag wins.
        var bare = InstallTokenArguments.Extract(["--install-token", "--background"], () => "x");
        Assert.True(bare.Present);
        Assert.Null(bare.Token);
        Assert.Equal(["--background"], bare.Remaining);
        Assert.Equal("bit_b", InstallTokenArguments.Extract(["--install-token=-"], () => " bit_b \n").Token);
        Assert.Equal("bit_2", InstallTokenArguments.Extract(["--install-token", "bit_1", "--install-token=bit_2"], () => null).Token);
        Assert.Equal("--install-token <redacted>", InstallTokenArguments.RedactForLog(["--install-token", "bit_1"]));
    }

    [Fact]
    public void LaunchTokenIsLeftInTheFileOrHeldForTheRun()
    {
        var config = TempDir();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var store = LaunchTokenFile.ForCurrentUser();
        var args = Program.PrepareLaunch(["--install-token", "-", "--show-settings"], () => new StringReader("bit_t\n"), store, _ => { });

        Assert.Equal(["--show-settings"], args);
        Assert.True(Program.LaunchInstallTokenLeftInFile);
        Assert.Equal("bit_t", InstallTokenFile.TryRead(Path.Combine(config, "scry-linux-host", "install-token")).Token);

        // A file where the token's folder should be: the token is held for this run, once.
        var blocked = TempDir();
        File.WriteAllText(Path.Combine(blocked, "scry-linux-host"), "");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", blocked);
        Program.PrepareLaunch(["--install-token=bit_h"], () => TextReader.Null, LaunchTokenFile.ForCurrentUser(), _ => { });
        Assert.False(Program.LaunchInstallTokenLeftInFile);
        Assert.Equal("bit_h", Program.TakeLaunchInstallToken());
        Assert.Null(Program.TakeLaunchInstallToken());
    }

    [Fact]
    public async Task PickupSignsInWithTheTokenFileAndRemovesIt()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempDir());
        await using var account = await BravelyAccountService.CreateAsync("device-7");
        await account.Manager.SignInAsync();
        var token = (await account.CreateInstallTokenAsync(null, null, null)).Token;
        await account.SignOutAsync();
        var path = Path.Combine(TempDir(), "install-token");
        InstallTokenFile.Write(path, token);

        var pickup = new InstallTokenPickup(path, () => account.IsSignedIn, account.SignInWithInstallTokenAsync, (_, _) => { });
        var result = await pickup.CheckAsync("test");

        Assert.Equal(InstallTokenPickupOutcome.SignedIn, result.Outcome);
        Assert.Equal("ann@example.com", account.SignedInEmail);
        Assert.False(File.Exists(path));
        // Spent: a second use is refused and its file removed.
        await account.SignOutAsync();
        InstallTokenFile.Write(path, token);
        Assert.Equal(InstallTokenPickupOutcome.Rejected, (await pickup.CheckAsync("test")).Outcome);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task CancelStillReachesAPollThatIsRedeemingWhenCheckNowIsPressed()
    {
        var path = Path.Combine(TempDir(), "install-token");
        InstallTokenFile.Write(path, "bit_slow");
        var redeeming = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // A slow server: the redeem answers only when it is cancelled, as the account service does.
        async Task<InstallTokenSignInResult> SlowServer(string token, CancellationToken ct)
        {
            redeeming.TrySetResult();
            await Task.Delay(Timeout.Infinite, ct).ContinueWith(_ => { });
            return new InstallTokenSignInResult(InstallTokenSignInOutcome.Cancelled);
        }
        var poller = new InstallTokenPoller(new InstallTokenPickup(path, () => false, SlowServer, (_, _) => { }),
            () => false, () => DateTimeOffset.UtcNow, (_, _) => { });

        var polling = poller.TickAsync();
        await redeeming.Task;
        Assert.Equal(InstallTokenPickupOutcome.AlreadyRunning, (await poller.CheckNowAsync("person")).Outcome);

        Assert.True(poller.CancelByPerson());
        Assert.Equal(InstallTokenPickupOutcome.Cancelled, (await polling).Outcome);
        Assert.False(File.Exists(path));
    }

    private sealed class Unreachable : IInstallTokenService
    {
        private static Task<T> Fail<T>() => Task.FromException<T>(new HttpRequestException("unreachable"));
        public Task<BravelyCreatedInstallToken> CreateAsync(int? e, int? u, string? l, CancellationToken ct = default) => Fail<BravelyCreatedInstallToken>();
        public Task<IReadOnlyList<BravelyInstallTokenSummary>> ListAsync(CancellationToken ct = default) => Fail<IReadOnlyList<BravelyInstallTokenSummary>>();
        public Task RevokeAsync(string id, CancellationToken ct = default) => Fail<bool>();
        public Task<int> RevokeAllAsync(CancellationToken ct = default) => Fail<int>();
    }
}
