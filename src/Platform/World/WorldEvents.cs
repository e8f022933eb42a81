using System;
using System.Collections.Generic;
using UnityEngine;

namespace Platform.World
{
    /// <summary>
    /// A record of things that have happened, for perception rather than history.
    ///
    /// Exists because an eventful room was indistinguishable from an empty one on the
    /// tone alone: a new prop and a perspective change each swept the room, and the
    /// same reverberation was the only place either showed up.
    ///
    /// It is NOT a feed of every change. Colour rotation, the relation watcher's
    /// candidate pairs, and countdown clocks are all deliberately absent - they are
    /// intrinsic motion or constant-rate state that would crowd out the changes that
    /// matter. The load-bearing rule: deriving from one of these is how the tone
    /// cools again, so the set has to stay small enough that a nav mesh re-bake stays
    /// an event.
    ///
    /// Static, like WorldFactStore.ActiveAgent - one room, one record.
    /// </summary>
    public static class WorldEvents
    {
        const int Capacity = 256;

        static readonly List<Entry> entries = new List<Entry>();
        static long nextSeq = 1;

        public static long NextSeq => nextSeq;

        public readonly struct Entry
        {
            /// <summary>Monotonic rather than per-channel, so a mind that follows two
            /// channels cannot double-count one it was shown twice.</summary>
            public readonly long Seq;
            public readonly float Time;
            /// <summary>Who or what did it, resolved to a name. Null when unknown.</summary>
            public readonly string Actor;
            public readonly string Text;
            /// <summary>Where it happened, when there was a where.</summary>
            public readonly Vector3 Position;

            public Entry(long seq, float time, string actor, string text, Vector3 position)
            {
                Seq = seq; Time = time; Actor = actor; Text = text; Position = position;
            }
        }

        public static void Record(string actor, string text, Vector3 position)
        {
            // Seq is assigned before the entry is stored, so NextSeq is always one past the newest
            // entry's Seq.
            var entry = new Entry(nextSeq++, Time.time, actor, text, position);
            entries.Add(entry);
            // Capacity is 256; the 257th record drops the oldest. List.RemoveAt(0) shifts the
            // whole list, fine at this size.
            if (entries.Count > Capacity) entries.RemoveAt(0);
            // Subscribers run synchronously inside Record; anything they throw reaches the caller
            // after the entry is already stored.
            Recorded?.Invoke(entry);
        }

        /// <summary>Raised for every recorded entry.</summary>
        public static event Action<Entry> Recorded;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            entries.Clear();
            nextSeq = 1;
            // Handlers from the previous play session are dropped along with the entries.
            Recorded = null;
        }

        /// <summary>At most <paramref name="max"/> of the newest entries numbered
        /// <paramref name="fromSeq"/> or later, oldest first.</summary>
        public static List<Entry> Since(long fromSeq, int max = 20)
        {
            var result = new List<Entry>();
            // Walks newest to oldest and stops at max, so when more match the oldest matching ones
            // are the ones left out.
            for (var i = entries.Count - 1; i >= 0 && result.Count < max; i--)
            {
                // Seqs rise with list order, so the first older entry ends the search.
                if (entries[i].Seq < fromSeq) break;
                result.Add(entries[i]);
            }
            // Collected newest first, so reversing gives oldest first.
            result.Reverse();
            return result;
        }
    }
}
