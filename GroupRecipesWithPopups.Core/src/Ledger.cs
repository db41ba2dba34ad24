using System;
using System.Collections.Generic;

namespace GroupRecipesWithPopups.Core
{
    /// <summary>
    /// The shared group knowledge for one world (one .txt file on disk).
    /// Entries are deduplicated by (Kind, Key); stations keep the highest
    /// level seen.
    /// </summary>
    public sealed class Ledger
    {
        private readonly List<KnowledgeEntry> _entries = new List<KnowledgeEntry>();
        /// <summary>
        /// Maps kind and key to a position in _entries; both must be updated together so the index
        /// stays valid.
        /// </summary>
        private readonly Dictionary<KnowledgeEntry, int> _indexByIdentity = new Dictionary<KnowledgeEntry, int>(KnowledgeEntry.IdentityComparer);

        /// <summary>Number of stored entries.</summary>
        public int Count => _entries.Count;

        /// <summary>Entries in insertion order.</summary>
        public IReadOnlyList<KnowledgeEntry> Entries => _entries;

        /// <summary>True when an entry with the same kind+key is stored with level >= the given one.</summary>
        public bool Contains(KnowledgeEntry entry)
        {
            if (entry.IsEmpty || !_indexByIdentity.TryGetValue(entry, out int idx)) return false;
            // For non-stations a key match is enough, since their level is always 0.
            return entry.Kind != KnowledgeKind.Station || _entries[idx].Level >= entry.Level;
        }

        /// <summary>Highest reported station level, or false when no such station was recorded.</summary>
        public bool TryGetStationLevel(string stationKey, out int level)
        {
            // A null key returns false here instead of letting the KnowledgeEntry constructor
            // throw.
            if (stationKey != null && _indexByIdentity.TryGetValue(new KnowledgeEntry(KnowledgeKind.Station, stationKey), out int idx))
            {
                level = _entries[idx].Level;
                return true;
            }
            level = 0;
            return false;
        }

        /// <summary>
        /// Adds an entry, deduplicating by kind+key and keeping the highest
        /// station level. Empty entries are ignored.
        /// </summary>
        /// <returns>True when the ledger changed (new entry or higher station).</returns>
        public bool Add(KnowledgeEntry entry)
        {
            // An empty-string key is rejected here as well; the file parser refuses such lines, so
            // keeping them out keeps load and save consistent.
            if (entry.IsEmpty || entry.Key.Length == 0) return false;
            if (_indexByIdentity.TryGetValue(entry, out int idx))
            {
                if (entry.Kind == KnowledgeKind.Station && entry.Level > _entries[idx].Level)
                {
                    // Replaced in place, so the station keeps its original insertion position.
                    _entries[idx] = entry;
                    return true;
                }
                return false;
            }
            _indexByIdentity.Add(entry, _entries.Count);
            _entries.Add(entry);
            return true;
        }

        /// <summary>Adds many entries; returns the ones that actually changed the ledger.</summary>
        public List<KnowledgeEntry> AddRange(IEnumerable<KnowledgeEntry> entries)
        {
            if (entries == null) throw new ArgumentNullException(nameof(entries));
            var changed = new List<KnowledgeEntry>();
            foreach (KnowledgeEntry e in entries)
                if (Add(e)) changed.Add(e);
            return changed;
        }
    }
}
