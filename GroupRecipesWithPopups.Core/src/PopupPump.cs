using System;
using System.Collections.Generic;

namespace GroupRecipesWithPopups.Core
{
    /// <summary>
    /// Drives timed announcements: each TryDequeue releases at most one queued
    /// entry once the interval has elapsed, so a burst of new group
    /// knowledge trickles out over several seconds.
    /// </summary>
    public sealed class PopupPump
    {
        /// <summary>
        /// Allows for floating-point drift from adding frame deltas, so an interval made of, say,
        /// ten 0.1 s ticks is not missed.
        /// </summary>
        private const double Epsilon = 1e-6;
        private readonly double _interval;
        private readonly Queue<PopupStep> _queue = new Queue<PopupStep>();
        private double _elapsed;

        /// <summary>Creates a pump that releases announcements at most every <paramref name="intervalSeconds"/> seconds (clamped to >= 0).</summary>
        public PopupPump(double intervalSeconds)
        {
            _interval = Math.Max(0.0, intervalSeconds);
        }

        /// <summary>Creates a pump pre-filled with a plan's steps.</summary>
        public PopupPump(PopupPlan plan, double intervalSeconds) : this(intervalSeconds)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            Enqueue(plan);
        }

        /// <summary>Announcements still waiting in the queue.</summary>
        public int Remaining => _queue.Count;

        /// <summary>True when nothing is queued.</summary>
        public bool IsEmpty => _queue.Count == 0;

        /// <summary>Appends every step of a plan, preserving its priority order.</summary>
        public void Enqueue(PopupPlan plan)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            foreach (PopupStep s in plan.Steps) _queue.Enqueue(s);
        }

        /// <summary>Drops everything queued and resets the timer.</summary>
        public void Clear()
        {
            _queue.Clear();
            _elapsed = 0.0;
        }

        /// <summary>Advances the timer by a frame delta; negative or zero deltas, and ticks while the queue is empty, are ignored.</summary>
        public void Tick(double deltaSeconds)
        {
            // Time does not build up while the queue is idle, so the first release after a later
            // Enqueue still waits a full interval.
            if (deltaSeconds <= 0.0 || _queue.Count == 0) return;
            _elapsed += deltaSeconds;
        }

        /// <summary>
        /// Releases the next queued announcement when at least the interval
        /// has elapsed since the last release. The elapsed time carries over
        /// (capped at one interval) so releases stay evenly spaced at high
        /// frame rates; after a stall the next one is released immediately.
        /// Returns false while the queue is empty or the interval has not
        /// elapsed yet.
        /// </summary>
        public bool TryDequeue(out KnowledgeEntry entry, out bool showPopup)
        {
            entry = default;
            showPopup = false;
            // With a zero interval every call releases one entry while the queue is not empty.
            if (_queue.Count == 0 || _elapsed + Epsilon < _interval) return false;

            PopupStep step = _queue.Dequeue();
            entry = step.Entry;
            showPopup = step.ShowPopup;
            // Leftover time is kept but capped at one interval: with a 1 s interval and 3.5 s
            // elapsed, one entry is released now and elapsed drops to 1, so the next one comes on
            // the next call, then the rest are spaced normally again.
            _elapsed = Math.Min(Math.Max(0.0, _elapsed - _interval), _interval);
            // An emptied queue restarts the timer so a later batch starts with a full wait.
            if (_queue.Count == 0) _elapsed = 0.0;
            return true;
        }

        /// <summary>
        /// Releases the next entry immediately when it is not popup-worthy;
        /// popup-worthy entries keep waiting for the interval.
        /// </summary>
        public bool TryDequeueSilent(out KnowledgeEntry entry)
        {
            entry = default;
            // Only the head is checked; a hidden entry queued behind a popup entry waits for that
            // popup.
            if (_queue.Count == 0 || _queue.Peek().ShowPopup) return false;
            entry = _queue.Dequeue().Entry;
            // The timer is left alone otherwise, so releasing silent entries does not delay the
            // next popup.
            if (_queue.Count == 0) _elapsed = 0.0;
            return true;
        }
    }
}
