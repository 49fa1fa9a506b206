/*
 * Keeps a ledger of reserved native voices, with a total capacity of 1 to 32 and a per-cue limit
 * of 1 to 4. Reserve hands out a Ticket, Commit attaches the engine's nonzero playing ID once, and
 * MarkStopRequested flags a posted voice. A ticket leaves the ledger once it is completed, through
 * Abort, its own Complete or EngineStopped. Drain prunes completed tickets lazily, and Reserve,
 * Active and Count call it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Eclipse.AdvancedSkins {
    public sealed class OwnedNativeVoices {
        public sealed class Ticket {
            internal readonly OwnedNativeVoices Owner;
            /// <summary>
            /// Stored as an int so it can be set with Interlocked.Exchange and read with
            /// Volatile.Read.
            /// </summary>
            internal int completed;
            public readonly string Cue;
            public readonly object Emitter;
            public uint PlayingId { get; internal set; }
            public bool StopRequested { get; internal set; }
            internal Ticket(OwnedNativeVoices owner, string cue, object emitter) {
                Owner = owner; Cue = cue; Emitter = emitter;
            }
            public bool Completed { get { return Volatile.Read(ref completed) != 0; } }
            public void Complete() { Interlocked.Exchange(ref completed, 1); }
        }

        readonly int capacity;
        readonly List<Ticket> tickets = new List<Ticket>();

        public OwnedNativeVoices(int capacity = 8) {
            if (capacity < 1 || capacity > 32) throw new ArgumentOutOfRangeException(nameof(capacity));
            this.capacity = capacity;
        }

        public Ticket Reserve(string cue, int cueLimit, object emitter) {
            if (string.IsNullOrWhiteSpace(cue) || cueLimit < 1 || cueLimit > 4 || emitter == null)
                throw new ArgumentException("Invalid owned voice request");
            Drain();
            // Only live tickets count after Drain; e.g. with capacity 8 and cueLimit 2, a third
            // reservation of the same cue returns null even with six slots free.
            if (tickets.Count >= capacity || tickets.Count(t => t.Cue == cue) >= cueLimit)
                return null;
            var t = new Ticket(this, cue, emitter);
            tickets.Add(t); return t;
        }

        void Require(Ticket ticket) {
            // Checks both owner and current membership, so a ticket that was already drained or
            // belongs to another ledger is rejected.
            if (ticket == null || !ReferenceEquals(ticket.Owner, this) || !tickets.Contains(ticket))
                throw new ArgumentException("Voice is not owned by this ledger");
        }
        public void Commit(Ticket ticket, uint playingId) {
            Require(ticket);
            // PlayingId may be set only once and never to 0, the value that marks an unposted
            // voice.
            if (playingId == 0 || ticket.PlayingId != 0) throw new ArgumentException("Invalid native playing ID");
            ticket.PlayingId = playingId;
        }
        public void Abort(Ticket ticket) {
            Require(ticket); ticket.Complete(); Drain();
        }
        public void MarkStopRequested(Ticket ticket) {
            Require(ticket);
            if (ticket.PlayingId == 0) throw new InvalidOperationException("Cannot stop an unposted voice");
            ticket.StopRequested = true;
        }
        public void Drain() { tickets.RemoveAll(t => t.Completed); }
        public Ticket[] Active() { Drain(); return tickets.ToArray(); }
        public int Count { get { Drain(); return tickets.Count; } }
        public void EngineStopped() {
            foreach (var ticket in tickets) ticket.Complete(); tickets.Clear();
        }
    }
}
