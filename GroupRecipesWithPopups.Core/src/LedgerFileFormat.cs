using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GroupRecipesWithPopups.Core
{
    /// <summary>
    /// The append-only ledger file format (UTF-8, LF line endings):
    /// a "#grwp-ledger v1" header, then one "Kind &lt;TAB&gt; Key &lt;TAB&gt; level" line per entry.
    /// Escaping keeps the format human-readable, greppable and diffable.
    /// </summary>
    public static class LedgerFileFormat
    {
        /// <summary>Format version written into the header line.</summary>
        public const int Version = 1;

        /// <summary>First characters of a supported header line.</summary>
        public const string HeaderPrefix = "#grwp-ledger";

        /// <summary>The exact header line written for this version (without line ending).</summary>
        public static readonly string Header = HeaderPrefix + " v" + Version.ToString(CultureInfo.InvariantCulture);

        /// <summary>Escapes '\', tab, CR and LF so the result is a single safe line.</summary>
        public static string Escape(string value)
        {
            // Escape is applied to keys only; Kind and level text never contain tabs or line
            // breaks.
            if (value == null) throw new ArgumentNullException(nameof(value));
            // The builder is only made once the first char needing escaping turns up, so most keys
            // come back as the same string with no allocation.
            StringBuilder sb = null;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                string replacement;
                switch (c)
                {
                    case '\\': replacement = "\\\\"; break;
                    case '\t': replacement = "\\t"; break;
                    case '\n': replacement = "\\n"; break;
                    case '\r': replacement = "\\r"; break;
                    default: replacement = null; break;
                }
                if (replacement == null) { sb?.Append(c); continue; }
                if (sb == null)
                {
                    sb = new StringBuilder(value.Length + 8);
                    // Copies the chars before i that were passed over unchanged while sb was still
                    // null.
                    sb.Append(value, 0, i);
                }
                sb.Append(replacement);
            }
            return sb == null ? value : sb.ToString();
        }

        /// <summary>
        /// Reverses <see cref="Escape"/>. False on a dangling or unknown
        /// escape sequence; <paramref name="result"/> is then null.
        /// </summary>
        public static bool TryUnescape(string value, out string result)
        {
            result = null;
            if (value == null) return false;
            // Without a backslash there is nothing to unescape, so the input is returned as is.
            if (value.IndexOf('\\') < 0) { result = value; return true; }
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c != '\\') { sb.Append(c); continue; }
                // A lone trailing backslash, as in "abc\", is a dangling escape and rejects the
                // line.
                if (i + 1 >= value.Length) return false;
                i++;
                switch (value[i])
                {
                    case '\\': sb.Append('\\'); break;
                    case 't': sb.Append('\t'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    default: return false;
                }
            }
            result = sb.ToString();
            return true;
        }

        /// <summary>Serializes one entry as a ledger line (no line ending). Throws on an empty entry.</summary>
        public static string FormatLine(KnowledgeEntry entry)
        {
            if (entry.IsEmpty) throw new ArgumentException("Cannot format an empty entry.", nameof(entry));
            return KindToText(entry.Kind) + "\t" + Escape(entry.Key) + "\t" +
                   entry.Level.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses one ledger line. Accepts an optional trailing '\r' (CRLF).
        /// False when the kind is unknown, the level is not plain digits or
        /// the escaping is malformed; <paramref name="error"/> explains why.
        /// </summary>
        public static bool TryParseLine(string line, out KnowledgeEntry entry, out string error)
        {
            entry = default;
            error = null;
            if (line == null) { error = "line is null"; return false; }
            // Only one trailing CR is removed; ReadAllLines already splits on CRLF, so this covers
            // files split some other way.
            if (line.EndsWith("\r", StringComparison.Ordinal)) line = line.Substring(0, line.Length - 1);

            // Tabs inside the key are escaped, so a valid line always splits into exactly three
            // fields.
            string[] fields = line.Split('\t');
            if (fields.Length != 3) { error = "expected 3 tab separated fields but found " + fields.Length.ToString(CultureInfo.InvariantCulture); return false; }
            if (!TryParseKind(fields[0], out KnowledgeKind kind)) { error = "unknown kind '" + fields[0] + "'"; return false; }
            if (!TryUnescape(fields[1], out string key)) { error = "invalid escape sequence in key"; return false; }
            // Checked after unescaping, so an empty key field is rejected here.
            if (key.Length == 0) { error = "empty key"; return false; }
            // NumberStyles.None allows digits only, with no sign, spaces or separators, so "-1"
            // and " 2" are rejected; too large a value fails as overflow.
            if (!int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out int level)) { error = "invalid level '" + fields[2] + "'"; return false; }

            entry = new KnowledgeEntry(kind, key, level);
            return true;
        }

        /// <summary>
        /// Parses a whole file content. Blank lines and comments are ignored,
        /// malformed lines become warnings and are skipped, and a header that
        /// is not this version makes the result unsupported and stops parsing.
        /// </summary>
        public static LedgerParseResult Parse(IEnumerable<string> lines)
        {
            if (lines == null) throw new ArgumentNullException(nameof(lines));
            var result = new LedgerParseResult();
            int lineNumber = 0;
            foreach (string raw in lines)
            {
                lineNumber++;
                string text = raw ?? string.Empty;
                // Only a BOM at the start of a line is removed, which covers a file saved with a
                // BOM before its first line.
                if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1); // tolerate BOM
                if (text.Trim().Length == 0) continue;
                if (text[0] == '#')
                {
                    // Only a #grwp-ledger header that is not exactly this version stops parsing;
                    // any other '#' line is a comment.
                    if (text.StartsWith(HeaderPrefix, StringComparison.Ordinal) && !IsSupportedHeader(text))
                    {
                        result.IsSupported = false;
                        result.Warnings.Add("line " + lineNumber.ToString(CultureInfo.InvariantCulture) +
                                            ": unsupported ledger header '" + text + "'");
                        // Stops early: entries under a newer header may use rules this version
                        // does not know.
                        return result;
                    }
                    continue; // unknown comment lines are ignored
                }
                if (TryParseLine(text, out KnowledgeEntry entry, out string error))
                    result.Entries.Add(entry);
                else
                    result.Warnings.Add("line " + lineNumber.ToString(CultureInfo.InvariantCulture) + ": " + error);
            }
            return result;
        }

        /// <summary>
        /// Trailing whitespace is allowed, so "#grwp-ledger v1 " still counts as this version.
        /// </summary>
        private static bool IsSupportedHeader(string line) => string.Equals(line.TrimEnd(), Header, StringComparison.Ordinal);

        private static string KindToText(KnowledgeKind kind)
        {
            switch (kind)
            {
                case KnowledgeKind.Material: return "Material";
                case KnowledgeKind.Recipe: return "Recipe";
                case KnowledgeKind.Piece: return "Piece";
                case KnowledgeKind.Station: return "Station";
                // Only the four known kinds can be written; any other enum value throws and is
                // never written to the file.
                default: throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown knowledge kind.");
            }
        }

        private static bool TryParseKind(string text, out KnowledgeKind kind)
        {
            // Ordinal and case-sensitive: "material" is an unknown kind.
            switch (text)
            {
                case "Material": kind = KnowledgeKind.Material; return true;
                case "Recipe": kind = KnowledgeKind.Recipe; return true;
                case "Piece": kind = KnowledgeKind.Piece; return true;
                case "Station": kind = KnowledgeKind.Station; return true;
                default: kind = default; return false;
            }
        }
    }
}
