/*
 * Decides, per exact sound event name, whether the game's native event plays or is replaced by a
 * cue, and keeps track of the replacement voices. NativeSoundRouter maps one-shot names and paired
 * loop start and stop names to cues and calls the supplied play delegate. It records playing IDs
 * from loop starts so the matching stop event, or StopOwned, can stop them through the stop
 * delegate, keeping failed stops for later retry. OwnedNativeVoices caps concurrent voices overall
 * and per cue with tickets. A ticket is reserved before posting, committed with a playing ID, and
 * completed to free its slot.
 */
using System;
using System.Collections.Generic;

namespace Eclipse.AdvancedSkins {
    /// <summary>Definite result of a replacement one-shot. A played result always carries a non-zero playing ID.</summary>
    public struct NativeSoundPlayback {
        public readonly SoundResult Result; public readonly uint PlayingId;
        /// <summary>
        /// Played requires a non-zero ID, and every other result requires zero; mismatches such as
        /// Forward with ID 5 throw.
        /// </summary>
        public NativeSoundPlayback(SoundResult result,uint playingId=0) { if(result==SoundResult.Played != (playingId!=0)) throw new ArgumentException("Played native sound requires an engine playing ID"); Result=result; PlayingId=playingId; }
    }
    public struct NativeSoundDecision { public readonly bool SuppressNative; public readonly uint PlayingId; public NativeSoundDecision(bool suppressNative,uint playingId=0) { SuppressNative=suppressNative; PlayingId=playingId; } public static NativeSoundDecision Forward { get { return new NativeSoundDecision(false); } } }
    /// <summary>A complete native loop contract. Both names are required to close by exact equality.</summary>
    public sealed class NativeSoundLoop { public string StartEvent, StopEvent, Cue; }

    /// <summary>Pure routing and bounded-stop ledger. UnityEngine adapters supply cue identity and wwise callbacks.</summary>
    public sealed class NativeSoundRouter {
        /// <summary>
        /// One LoopState is shared by a loop's start entry and stop entry, so both names act on the
        /// same Playing and PendingStops sets.
        /// </summary>
        private sealed class LoopState { public string Cue; public readonly HashSet<uint> Playing=new HashSet<uint>(); public readonly HashSet<uint> PendingStops=new HashSet<uint>(); public bool NativeFallback; public bool HasStart; }
        private readonly Func<string,NativeSoundPlayback> play; private readonly Func<uint,bool> stop;
        private readonly Dictionary<string,string> oneShots=new Dictionary<string,string>(StringComparer.Ordinal);
        private readonly Dictionary<string,LoopState> starts=new Dictionary<string,LoopState>(StringComparer.Ordinal);
        private readonly Dictionary<string,LoopState> stops=new Dictionary<string,LoopState>(StringComparer.Ordinal);
        public NativeSoundRouter(IDictionary<string,string> replacements,IEnumerable<NativeSoundLoop> loops,Func<string,NativeSoundPlayback> play,Func<uint,bool> stop) {
            this.play=play??throw new ArgumentNullException("play"); this.stop=stop??throw new ArgumentNullException("stop");
            var names=new HashSet<string>(StringComparer.Ordinal);
            // One name set covers one-shots and both loop events, so each exact event name maps to
            // a single action. Blank or repeated names throw.
            foreach(var item in replacements) { if(string.IsNullOrWhiteSpace(item.Key) || string.IsNullOrWhiteSpace(item.Value) || !names.Add(item.Key)) throw new ArgumentException("Invalid native sound mapping"); oneShots.Add(item.Key,item.Value); }
            foreach(var loop in loops) { if(loop==null || string.IsNullOrWhiteSpace(loop.StartEvent) || string.IsNullOrWhiteSpace(loop.StopEvent) || string.IsNullOrWhiteSpace(loop.Cue) || !names.Add(loop.StartEvent) || !names.Add(loop.StopEvent)) throw new ArgumentException("Ambiguous native sound loop pair"); var state=new LoopState{Cue=loop.Cue}; starts.Add(loop.StartEvent,state); stops.Add(loop.StopEvent,state); }
        }
        /// <summary>
        /// Every result except Forward suppresses the native event.
        /// </summary>
        private static NativeSoundDecision Decision(NativeSoundPlayback result) { return new NativeSoundDecision(result.Result!=SoundResult.Forward,result.PlayingId); }
        public NativeSoundDecision Route(string exactEvent) {
            if(exactEvent==null) return NativeSoundDecision.Forward;
            LoopState state;
            // A stop event moves all recorded IDs to pending, tries to stop them, and always
            // forwards the native stop event, so a native fallback loop is also stopped.
            if(stops.TryGetValue(exactEvent,out state)) { foreach(var id in state.Playing) state.PendingStops.Add(id); state.Playing.Clear(); state.NativeFallback=false; state.HasStart=false; Retry(state); return NativeSoundDecision.Forward; }
            // On Forward the native start plays and NativeFallback is set. On Played the ID is
            // recorded. Any other result suppresses the native event without recording anything.
            if(starts.TryGetValue(exactEvent,out state)) { var result=play(state.Cue); state.HasStart=true; if(result.Result==SoundResult.Forward) state.NativeFallback=true; else if(result.Result==SoundResult.Played) state.Playing.Add(result.PlayingId); return Decision(result); }
            string cue;
            return oneShots.TryGetValue(exactEvent,out cue) ? Decision(play(cue)) : NativeSoundDecision.Forward;
        }
        /// <summary>
        /// The set is copied because entries are removed while iterating. An ID whose stop returns
        /// false or throws stays pending for the next retry.
        /// </summary>
        private void Retry(LoopState state) { foreach(var id in new List<uint>(state.PendingStops)) { try { if(stop(id)) state.PendingStops.Remove(id); } catch {} } }
        public void RetryPendingStops() { foreach(var state in starts.Values) Retry(state); }
        public int PendingStopCount { get { int n=0; foreach(var state in starts.Values) foreach(var id in state.PendingStops) if(id!=0) n++; return n; } }
        /// <summary>
        /// Stops every recorded loop voice but leaves HasStart and NativeFallback as they are.
        /// </summary>
        public void StopOwned() {
            foreach(var state in starts.Values) { foreach(var id in state.Playing) state.PendingStops.Add(id); state.Playing.Clear(); Retry(state); }
        }
    }

