using System.Text;

namespace Scry.Shell
{
    public static class JoinInputParser
    {
        /// <summary>
        /// Required length of a normalized code; FormatCode also depends on it to split the code
        /// into two halves of four characters.
        /// </summary>
        public const int CodeLength = 8;

        /// <summary>
        /// One shared Invalid instance is returned for every rejected input.
        /// </summary>
        private static readonly JoinInput InvalidResult = new JoinInput.Invalid();

        private static readonly HashSet<string> ReservedHosts =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "auth", "auth-callback", "signed-in", "open-client", "open", "client",
                "settings", "onboarding", "setup", "checkout-return", "checkout-complete",
                "join",
            };

        public static JoinInput Parse(string? text)
        {
            // Null input stays null here and is rejected together with empty and all-whitespace
            // text.
            var trimmed = text?.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return InvalidResult;
            }

            if (StartsWith(trimmed, "scry://"))
            {
                return ParseScheme(trimmed.Substring("scry://".Length));
            }

            if (StartsWith(trimmed, "https://"))
            {
                return ParseWeb(trimmed.Substring("https://".Length));
            }

            if (StartsWith(trimmed, "http://"))
            {
                return ParseWeb(trimmed.Substring("http://".Length));
            }

            // Text with no scheme but with a colon means "sessionId:code". For example,
            // "abc_1:abcd-1234" gives id "abc_1" and code "ABCD1234". An id that fails IsSessionId
            // rejects the whole input.
            var colon = trimmed.IndexOf(':');
            if (colon >= 0)
            {
                var id = trimmed.Substring(0, colon);
                if (!IsSessionId(id))
                {
                    return InvalidResult;
                }
                return Link(id, trimmed.Substring(colon + 1));
            }

