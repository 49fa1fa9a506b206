/*
 * The motion data a skin mod builds in code and the maths that mixes it. A MotionBank holds the
 * skeleton (bones with rest poses), the clips (one track of evenly spaced keys per bone, plus
 * sound cues on normalised phases) and the bindings that map the animator's clips to bank clips.
 * Clips are sampled on normalised time: looping clips wrap, others clamp to [0,1]. Pose blends
 * lerp position and scale and take the shortest arc between rotations. LayerMotionClock tells
 * each entry into an animator state apart, so cues and elapsed clocks restart with it.
 */
using System;
using System.IO;
using System.Linq;

namespace Eclipse.AdvancedSkins {
	public static class Limits {
		public static bool Finite(double value) => !double.IsNaN(value)&&!double.IsInfinity(value);

		public static float ReadFloat(BinaryReader reader) {
			float value=reader.ReadSingle();
			if(!Finite(value))
				throw new InvalidDataException("Non-finite value");
			return value;
		}

		public static int Count(BinaryReader reader,int min,int max) {
			int value=reader.ReadInt32();
			if(value<min||value>max)
				throw new InvalidDataException("Count out of range");
			return value;
		}
	}

	public struct V3 {
		public float X,Y,Z;
		public V3(float x,float y,float z) { X=x; Y=y; Z=z; }
		public static V3 operator +(V3 a,V3 b) => new V3(a.X+b.X,a.Y+b.Y,a.Z+b.Z);
		public static V3 operator -(V3 a,V3 b) => new V3(a.X-b.X,a.Y-b.Y,a.Z-b.Z);
		public static V3 operator *(V3 a,float s) => new V3(a.X*s,a.Y*s,a.Z*s);
	}

	public struct Q4 {
		public float X,Y,Z,W;
		public Q4(float x,float y,float z,float w) { X=x; Y=y; Z=z; W=w; }
		public static Q4 Identity => new Q4(0,0,0,1);
		public float Dot(Q4 other) => X*other.X+Y*other.Y+Z*other.Z+W*other.W;
		public Q4 Inverse { get { float d=Dot(this); return new Q4(-X/d,-Y/d,-Z/d,W/d); } }
		public Q4 Normalized() { float l=(float)Math.Sqrt(Dot(this)); return new Q4(X/l,Y/l,Z/l,W/l); }
		public static Q4 operator *(Q4 a,Q4 b) => new Q4(
			a.W*b.X+a.X*b.W+a.Y*b.Z-a.Z*b.Y,
			a.W*b.Y-a.X*b.Z+a.Y*b.W+a.Z*b.X,
			a.W*b.Z+a.X*b.Y-a.Y*b.X+a.Z*b.W,
			a.W*b.W-a.X*b.X-a.Y*b.Y-a.Z*b.Z);

		/// <summary>
		/// Shortest arc: b is negated when the two lie in opposite hemispheres. Nearly equal
		/// rotations are lerped and normalised, since the slerp weights lose precision there.
		/// </summary>
		internal static Q4 Slerp(Q4 a,Q4 b,float t) {
			float dot=a.Dot(b);
			if(dot<0) { b=new Q4(-b.X,-b.Y,-b.Z,-b.W); dot=-dot; }
			float wa=1-t,wb=t;
			if(dot<0.9995f) {
				double angle=Math.Acos(dot),sin=Math.Sin(angle);
				wa=(float)(Math.Sin((1-t)*angle)/sin); wb=(float)(Math.Sin(t*angle)/sin);
			}
			return new Q4(a.X*wa+b.X*wb,a.Y*wa+b.Y*wb,a.Z*wa+b.Z*wb,a.W*wa+b.W*wb).Normalized();
		}
	}

	public struct Pose {
		public V3 Position;
		public Q4 Rotation;
		public V3 Scale;
		public Pose(V3 position,Q4 rotation,V3 scale) { Position=position; Rotation=rotation; Scale=scale; }

		public static Pose Blend(Pose a,Pose b,float t) =>
			new Pose(a.Position+(b.Position-a.Position)*t,Q4.Slerp(a.Rotation,b.Rotation,t),a.Scale+(b.Scale-a.Scale)*t);

		/// <summary>
		/// Adds weight times the sample's difference from rest: positions and scales by their
		/// offset, the rotation by the sample's turn away from rest, applied in local space.
		/// </summary>
		public static Pose Add(Pose destination,Pose sample,Pose rest,float weight) =>
			new Pose(destination.Position+(sample.Position-rest.Position)*weight,
				(destination.Rotation*Q4.Slerp(Q4.Identity,rest.Rotation.Inverse*sample.Rotation,weight)).Normalized(),
				destination.Scale+(sample.Scale-rest.Scale)*weight);
	}

