/*
 * Decides, for each exact native sound event name, whether a skin cue plays in its place and
 * whether the native event goes through. An event maps either to a one-shot replacement cue or to
 * a start/stop pair sharing one LoopState, and the caller's play and stop delegates do the actual
 * playback. Playing IDs from loop starts are held until the matching stop event or StopOwned moves
 * them to PendingStops. They stay there until the stop delegate returns true, so failed stops are
 * retried by RetryPendingStops.
 */
using System;
using System.Collections.Generic;

namespace Eclipse.AdvancedSkins {
    public sealed class NativeSoundRouter {
        sealed class LoopState {
            public string Cue;
            public bool NativeFallback;
            public readonly HashSet<uint> Playing = new HashSet<uint>();
            public readonly HashSet<uint> PendingStops = new HashSet<uint>();
            public bool HasStart;
        }
        readonly Func<string, NativeSoundPlayback> play;
        readonly Func<uint, bool> stop;
        readonly Dictionary<string, string> oneShots =
            new Dictionary<string, string>(StringComparer.Ordinal);
        readonly Dictionary<string, LoopState> starts =
            new Dictionary<string, LoopState>(StringComparer.Ordinal);
        readonly Dictionary<string, LoopState> stops =
            new Dictionary<string, LoopState>(StringComparer.Ordinal);

        public NativeSoundRouter(IDictionary<string, string> replacements,
                                 IEnumerable<NativeSoundLoop> loops,
                                 Func<string, NativeSoundPlayback> play,
                                 Func<uint, bool> stop) {
            this.play = play ?? throw new ArgumentNullException(nameof(play));
            this.stop = stop ?? throw new ArgumentNullException(nameof(stop));
            // One set covers both mappings, so an event name may appear only once as a one-shot
            // key, loop start or loop stop; e.g. a loop whose StartEvent equals its StopEvent
            // fails on the second Add.
            var owned = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in replacements) {
                if (string.IsNullOrWhiteSpace(entry.Key) ||
                    string.IsNullOrWhiteSpace(entry.Value) || !owned.Add(entry.Key))
                    throw new ArgumentException("Invalid native sound mapping");
                oneShots.Add(entry.Key, entry.Value);
            }
            foreach (var loop in loops) {
                if (loop == null || string.IsNullOrWhiteSpace(loop.StartEvent) ||
                    string.IsNullOrWhiteSpace(loop.StopEvent) ||
                    string.IsNullOrWhiteSpace(loop.Cue) ||
                    !owned.Add(loop.StartEvent) || !owned.Add(loop.StopEvent))
                    throw new ArgumentException("Ambiguous native sound loop pair");
                var state = new LoopState { Cue = loop.Cue };
                starts.Add(loop.StartEvent, state);
                stops.Add(loop.StopEvent, state);
            }
        }

        static NativeSoundDecision Decision(NativeSoundPlayback result) {
            // The first argument is false only for Unavailable, so a Limited result is reported
            // the same way as Played.
            return new NativeSoundDecision(result.Result != SoundResult.Unavailable,
                                           result.PlayingId);
        }

        public NativeSoundDecision Route(string exactEvent) {
            if (exactEvent == null) return NativeSoundDecision.Forward;
            LoopState state;
            // Stop events are checked first and are always forwarded; every ID started for this
            // loop is queued for stopping before one retry pass.
            if (stops.TryGetValue(exactEvent, out state)) {
                foreach (var id in state.Playing) state.PendingStops.Add(id);
                state.Playing.Clear();
                state.NativeFallback = false;
                state.HasStart = false;
                Retry(state);
                return NativeSoundDecision.Forward;
            }
            if (starts.TryGetValue(exactEvent, out state)) {
                var result = play(state.Cue);
                state.HasStart = true;
                // Unavailable sets NativeFallback, and a Limited start records no ID, so a later
                // stop has nothing of ours to end.
                if (result.Result == SoundResult.Unavailable) state.NativeFallback = true;
                else if (result.Result == SoundResult.Played)
                    state.Playing.Add(result.PlayingId);
                return Decision(result);
            }
            if (!oneShots.TryGetValue(exactEvent, out var replacement)) return NativeSoundDecision.Forward;
            return Decision(play(replacement));
        }

        /// <summary>
        /// Iterates over a copy because IDs are removed during the pass; an exception from the stop
        /// delegate is swallowed, so that ID stays queued for the next pass.
        /// </summary>
        void Retry(LoopState state) {
            foreach (var id in new List<uint>(state.PendingStops)) {
                try {
                    if (stop(id)) state.PendingStops.Remove(id);
                }
                catch { }
            }
        }
        /// <summary>
        /// Each LoopState sits once in starts and once in stops, so walking starts visits every
        /// loop exactly once.
        /// </summary>
        public void RetryPendingStops() { foreach (var state in starts.Values) Retry(state); }
        public int PendingStopCount {
            get {
                var count = 0;
                foreach (var state in starts.Values)
                    foreach (var id in state.PendingStops)
                        if (id != 0) count++;
                return count;
            }
        }

        /// <summary>
        /// Unlike a stop event, this leaves HasStart and NativeFallback as they are and only queues
        /// and retries the playing IDs.
        /// </summary>
        public void StopOwned() {
            foreach (var state in starts.Values) {
                foreach (var id in state.Playing) state.PendingStops.Add(id);
                state.Playing.Clear();
                Retry(state);
            }
        }
    }
}
