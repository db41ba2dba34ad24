using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GroupRecipesWithPopups.Core
{
    /// <summary>
    /// One ledger file on disk. Loading merges every parsable line into a
    /// <see cref="Ledger"/>; appending adds lines at the end of the file.
    /// </summary>
    public sealed class LedgerFile
    {
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
        private bool _readOnly;

        /// <summary>Creates a handle for the given path (the file may not exist yet).</summary>
        public LedgerFile(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("Path must not be empty.", nameof(path));
            Path = path;
        }

        /// <summary>Full path of the ledger file.</summary>
        public string Path { get; }

        /// <summary>True when the file declared an unsupported version; Append becomes a no-op.</summary>
        public bool IsReadOnly => _readOnly;

        /// <summary>
        /// Reads the file (missing file = empty ledger) and merges its entries
        /// into <paramref name="ledger"/>. Loading an unsupported-version
        /// file makes the handle read-only.
        /// </summary>
        public LedgerParseResult Load(Ledger ledger)
        {
            if (ledger == null) throw new ArgumentNullException(nameof(ledger));
            // A missing file is a valid empty ledger and leaves the handle writable.
            if (!File.Exists(Path)) return new LedgerParseResult();
            var result = LedgerFileFormat.Parse(File.ReadAllLines(Path, Encoding.UTF8));
            if (!result.IsSupported)
            {
                // Entries from the newer-format file are not merged, and appends stay off so an
                // older format is never mixed into it.
                _readOnly = true;
                return result;
            }
            ledger.AddRange(result.Entries);
            return result;
        }

        /// <summary>
        /// Appends the given entries (empty entries are skipped), creating the
        /// file with its header when needed. Returns false when nothing was
        /// written.
        /// </summary>
        public bool Append(IEnumerable<KnowledgeEntry> entries)
        {
            if (entries == null) throw new ArgumentNullException(nameof(entries));
            if (_readOnly) return false;

            var sb = new StringBuilder();
            int written = 0;
            foreach (KnowledgeEntry e in entries)
            {
                // Skipped for the same reason as in Ledger.Add: FormatLine would throw on an empty
                // entry, and the parser would reject an empty key.
                if (e.IsEmpty || e.Key.Length == 0) continue;
                sb.Append(LedgerFileFormat.FormatLine(e)).Append('\n');
                written++;
            }
            if (written == 0) return false;

            string directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // OpenOrCreate with FileShare.Read lets other readers open the file during the write,
            // but blocks a second writer.
            using (var stream = new FileStream(Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
            {
                string prefix = string.Empty;
                // An empty or new file gets the header first, so the file always starts with its
                // version line.
                if (stream.Length == 0)
                {
                    prefix = LedgerFileFormat.Header + "\n";
                }
                else
                {
                    // If the last write ended without a line ending, a newline is added first so
                    // the new line is not joined to the previous one.
                    stream.Seek(-1, SeekOrigin.End);
                    if (stream.ReadByte() != '\n') prefix = "\n";
                }
                stream.Seek(0, SeekOrigin.End);
                // Written without a BOM; the loader would accept one, but a BOM in the middle of a
                // file would corrupt a line.
                byte[] bytes = Utf8NoBom.GetBytes(prefix + sb);
                stream.Write(bytes, 0, bytes.Length);
            }
            return true;
        }
    }

    /// <summary>The entries recognized in a ledger file plus diagnostics.</summary>
    public sealed class LedgerParseResult
    {
        /// <summary>Recognized entries in file order.</summary>
        public List<KnowledgeEntry> Entries { get; } = new List<KnowledgeEntry>();
        /// <summary>Skipped lines (bad kind/level, bad escaping) plus the unsupported-header notice.</summary>
        public List<string> Warnings { get; } = new List<string>();
        /// <summary>False when the file declared an unsupported format version.</summary>
        public bool IsSupported { get; set; } = true;
    }
}
