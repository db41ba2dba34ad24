using System;
using System.Collections.Generic;

namespace GroupRecipesWithPopups.Core
{
    /// <summary>
    /// Kind of thing a player can know about, as it appears in the ledger file.
    /// </summary>
    public enum KnowledgeKind
    {
        Material = 1,
        Recipe = 2,
        Piece = 3,
        Station = 4
    }

    /// <summary>
    /// One piece of group knowledge. Value type so entries can be collected
    /// into hash sets without allocating.
    /// </summary>
    public readonly struct KnowledgeEntry : IEquatable<KnowledgeEntry>
    {
        /// <summary>Ordinal comparer used by every identity-based collection. Shared so each lookup does not allocate one.</summary>
        public static IEqualityComparer<KnowledgeEntry> IdentityComparer { get; } = new IdentityEqualityComparer();

        private sealed class IdentityEqualityComparer : IEqualityComparer<KnowledgeEntry>
        {
            public bool Equals(KnowledgeEntry x, KnowledgeEntry y) => x.HasSameIdentity(y);
            /// <summary>
            /// Hashes kind and key but not Level, matching HasSameIdentity; it must stay consistent
            /// with it or identity lookups will miss.
            /// </summary>
            public int GetHashCode(KnowledgeEntry obj) => HashCode.Combine((int)obj.Kind, obj.Key == null ? 0 : StringComparer.Ordinal.GetHashCode(obj.Key));
        }

        public KnowledgeEntry(KnowledgeKind kind, string key, int level = 0)
        {
            // A null key is reserved for default(KnowledgeEntry), which is how IsEmpty tells empty
            // entries apart.
            if (key == null) throw new ArgumentNullException(nameof(key));
            Kind = kind;
            Key = key;
            // Level only means something for stations; other kinds always store 0, so a level
            // given for a recipe is dropped and two recipe entries never differ by level.
            Level = kind == KnowledgeKind.Station ? Math.Max(0, level) : 0;
        }

        /// <summary>Knowledge category.</summary>
        public KnowledgeKind Kind { get; }

        /// <summary>Item, recipe, piece or station name; null for a default (empty) entry.</summary>
        public string Key { get; }

        /// <summary>Upgrade level reached for stations (never negative); 0 for everything else.</summary>
        public int Level { get; }

        /// <summary>True for a default entry that carries no key.</summary>
        public bool IsEmpty => Key == null;

        /// <summary>True when both entries describe the same thing (kind + key).</summary>
        public bool HasSameIdentity(KnowledgeEntry other)
        {
            return Kind == other.Kind &&
                   string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        /// <summary>True when identical, including the upgrade level.</summary>
        public bool Equals(KnowledgeEntry other) => HasSameIdentity(other) && Level == other.Level;
        public override bool Equals(object obj) => obj is KnowledgeEntry other && Equals(other);
        /// <summary>
        /// Includes Level, so == treats two levels of the same station as different; use
        /// IdentityComparer for dedup by kind and key.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine((int)Kind, Key == null ? 0 : StringComparer.Ordinal.GetHashCode(Key), Level);
        public static bool operator ==(KnowledgeEntry left, KnowledgeEntry right) => left.Equals(right);
        public static bool operator !=(KnowledgeEntry left, KnowledgeEntry right) => !left.Equals(right);

        /// <summary>Diagnostic representation.</summary>
        public override string ToString() => Kind == KnowledgeKind.Station ? $"{Kind}:{Key}@{Level}" : $"{Kind}:{Key}";
    }

    /// <summary>
    /// The player's known-knowledge state: materials, recipes and pieces are
    /// membership sets, craft stations remember the highest level already
    /// reached.
    /// </summary>
    public sealed class KnowledgeSnapshot
    {
        private readonly HashSet<string> _materials = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _recipes = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _pieces = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _stations = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>True when the player already knows the entry.</summary>
        public bool Knows(KnowledgeEntry entry)
        {
            // Empty entries count as known, so Diff never reports them.
            if (entry.IsEmpty) return true;
            switch (entry.Kind)
            {
                case KnowledgeKind.Material: return _materials.Contains(entry.Key);
                case KnowledgeKind.Recipe:   return _recipes.Contains(entry.Key);
                case KnowledgeKind.Piece:    return _pieces.Contains(entry.Key);
                // A higher stored level covers lower ones: knowing level 3 means a level-2 entry
                // is known, but level 4 is not.
                case KnowledgeKind.Station:  return _stations.TryGetValue(entry.Key, out int lvl) && lvl >= entry.Level;
                // Unknown kinds count as known, so they never show up as missing.
                default:                     return true;
            }
        }

        /// <summary>Marks an entry as known. Stations keep the highest reported level.</summary>
        public void Record(KnowledgeEntry entry)
        {
            if (entry.IsEmpty) return;
            switch (entry.Kind)
            {
                case KnowledgeKind.Material: _materials.Add(entry.Key); break;
                case KnowledgeKind.Recipe:   _recipes.Add(entry.Key); break;
                case KnowledgeKind.Piece:    _pieces.Add(entry.Key); break;
                case KnowledgeKind.Station:
                    // The stored level only ever rises; a lower report never lowers it.
                    if (!_stations.TryGetValue(entry.Key, out int stored) || stored < entry.Level)
                        _stations[entry.Key] = entry.Level;
                    break;
            }
        }

        /// <summary>Marks every entry of a range as known.</summary>
        public void RecordRange(IEnumerable<KnowledgeEntry> entries)
        {
            if (entries == null) throw new ArgumentNullException(nameof(entries));
            foreach (KnowledgeEntry e in entries) Record(e);
        }

        /// <summary>Forgets everything.</summary>
        public void Clear()
        {
            _materials.Clear();
            _recipes.Clear();
            _pieces.Clear();
            _stations.Clear();
        }

        /// <summary>
        /// Entries in <paramref name="current"/> that are not yet known, in
        /// first-occurrence order. For duplicates only the highest station
        /// level is kept, mirroring <see cref="Ledger.Add"/>.
        /// </summary>
        public List<KnowledgeEntry> Diff(IEnumerable<KnowledgeEntry> current)
        {
            if (current == null) throw new ArgumentNullException(nameof(current));
            var missing = new List<KnowledgeEntry>();
            var indexByIdentity = new Dictionary<KnowledgeEntry, int>(KnowledgeEntry.IdentityComparer);
            foreach (KnowledgeEntry e in current)
            {
                // Each entry is checked against the snapshot only, not against earlier entries of
                // the same call.
                if (Knows(e)) continue;
                if (indexByIdentity.TryGetValue(e, out int existing))
                {
                    // Keeps the first position but takes the higher level, so levels 1 then 3 of
                    // one station give one entry at level 3 in the slot of the first.
                    if (e.Level > missing[existing].Level) missing[existing] = e;
                    continue;
                }
                indexByIdentity.Add(e, missing.Count);
                missing.Add(e);
            }
            return missing;
        }
    }
}
