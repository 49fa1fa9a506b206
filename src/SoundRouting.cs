/*
 * Fires clip cue sounds as motion time advances. CueCursor fires each cue whose phase lies in the
 * span since its last call. MotionCueRouter keeps one cursor per group-and-token stream and emits
 * cues at once for chosen, weighted samples. It buffers cues crossed at zero weight until the
 * stream becomes audible, or drops them after a unit of time at zero. Streams missing from a call
 * are removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Eclipse.AdvancedSkins {
	public sealed class CueCursor {
		string token;
		double previous;

		public void Reset() {
			token=null;
			previous=0;
		}

		public void Advance(MotionClip clip,string stateToken,double time,Action<string> emit,bool knownEntry=false) {
			if(!Limits.Finite(time)||time<0)
				throw new InvalidDataException("Audio clock");
			// Non-looping clips clamp to 1, so each of their cues fires at most once per entry.
			double next=clip.Loop?time:Math.Min(1,time);
			// A new token or a backward jump restarts the cursor. Entries near the start begin
			// just below zero so that cues at phase 0 still fire.
			if(token!=stateToken||next<previous){token=stateToken;previous=next<=0.15||(knownEntry&&time<=1)?-1e-7:next;}
			if(next-previous>1){previous=next;return;} // Cold join: do not replay an unknown interval.
			// Scans each whole iteration in the span. For example, 1.8 to 2.3 checks iterations 1
			// and 2, firing phases above 0.8 and then at or below 0.3.
			long first=Math.Max(0L,(long)Math.Floor(previous));
			long last=clip.Loop?(long)Math.Floor(next):0L;
			for(long iteration=first;iteration<=last;iteration++)
				foreach(Cue cue in clip.Cues) {
					double cueTime=iteration+cue.Phase;
					if(cueTime>previous&&cueTime<=next)
						emit(cue.Sound);
				}
			previous=next;
		}
	}

	public sealed class MotionCueRouter {
		sealed class Stream {
			public double Time;
			public double ZeroSince;
			public bool Zero;
			public bool Expired;
			public readonly CueCursor Cursor=new CueCursor();
			public readonly List<string> Pending=new List<string>();
		}
		readonly Dictionary<string,Stream> streams=new Dictionary<string,Stream>();

		public void Clear() => streams.Clear();

		public void Advance(IEnumerable<NativeMotionCandidate> observed,IEnumerable<NativeMotionCandidate> chosen,Action<string> emit, Func<MotionClip,bool> suppress=null) {
			HashSet<NativeMotionCandidate> audible=new HashSet<NativeMotionCandidate>(chosen);
			HashSet<string> active=new HashSet<string>();
			foreach(NativeMotionCandidate candidate in observed) {
				foreach(WeightedMotion sample in candidate.Motion.Samples) {
					if(suppress!=null&&suppress(sample.Clip))
						continue;
					string id=candidate.Motion.Group+":"+sample.Token;
					active.Add(id);
					if(!streams.TryGetValue(id,out Stream stream))
						streams[id]=stream=new Stream();
					// A backward jump or one of more than 1 discards buffered cues.
					if(sample.Time<stream.Time||sample.Time-stream.Time>1)
						stream.Pending.Clear();
					if(sample.Weight==0&&!stream.Zero) {
						stream.Zero=true;
						stream.ZeroSince=sample.Time;
						stream.Expired=false;
					}
					if(stream.Zero&&sample.Time-stream.ZeroSince>1) {
						stream.Pending.Clear();
						stream.Expired=true;
					}
					bool playsNow=audible.Contains(candidate)&&sample.Weight>0;
					if(playsNow) {
						foreach(string sound in stream.Pending)
							emit(sound);
						stream.Pending.Clear();
					} else if(sample.Weight>0)
						stream.Pending.Clear();
					// Zero-weight streams that have not expired queue up to 128 cues. Weighted
					// streams that were not chosen drop theirs.
					stream.Cursor.Advance(sample.Clip,sample.Token,sample.Time,sound=>{
						if(playsNow)
							emit(sound);
						else if(sample.Weight==0&&!stream.Expired&&stream.Pending.Count<128)
							stream.Pending.Add(sound);
					},sample.KnownEntry);
					if(sample.Weight>0) {
						stream.Zero=false;
						stream.Expired=false;
					}
					stream.Time=sample.Time;
				}
			}
			// The keys are copied first because the dictionary cannot change while it is being
			// enumerated.
			foreach(string old in streams.Keys.Except(active).ToArray())
				streams.Remove(old);
		}
	}
}