	public sealed class Bone {
		public string Name;
		/// <summary>Index of an earlier bone, or negative for the rig's root container.</summary>
		public int Parent=-1;
		public Pose Rest;
	}

	/// <summary>
	/// Keys are evenly spaced over the clip: from phase 0 to 1 for a clip that plays once, and over
	/// [0,1) for a looping clip, whose last key blends back into the first.
	/// </summary>
	public sealed class Track {
		public int Bone;
		public Pose[] Keys;
	}

	public sealed class Cue {
		public float Phase;
		public string Sound;
	}

	public sealed class MotionClip {
		public string Id;
		/// <summary>Seconds one pass takes.</summary>
		public float Duration=1;
		public bool Loop;
		public Track[] Tracks=new Track[0];
		public Cue[] Cues=new Cue[0];

		/// <summary>
		/// Samples at normalised time. Example: a looping clip with keys A and B gives the halfway
		/// blend of A and B at 0.25 and at 1.25, and of B and A at 0.75.
		/// </summary>
		public Pose Sample(Track track,double time) {
			Pose[] keys=track.Keys;
			if(keys.Length==1)
				return keys[0];
			double t=Loop?time-Math.Floor(time):Math.Max(0,Math.Min(1,time));
			double x=t*(Loop?keys.Length:keys.Length-1);
			int index=Math.Min((int)Math.Floor(x),keys.Length-1);
			if(!Loop&&index==keys.Length-1)
				return keys[index];
			return Pose.Blend(keys[index],keys[(index+1)%keys.Length],(float)(x-index));
		}
	}

	public enum LayerBlend { Override, Additive }

	public enum MotionClock { Normalized, Elapsed, Parameter }

	/// <summary>
	/// Maps an animator clip, on a named layer or on any ("*"), to a bank clip. Normalized takes the
	/// state's normalised time, Elapsed the seconds since the state was entered over the clip's
	/// Duration, and Parameter the animator float named by Parameter.
	/// </summary>
	public sealed class MotionBinding {
		public string NativeClip;
		public string Layer="*";
		public string Clip;
		public string Group;
		public int Priority;
		public LayerBlend Blend;
		public MotionClock Clock;
		public string Parameter;
	}

	public sealed class MotionBank {
		public string SkinId;
		public Bone[] Bones=new Bone[0];
		public MotionClip[] Clips=new MotionClip[0];
		public MotionBinding[] Bindings=new MotionBinding[0];
		public V3 BoundsCenter,BoundsSize;

		public MotionClip Find(string id) {
			MotionClip clip=Clips.FirstOrDefault(c => c.Id==id);
			if(clip==null)
				throw new ArgumentException("Unknown motion clip "+id);
			return clip;
		}
	}

	public sealed class WeightedMotion {
		public MotionClip Clip;
		public double Time;
		public float Weight;
		/// <summary>Names one entry into a state, so cue cursors restart with a new one.</summary>
		public string Token;
		public bool KnownEntry;
	}

	public sealed class MotionLayer {
		public string Group;
		public int Priority;
		public LayerBlend Blend;
		/// <summary>Bones the layer may move; null for all.</summary>
		public int[] BoneMask;
		public WeightedMotion[] Samples=new WeightedMotion[0];
	}

	public sealed class NativeMotionCandidate {
		public int SourceLayer;
		public int SourceRank;
		public MotionLayer Motion;
	}

	public sealed class MotionOccurrence {
		internal readonly int State;
		internal readonly double Started;
		internal float LastTime;
		public readonly long Serial;
		internal MotionOccurrence(int state,double started,long serial) { State=state; Started=started; Serial=serial; }

		/// <summary>Normalised time since the occurrence began: 0.5 s into a 2 s clip gives 0.25.</summary>
		public double Elapsed(double now,float duration) => Math.Max(0,now-Started)/duration;
	}

	/// <summary>
	/// Follows one animator layer. A new occurrence begins when the layer enters a state or
	/// re-enters it (its normalised time falls); when a transition completes, the next state's
	/// occurrence becomes the current one.
	/// </summary>
	public sealed class LayerMotionClock {
		long serial;
		public MotionOccurrence Current { get; private set; }
		public MotionOccurrence Next { get; private set; }

		MotionOccurrence Follow(MotionOccurrence occurrence,int state,float time,double now) {
			if(occurrence==null||occurrence.State!=state||time<occurrence.LastTime)
				occurrence=new MotionOccurrence(state,now,++serial);
			occurrence.LastTime=time;
			return occurrence;
		}

		public void Observe(int currentHash,float currentTime,bool transitioning,int nextHash,float nextTime,double now) {
			if(Current!=null&&Current.State!=currentHash&&Next!=null&&Next.State==currentHash)
				Current=Next;
			Current=Follow(Current,currentHash,currentTime,now);
			Next=transitioning?Follow(Next,nextHash,nextTime,now):null;
		}
	}
}
