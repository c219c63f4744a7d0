/*
 * Reads the device id cached in the relay cache file. Any missing file, read error or unexpected
 * JSON shape gives null rather than an exception.
 */
using System.IO;
using System.Text.Json;
using Scry.Utilities;

namespace Scry.Shell
{
    public static class LocalRelayIdentity
    {
        public static string? TryReadCachedDeviceId()
        {
            try
            {
                // Any exception while checking or reading the file, such as a permissions or IO
                // error, ends in null.
                var path = AppPaths.RelayCacheFile;
                return File.Exists(path) ? ParseDeviceId(File.ReadAllText(path)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The root must be a JSON object. The first property named deviceId, in any letter case,
        /// decides the result. {"DeviceId":"abc"} gives "abc", but {"deviceId":5} and a
        /// whitespace-only string give null. Malformed JSON also gives null.
        /// </summary>
        public static string? ParseDeviceId(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                using var document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                foreach (var property in document.RootElement.EnumerateObject())
                {
                    if (!property.Name.Equals("deviceId", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (property.Value.ValueKind != JsonValueKind.String)
                    {
                        return null;
                    }

                    var value = property.Value.GetString();
                    return string.IsNullOrWhiteSpace(value) ? null : value;
                }

                return null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
