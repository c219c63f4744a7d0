using System.Collections.Generic;
using System.Linq;

namespace Scry.Shared.Session;

/// <summary>
/// Which video codecs a host reports it can encode, normalised to the wire codec names of
/// <see cref="RecoveryWire"/>. An unknown (null or empty) report means every codec is assumed encodable.
/// </summary>
public static class VideoEncoderSupport
{
    /// <summary>Every codec the wire knows, in default preference order.</summary>
    public static readonly IReadOnlyList<string> All = new[] { RecoveryWire.H264, RecoveryWire.Vp8 };

    /// <summary>Maps reported codec names onto the known wire names, in <see cref="All"/> order;
    /// unknown names are dropped. Null stays null.</summary>
    public static IReadOnlyList<string>? Normalize(IEnumerable<string?>? reported)
    {
        if (reported is null)
        {
            return null;
        }

        // A set, so duplicate reports collapse to one entry.
        var known = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in reported)
        {
            var trimmed = name?.Trim();
            if (string.Equals(trimmed, "VP8", StringComparison.OrdinalIgnoreCase))
            {
                known.Add(RecoveryWire.Vp8);
            }
            else if (string.Equals(trimmed, "H264", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(trimmed, "H.264", StringComparison.OrdinalIgnoreCase))
            {
                known.Add(RecoveryWire.H264);
            }
        }

        // Output order comes from All, not from the report, and an all-unknown report becomes an
        // empty list, which IsUnknown then treats as unknown.
        return All.Where(known.Contains).ToArray();
    }

    /// <summary>True when the host reported nothing usable about its encoders.</summary>
    public static bool IsUnknown(IReadOnlyCollection<string>? encodable)
    {
        return encodable is null || encodable.Count == 0;
    }

    /// <summary>The codecs to offer, with <paramref name="preferred"/> moved to the front when it is offerable.</summary>
    public static IReadOnlyList<string> Offerable(IReadOnlyCollection<string>? encodable, string? preferred = null)
    {
        var offer = IsUnknown(encodable)
            ? All.ToList()
            : All.Where(codec => encodable!.Contains(codec, StringComparer.OrdinalIgnoreCase)).ToList();

        if (preferred is not null)
        {
            var index = offer.FindIndex(codec => string.Equals(codec, preferred, StringComparison.OrdinalIgnoreCase));
            // Index 0 already leads and -1 means not offerable; in both cases the order stays as
            // is.
            if (index > 0)
            {
                var first = offer[index];
                offer.RemoveAt(index);
                offer.Insert(0, first);
            }
        }

        return offer;
    }

    /// <summary>True when <paramref name="codec"/> can be encoded (always, when the report is unknown).</summary>
    public static bool CanEncode(IReadOnlyCollection<string>? encodable, string codec)
    {
        // An empty report allows every codec, matching Offerable's fallback to All.
        return IsUnknown(encodable) || encodable!.Contains(codec, StringComparer.OrdinalIgnoreCase);
    }
}
