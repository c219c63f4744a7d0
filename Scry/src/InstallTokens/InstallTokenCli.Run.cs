using System.Text.Json;
using BravelyAccount;
using ScryLinuxHost.Services;

namespace Scry.InstallTokens;

internal static partial class InstallTokenCli
{
    /// <summary>
    /// Runs <c>scry install-token …</c> (<paramref name="args"/> starts with the command word) against the sign-in this
    /// computer's Scry holds, writing to standard output and error. Returns the exit code.
    /// </summary>
    public static int RunFromProcess(string[] args)
    {
        using var service = new CommandClientInstallTokenService(new BravelyInstallTokenCommandClient(BravelyAccountService.AppSlug));
        return RunAsync(args.Skip(1).ToArray(), Console.Out, Console.Error, service).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Runs the arguments after <c>install-token</c> through <paramref name="service"/>. Usage goes to
    /// <paramref name="output"/> when asked for and to <paramref name="error"/> with a bad argument; every failure is one
    /// line on <paramref name="error"/> and its exit code.
    /// </summary>
    internal static async Task<int> RunAsync(
        IReadOnlyList<string> args, TextWriter output, TextWriter error, IInstallTokenService service)
    {
        InstallTokenCommand? command = Parse(args, out string? problem, out bool help);
        if (command is null)
        {
            if (help) { output.Write(Usage); return ExitOk; }
            error.WriteLine(problem);
            error.Write(Usage);
            return ExitUsage;
        }

        try
        {
            switch (command.Verb)
            {
                case "create":
                    var created = await service.CreateAsync(command.ExpiresInMinutes, command.Uses, command.Label).ConfigureAwait(false);
                    output.Write(command.Json ? JsonSerializer.Serialize(created, JsonOptions) + "\n" : DescribeCreated(created, TimeZoneInfo.Local));
                    break;
                case "list":
                    var tokens = await service.ListAsync().ConfigureAwait(false);
                    output.Write(command.Json
                        ? JsonSerializer.Serialize(new ListJson(tokens), JsonOptions) + "\n"
                        : DescribeList(tokens, DateTimeOffset.UtcNow, TimeZoneInfo.Local));
                    break;
                case "revoke" when command.RevokeAll:
                    int count = await service.RevokeAllAsync().ConfigureAwait(false);
                    output.Write(count == 1 ? "Revoked 1 install token.\n" : $"Revoked {count} install tokens.\n");
                    break;
                default:
                    await service.RevokeAsync(command.RevokeId!).ConfigureAwait(false);
                    output.Write($"Revoked {command.RevokeId}.\n");
                    break;
            }

            return ExitOk;
        }
        catch (Exception ex) when (ex is BravelyNotSignedInException or BravelyApiException { StatusCode: 401 })
        {
            error.WriteLine(NotSignedInMessage);
            return ExitNotSignedIn;
        }
        catch (BravelyApiException ex)
        {
            error.WriteLine(InstallTokenText.ForException(ex));
            return ExitRefused;
        }
        catch (Exception ex) when (ex is JsonException or UnauthorizedAccessException)
        {
            // The sign-in store is there but cannot be read.
            error.WriteLine(StoreUnreadableMessage);
            return ExitNotSignedIn;
        }
        catch (Exception ex) when (InstallTokenText.IsNetwork(ex))
        {
            error.WriteLine(NetworkMessage);
            return ExitNetwork;
        }
    }
}