    /// <summary>Shared cap ledger for Eclipse-owned native voices.</summary>
    public sealed class OwnedNativeVoices {
        /// <summary>
        /// Complete uses an interlocked write and Completed a volatile read, so a completion flag
        /// set elsewhere is seen by the next Drain. The ticket list itself only changes inside
        /// ledger methods.
        /// </summary>
        public sealed class Ticket { internal readonly OwnedNativeVoices Owner; internal int completed; public readonly string Cue; public readonly object Emitter; public uint PlayingId { get; internal set; } public bool StopRequested { get; internal set; } internal Ticket(OwnedNativeVoices owner,string cue,object emitter) { Owner=owner; Cue=cue; Emitter=emitter; } public bool Completed { get { return System.Threading.Volatile.Read(ref completed)!=0; } } public void Complete() { System.Threading.Interlocked.Exchange(ref completed,1); } }
        private readonly int capacity; private readonly List<Ticket> tickets=new List<Ticket>();
        public OwnedNativeVoices(int capacity=8) { if(capacity<1 || capacity>32) throw new ArgumentOutOfRangeException("capacity"); this.capacity=capacity; }
        /// <summary>Reserve before AK_Event. Null reports zero-cost cap denial.</summary>
        public Ticket Reserve(string cue,int cueLimit,object emitter) {
            if(string.IsNullOrWhiteSpace(cue) || cueLimit<1 || cueLimit>4 || emitter==null) throw new ArgumentException("Invalid owned voice request");
            // Completed tickets are drained first so they free slots. With capacity 8 and three
            // live tickets for one cue at cueLimit 3, the call returns null even though the total
            // is under the cap.
            Drain(); if(tickets.Count>=capacity) return null; int sameCue=0; foreach(var ticket in tickets) if(ticket.Cue==cue) sameCue++; if(sameCue>=cueLimit) return null;
            var created=new Ticket(this,cue,emitter); tickets.Add(created); return created;
        }
        private void Require(Ticket ticket) { if(ticket==null || !ReferenceEquals(ticket.Owner,this) || !tickets.Contains(ticket)) throw new ArgumentException("Voice is not owned by this ledger"); }
        /// <summary>
        /// A ticket takes one non-zero playing ID; committing again throws.
        /// </summary>
        public void Commit(Ticket ticket,uint playingId) { Require(ticket); if(playingId==0 || ticket.PlayingId!=0) throw new ArgumentException("Invalid native playing ID"); ticket.PlayingId=playingId; }
        /// <summary>
        /// Used when posting fails, so the slot frees immediately.
        /// </summary>
        public void Abort(Ticket ticket) { Require(ticket); ticket.Complete(); Drain(); }
        /// <summary>
        /// Only committed tickets, those with a playing ID, can be marked for stopping.
        /// </summary>
        public void MarkStopRequested(Ticket ticket) { Require(ticket); if(ticket.PlayingId==0) throw new InvalidOperationException("Cannot stop an unposted voice"); ticket.StopRequested=true; }
        public void Drain() { tickets.RemoveAll(ticket=>ticket.Completed); }
        public Ticket[] Active() { Drain(); return tickets.ToArray(); }
        public int Count { get { Drain(); return tickets.Count; } }
        /// <summary>Complete every ticket and clear the ledger.</summary>
        public void EngineStopped() { foreach(var ticket in tickets) ticket.Complete(); tickets.Clear(); }
    }
}