            // With no colon, the whole text is the code, so " abcd-efgh " becomes "ABCDEFGH".
            return BareCode(trimmed);
        }

        /// <summary>
        /// Keeps only ASCII digits and letters and uppercases a–z. Dashes, spaces, punctuation and
        /// non-ASCII letters are dropped, so "ab-cd 12ef" gives "ABCD12EF". Null or empty input
        /// gives an empty string.
        /// </summary>
        public static string Normalize(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                if (c >= '0' && c <= '9')
                {
                    sb.Append(c);
                }
                else if (c >= 'A' && c <= 'Z')
                {
                    sb.Append(c);
                }
                else if (c >= 'a' && c <= 'z')
                {
                    // Shifts lowercase ASCII to uppercase by arithmetic, with no culture rules
                    // involved.
                    sb.Append((char)(c - 'a' + 'A'));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Inserts a dash only when the length is exactly CodeLength, so "ABCD1234" becomes
        /// "ABCD-1234" and any other length is returned unchanged. The argument must not be null.
        /// </summary>
        public static string FormatCode(string code)
        {
            if (code.Length != CodeLength)
            {
                return code;
            }
            return code.Substring(0, 4) + "-" + code.Substring(4, 4);
        }

        public static string DisplayText(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Only a bare Code is reformatted; session links and invalid text come back exactly as
            // given.
            return Parse(text) is JoinInput.Code code ? FormatCode(code.Value) : text;
        }

        private static JoinInput ParseScheme(string rest)
        {
            var (path, query) = SplitPathAndQuery(rest);
            var slash = path.IndexOf('/');
            var host = slash < 0 ? path : path.Substring(0, slash);
            var firstSegment = slash < 0 ? string.Empty : FirstSegment(path.Substring(slash + 1));

            if (host.Length == 0)
            {
                return InvalidResult;
            }

            if (host.Equals("session", StringComparison.OrdinalIgnoreCase))
            {
                var sessionId = Decode(firstSegment);
                var rawCode = QueryValue(query, "code");
                if (!IsSessionId(sessionId) || rawCode is null)
                {
                    return InvalidResult;
                }
                return Link(sessionId, rawCode);
            }

            if (host.Equals("support", StringComparison.OrdinalIgnoreCase))
            {
                return firstSegment.Length == 0 ? InvalidResult : BareCode(Decode(firstSegment));
            }

            if (ReservedHosts.Contains(host))
            {
                return InvalidResult;
            }

            var bareCode = QueryValue(query, "code");
            return IsSessionId(host) && bareCode is not null ? Link(host, bareCode) : InvalidResult;
        }

        private static JoinInput ParseWeb(string rest)
        {
            var (path, _) = SplitPathAndQuery(rest);
            var slash = path.IndexOf('/');
            if (slash < 0)
            {
                return InvalidResult;
            }

            if (!path.Substring(0, slash).Equals("scry.example", StringComparison.OrdinalIgnoreCase))
            {
                return InvalidResult;
            }

            var segments = path.Substring(slash + 1).Split('/');
            var count = segments.Length;
            // A trailing slash leaves an empty third segment, so "support/ABCD1234/" still counts
            // as two segments.
            if (count == 3 && segments[2].Length == 0)
            {
                count = 2;
            }
            if (count != 2 || !segments[0].Equals("support", StringComparison.OrdinalIgnoreCase))
            {
                return InvalidResult;
            }

            var slug = Decode(segments[1]);
            // An empty slug or the literal "new" is rejected before normalization.
            if (slug.Length == 0 || slug.Equals("new", StringComparison.OrdinalIgnoreCase))
            {
                return InvalidResult;
            }
            return BareCode(slug);
        }

        private static JoinInput BareCode(string text)
        {
            var normalized = Normalize(text);
            // Length is checked after Normalize, so "abcd 1234" passes but "ABC-123" (six
            // characters) fails.
            return normalized.Length == CodeLength ? new JoinInput.Code(normalized) : InvalidResult;
        }

        private static JoinInput Link(string sessionId, string rawCode)
        {
            var normalized = Normalize(rawCode);
            return normalized.Length == CodeLength ? new JoinInput.SessionLink(sessionId, normalized) : InvalidResult;
        }

        /// <summary>
        /// Non-empty and made only of ASCII letters, digits, '_' or '-'; no length limit applies.
        /// </summary>
        private static bool IsSessionId(string text)
        {
            if (text.Length == 0)
            {
                return false;
            }

            foreach (var c in text)
            {
                var isAlnum = (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
                if (!isAlnum && c != '_' && c != '-')
                {
                    return false;
                }
            }
            return true;
        }

        private static bool StartsWith(string text, string prefix) =>
            text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The fragment is cut first, so a '?' inside it never starts a query: "x#a?b" gives path
        /// "x" and an empty query.
        /// </summary>
        private static (string Path, string Query) SplitPathAndQuery(string rest)
        {
            var fragment = rest.IndexOf('#');
            if (fragment >= 0)
            {
                rest = rest.Substring(0, fragment);
            }

            var question = rest.IndexOf('?');
            return question < 0
                ? (rest, string.Empty)
                : (rest.Substring(0, question), rest.Substring(question + 1));
        }

        private static string FirstSegment(string path)
        {
            var slash = path.IndexOf('/');
            return slash < 0 ? path : path.Substring(0, slash);
        }

        /// <summary>
        /// The first pair whose decoded key matches, ignoring case, decides the result, and pairs
        /// without '=' are skipped. An empty value returns null, which callers treat as a missing
        /// code, so "code=&amp;code=X" gives null.
        /// </summary>
        private static string? QueryValue(string query, string key)
        {
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                if (!Decode(pair.Substring(0, equals)).Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var value = Decode(pair.Substring(equals + 1));
                return value.Length == 0 ? null : value;
            }
            return null;
        }

        /// <summary>
        /// Percent-decodes with Uri.UnescapeDataString, which leaves '+' unchanged. If decoding
        /// throws UriFormatException, the raw text is used instead.
        /// </summary>
        private static string Decode(string text)
        {
            try
            {
                return Uri.UnescapeDataString(text);
            }
            catch (UriFormatException)
            {
                return text;
            }
        }
    }
}
