namespace Scry.Shell
{
    public static class JoinLinkArgs
    {
        public const string Prefix = "--join=";

        public static bool TryMap(string? rawArg, out string joinArg)
        {
            joinArg = string.Empty;
            var value = rawArg?.Trim();
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            if (!value.StartsWith("scry://", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var host = HostOf(value);
            var isSlugLink = host.Equals("session", StringComparison.OrdinalIgnoreCase)
                || host.Equals("support", StringComparison.OrdinalIgnoreCase);
            if (!isSlugLink && JoinInputParser.Parse(value) is JoinInput.Invalid)
            {
                return false;
            }

            joinArg = Prefix + value;
            return true;
        }

        /// <summary>
        /// If several join arguments appear, the last one wins. A bare "--join=" with nothing after
        /// it is ignored, and the prefix match is ordinal and case-sensitive.
        /// </summary>
        public static string? Extract(IEnumerable<string>? args)
        {
            if (args is null)
            {
                return null;
            }

            string? found = null;
            foreach (var arg in args)
            {
                if (arg is not null
                    && arg.StartsWith(Prefix, StringComparison.Ordinal)
                    && arg.Length > Prefix.Length)
                {
                    found = arg.Substring(Prefix.Length);
                }
            }
            return found;
        }

        public static bool HasJoinArg(IEnumerable<string>? args) =>
            args is not null && args.Any(arg => arg is not null && arg.StartsWith(Prefix, StringComparison.Ordinal));

        /// <summary>
        /// Removes wrapped join arguments, any raw link that TryMap would accept, and null entries;
        /// all other arguments keep their order.
        /// </summary>
        public static string[] WithoutLinks(IEnumerable<string> args) =>
            args.Where(arg => arg is not null
                && !arg.StartsWith(Prefix, StringComparison.Ordinal)
                && !TryMap(arg, out _))
            .ToArray();

        public static string RedactForLog(string? arg)
        {
            if (string.IsNullOrEmpty(arg))
            {
                return string.Empty;
            }
            if (arg.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return Prefix + "<link>";
            }
            if (arg.StartsWith("scry://", StringComparison.OrdinalIgnoreCase))
            {
                return "scry://" + HostOf(arg) + "/<redacted>";
            }
            return arg;
        }

        public static string FormOf(string link) =>
            link.TrimStart().StartsWith("scry://", StringComparison.OrdinalIgnoreCase) ? "scheme" : "web";

        private static string HostOf(string scryUrl)
        {
            var rest = scryUrl.Substring("scry://".Length);
            var end = rest.IndexOfAny(new[] { '/', '?', '#' });
            return end < 0 ? rest : rest.Substring(0, end);
        }
    }
}
