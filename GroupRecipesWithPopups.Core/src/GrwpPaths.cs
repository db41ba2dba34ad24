using System;
using System.Text;

namespace GroupRecipesWithPopups.Core
{
    /// <summary>
    /// File name sanitization for the per-world ledger files
    /// ({sanitized_name}_{uid}.txt).
    /// </summary>
    public static class GrwpPaths
    {
        /// <summary>
        /// Longer names are cut to this many UTF-16 chars, so a 100-char name keeps its first 64
        /// before the "_uid.txt" suffix is added.
        /// </summary>
        private const int MaxComponentLength = 64;
        private const string FallbackName = "world";

        /// <summary>
        /// Makes an arbitrary world name safe as a single path component on
        /// Windows and Linux: control characters and path separators are
        /// replaced, trailing dots/spaces are stripped (Windows treats them
        /// specially) and the result is capped at 64 characters.
        /// </summary>
        public static string SanitizeFileComponent(string name)
        {
            // Null, empty and all-whitespace names all map to the same fallback, so such worlds
            // differ only by their uid suffix.
            if (string.IsNullOrWhiteSpace(name))
                return FallbackName;

            var sb = new StringBuilder(name.Length);
            foreach (char c in name.Trim())
            {
                // Characters reserved on Windows are replaced too, so the same name gives the same
                // file on Windows and Linux.
                bool unsafeChar =
                    c < 0x20 || c == 0x7F || c == '/' || c == '\\' || c == ':' ||
                    c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|' ||
                    char.IsControl(c);
                sb.Append(unsafeChar ? '_' : c);
            }

            // Trimming happens after replacement because a name like "a " ends in a space that
            // Windows would silently drop.
            string result = sb.ToString().Trim().TrimEnd('.', ' ');

            // Names like "." and ".." would otherwise be a path-traversal risk.
            while (result.StartsWith(".", StringComparison.Ordinal))
                result = result.Substring(1);

            if (result.Length > MaxComponentLength)
            {
                // Cutting can expose new trailing dots or spaces, and can split a surrogate pair,
                // so both are handled again below.
                result = result.Substring(0, MaxComponentLength);

                // Never end on a dangling high surrogate (would corrupt the name).
                if (result.Length > 0 && char.IsHighSurrogate(result[result.Length - 1]))
                    result = result.Substring(0, result.Length - 1);

                result = result.TrimEnd('.', ' ');
            }

            // Stripping can leave nothing, for example for "...", which then becomes the fallback
            // name.
            return result.Length == 0 ? FallbackName : result;
        }

        /// <summary>Per-world ledger file name, e.g. "MyWorld_123456789.txt".</summary>
        public static string LedgerFileName(string worldName, long worldUid)
        {
            return SanitizeFileComponent(worldName) + "_" +
                   worldUid.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".txt";
        }
    }
}
