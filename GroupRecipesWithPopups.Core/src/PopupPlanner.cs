using System;
using System.Collections.Generic;

namespace GroupRecipesWithPopups.Core
{
    /// <summary>One entry of a popup plan.</summary>
    public readonly struct PopupStep
    {
        public PopupStep(KnowledgeEntry entry, bool showPopup)
        {
            Entry = entry;
            ShowPopup = showPopup;
        }

        /// <summary>The entry being announced.</summary>
        public KnowledgeEntry Entry { get; }

        /// <summary>True for entries within the popup cap.</summary>
        public bool ShowPopup { get; }
    }

    /// <summary>Ordered list of announcements; PopupCount of them are shown as popups.</summary>
    public sealed class PopupPlan
    {
        /// <summary>
        /// The counts are taken once here, so the steps list must not change afterwards.
        /// </summary>
        public PopupPlan(IReadOnlyList<PopupStep> steps)
        {
            Steps = steps ?? throw new ArgumentNullException(nameof(steps));
            int popups = 0;
            for (int i = 0; i < steps.Count; i++) if (steps[i].ShowPopup) popups++;
            PopupCount = popups;
            HiddenCount = steps.Count - popups;
        }

        /// <summary>Steps in display order: materials, recipes/pieces, stations.</summary>
        public IReadOnlyList<PopupStep> Steps { get; }

        /// <summary>How many steps are shown as popups.</summary>
        public int PopupCount { get; }

        /// <summary>How many steps are not shown as popups.</summary>
        public int HiddenCount { get; }
    }

    /// <summary>
    /// Orders pending announcements: materials before recipes/pieces before
    /// craft stations, deduplicated by (kind, key) and keeping the highest
    /// upgrade level per station. Only the first maxPopups entries are
    /// marked as popups.
    /// </summary>
    public static class PopupPlanner
    {
        /// <summary>No cap: every entry is shown as a popup.</summary>
        public const int Unlimited = int.MaxValue;

        /// <summary>
        /// Ranks the pending entries (materials 0 -> recipes &amp; pieces 1 -> stations 2)
        /// and marks entries as popup-worthy top-down until the cap is
        /// spent. Negative caps are treated as 0.
        /// </summary>
        public static PopupPlan BuildPlan(IEnumerable<KnowledgeEntry> pending, int maxPopups)
        {
            if (pending == null) throw new ArgumentNullException(nameof(pending));

            // Dedupe by (kind,key) keeping the highest station upgrade, then order by rank.
            var unique = new List<KnowledgeEntry>();
            var indexByIdentity = new Dictionary<KnowledgeEntry, int>(KnowledgeEntry.IdentityComparer);
            foreach (KnowledgeEntry e in pending)
            {
                // Empty entries are dropped here, so they never use up a popup slot.
                if (e.IsEmpty) continue;
                if (indexByIdentity.TryGetValue(e, out int existing))
                {
                    // As in KnowledgeSnapshot.Diff, the highest station level wins and keeps the
                    // place where it first appeared.
                    if (e.Level > unique[existing].Level) unique[existing] = e;
                    continue;
                }
                indexByIdentity.Add(e, unique.Count);
                unique.Add(e);
            }

            var ordered = new List<KnowledgeEntry>(unique.Count);
            // A stable bucket pass: first-seen order is kept within each rank, for example M1, R1,
            // M2 gives M1, M2, R1.
            for (int r = 0; r <= 2; r++)
                foreach (KnowledgeEntry e in unique)
                    if (RankOf(e.Kind) == r) ordered.Add(e);

            // The cap works on the ordered list, so materials take popup slots first; with cap 2
            // and three materials the third is hidden, along with all recipes and stations.
            int cap = Math.Max(0, maxPopups);
            var steps = new List<PopupStep>(ordered.Count);
            for (int i = 0; i < ordered.Count; i++)
                steps.Add(new PopupStep(ordered[i], i < cap));
            return new PopupPlan(steps);
        }

        private static int RankOf(KnowledgeKind kind)
        {
            switch (kind)
            {
                case KnowledgeKind.Material: return 0;
                case KnowledgeKind.Recipe:
                // Recipes and pieces stay in their first-seen order relative to each other.
                case KnowledgeKind.Piece: return 1;   // recipes and pieces share a rank
                default: return 2;                    // stations
            }
        }
    }
}
