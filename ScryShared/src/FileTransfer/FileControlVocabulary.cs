/*
 * Maps transfer states onto a fixed set of lowercase tokens and sorts those tokens into terminal
 * and active groups. It also reads string, integer, boolean and string-array values from a JSON
 * object by case-sensitive key lookup. A missing key or a value of the wrong JSON kind gives null,
 * or an empty list for arrays, rather than throwing.
 */
using Scry.Shared.Input;

namespace Scry.Shared.FileTransfer;

/// <summary>Canonical tokens for the host-to-host file receive dialog, so both loops and
/// the AppCore flow agree on the same strings.</summary>
public static class HostFileReceiveState
{
    public const string Offered = "offered";
    public const string Saving = "saving";
    public const string Receiving = "receiving";
    public const string Saved = "saved";
    public const string Declined = "declined";
    public const string Cancelled = "cancelled";
    public const string Failed = "failed";

    /// <summary>
    /// Accepted, Sending and Downloaded fold into Saving, Receiving and Saved, so Sending yields
    /// "receiving"; any other value yields "failed".
    /// </summary>
    public static string ToToken(FileTransferService.TransferStateKind state) => state switch
    {
        FileTransferService.TransferStateKind.Offered => Offered,
        FileTransferService.TransferStateKind.Saving => Saving,
        FileTransferService.TransferStateKind.Receiving => Receiving,
        FileTransferService.TransferStateKind.Saved => Saved,
        FileTransferService.TransferStateKind.Declined => Declined,
        FileTransferService.TransferStateKind.Cancelled => Cancelled,
        FileTransferService.TransferStateKind.Failed => Failed,
        FileTransferService.TransferStateKind.Accepted => Saving,
        FileTransferService.TransferStateKind.Sending => Receiving,
        FileTransferService.TransferStateKind.Downloaded => Saved,
        _ => Failed,
    };

    /// <summary>
    /// Offered is neither terminal nor active, so an offer still awaiting an answer counts as
    /// neither.
    /// </summary>
    public static bool IsTerminal(string token) =>
        token == Saved || token == Declined || token == Cancelled || token == Failed;

    public static bool IsActive(string token) => token == Saving || token == Receiving;
}

/// <summary>
/// Reads a JSON element into the host-neutral, snake_case control surface. The host-to-host
/// wire is snake_case, so this is a plain property lookup.
/// </summary>
public sealed class JsonElementControlReader : IFileControlReader
{
    private readonly System.Text.Json.JsonElement _root;

    public JsonElementControlReader(System.Text.Json.JsonElement root) => _root = root;

    public string? GetString(string key) =>
        _root.TryGetProperty(key, out var el) && el.ValueKind == System.Text.Json.JsonValueKind.String
            ? el.GetString()
            : null;

    /// <summary>
    /// A number that has a fraction, such as 1.5, or that does not fit in a long fails TryGetInt64
    /// and yields null.
    /// </summary>
    public long? GetInt64(string key) =>
        _root.TryGetProperty(key, out var el) && el.ValueKind == System.Text.Json.JsonValueKind.Number && el.TryGetInt64(out var n)
            ? n
            : null;

    public bool? GetBool(string key)
    {
        if (!_root.TryGetProperty(key, out var el))
        {
            return null;
        }

        // Only JSON true and false count, so the string "true" or the number 1 gives null.
        return el.ValueKind switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            _ => null,
        };
    }

    public IReadOnlyList<string> GetStringArray(string key)
    {
        var result = new List<string>();
        if (_root.TryGetProperty(key, out var el) && el.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var item in el.EnumerateArray())
            {
                // Items that are not strings are skipped rather than failing the whole read, so
                // ["a", 1, "b"] yields two entries.
                if (item.ValueKind == System.Text.Json.JsonValueKind.String && item.GetString() is { } s)
                {
                    result.Add(s);
                }
            }
        }

        return result;
    }
}
