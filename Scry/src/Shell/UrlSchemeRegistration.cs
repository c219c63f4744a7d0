using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Scry.Shared.Logging;

namespace Scry.Shell
{
    [SupportedOSPlatform("windows")]
    public static class UrlSchemeRegistration
    {
        public const string Scheme = "scry";
        public const string KeyPath = @"Software\Classes\scry";
        public const string CommandKeyPath = @"Software\Classes\scry\shell\open\command";

        /// <summary>
        /// One registry string value: subkey path, value name (empty means the key's default
        /// value), and data.
        /// </summary>
        public readonly record struct Entry(string SubKey, string Name, string Value);

        /// <summary>
        /// Windows substitutes the clicked URL for "%1". Quoting both parts keeps paths with spaces
        /// intact: C:\a b\Scry.exe gives "C:\a b\Scry.exe" "%1", with the quotes included.
        /// </summary>
        public static string CommandFor(string exePath) => "\"" + exePath + "\" \"%1\"";

        public static IReadOnlyList<Entry> EntriesFor(string exePath)
        {
            // A default value of "URL:…" and an empty "URL Protocol" value mark the key as a URL
            // protocol handler. The command key's default value holds the launch command.
            return new[]
            {
                new Entry(KeyPath, string.Empty, "URL:Scry"),
                new Entry(KeyPath, "URL Protocol", string.Empty),
                new Entry(CommandKeyPath, string.Empty, CommandFor(exePath)),
            };
        }

        /// <summary>
        /// The file check is passed in so the layout can be tested without touching disk.
        /// &lt;root&gt;\current\Scry.exe counts as installed only if &lt;root&gt;\Update.exe
        /// exists. ArgumentException from path parsing gives false.
        /// </summary>
        public static bool IsInstalledLayout(string? exePath, Func<string, bool> fileExists)
        {
            if (string.IsNullOrWhiteSpace(exePath))
            {
                return false;
            }

            try
            {
                if (!string.Equals(Path.GetFileName(exePath), "Scry.exe", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                var versionDirectory = Path.GetDirectoryName(exePath);
                if (string.IsNullOrEmpty(versionDirectory) || !string.Equals(Path.GetFileName(versionDirectory), "current", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                var packageRoot = Path.GetDirectoryName(versionDirectory);
                return !string.IsNullOrEmpty(packageRoot) && fileExists(Path.Combine(packageRoot, "Update.exe"));
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public static void EnsureRegistered()
        {
            try
            {
                var exePath = Environment.ProcessPath;
                if (!IsInstalledLayout(exePath, File.Exists))
                {
                    return;
                }

                // exePath is non-null here because IsInstalledLayout rejects null and whitespace
                // paths.
                var entries = EntriesFor(exePath!);
                if (IsUpToDate(entries))
                {
                    return;
                }

                Write(entries);
                DiagnosticLogBuffer.Shared.Info("UrlScheme", "registered " + Scheme + ":// for this user");
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("UrlScheme", "could not register " + Scheme + ":// for this user", ex);
            }
        }

        /// <summary>
        /// Removal happens only when the registered command matches this executable's command,
        /// ignoring case. This leaves a registration that points elsewhere untouched.
        /// </summary>
        public static bool ShouldRemove(string? currentCommand, string? exePath)
        {
            return !string.IsNullOrWhiteSpace(exePath)
                && !string.IsNullOrEmpty(currentCommand)
                && string.Equals(currentCommand, CommandFor(exePath!), StringComparison.OrdinalIgnoreCase);
        }

        public static void Unregister()
        {
            try
            {
                string? current;
                using (var key = Registry.CurrentUser.OpenSubKey(CommandKeyPath, writable: false))
                {
                    current = key?.GetValue(string.Empty) as string;
                }
                if (!ShouldRemove(current, Environment.ProcessPath))
                {
                    return;
                }
                // Deletes the whole scry key, including shell\open\command; a key that is already
                // missing is not an error.
                Registry.CurrentUser.DeleteSubKeyTree(KeyPath, throwOnMissingSubKey: false);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("UrlScheme", "could not remove the " + Scheme + ":// registration", ex);
            }
        }

        /// <summary>
        /// A missing key, a missing value, or any ordinal difference returns false, which causes
        /// every entry to be rewritten.
        /// </summary>
        private static bool IsUpToDate(IReadOnlyList<Entry> entries)
        {
            foreach (var entry in entries)
            {
                using var key = Registry.CurrentUser.OpenSubKey(entry.SubKey, writable: false);
                var actual = key?.GetValue(entry.Name) as string;
                if (actual is null)
                {
                    return false;
                }
                if (!string.Equals(actual, entry.Value, StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        private static void Write(IReadOnlyList<Entry> entries)
        {
            foreach (var entry in entries)
            {
                // CreateSubKey opens the key or creates it, and SetValue overwrites any existing
                // value with string data.
                using var key = Registry.CurrentUser.CreateSubKey(entry.SubKey, writable: true);
                key.SetValue(entry.Name, entry.Value, RegistryValueKind.String);
            }
        }
    }
}
