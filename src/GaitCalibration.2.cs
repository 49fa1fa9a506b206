/*
 * Turns character movement into a walk-cycle phase and contact cues. GaitCalibration maps looping
 * clip ids to stride travel per cycle and, optionally, to cycles per world metre. It folds
 * weighted motion layers into one effective travel vector or cadence, counting only samples that
 * animate the reference foot. GaitCycleClock advances a phase either from velocity projected onto
 * that travel or from a given rate, with a rate cap and an optional acceleration limit.
 * GaitContactClock feeds the phase to a CueCursor over the contact schedule. Small structs carry
 * native sound results and suppress decisions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eclipse.AdvancedSkins
{
    public sealed class GaitCalibration
    {
        public readonly Dictionary<string,V3>TravelPerCycle=new Dictionary<string,V3>();
        public readonly Dictionary<string,float>CyclesPerWorldMetre=new Dictionary<string,float>();
        public int ReferenceFoot;
        public Cue[]ContactCues;
        public double MaximumCyclesPerSecond=12;
        public double Acceleration;
        /// <summary>
        /// Layers fold in ascending priority order. Layers whose bone mask omits the reference foot
        /// are skipped, and so are samples whose clip has no reference-foot track.
        /// </summary>
        public double EffectiveCadence(System.Collections.Generic.IEnumerable<MotionLayer>layers,double worldSpeed)
        {
            if(!Limits.Finite(worldSpeed)||worldSpeed<0)throw new ArgumentException("World gait speed");
            double result=0;
            foreach(var layer in layers.OrderBy(l=>l.Priority))
            {
                if(layer.BoneMask!=null&&Array.IndexOf(layer.BoneMask,ReferenceFoot)<0)continue;
                float weight=0;double rate=0;
                foreach(var sample in layer.Samples)
                {
                    if(!sample.Clip.Tracks.Any(t=>t.Bone==ReferenceFoot))continue;
                    if(!Limits.Finite(sample.Weight)||sample.Weight<0)throw new ArgumentException("Gait weight");
                    weight+=sample.Weight;
                    // A sample with a reference-foot track but no cadence entry still adds weight,
                    // which pulls the average toward zero.
                    float cycles;if(CyclesPerWorldMetre.TryGetValue(sample.Clip.Id,out cycles))rate+=cycles*worldSpeed*sample.Weight;
                }
                if(weight<=0)continue;
                double amount=Math.Min(1,weight);
                // Example: result 0 with a Replace layer holding walk at weight 0.5, 2 cycles per
                // metre and 3 m/s. Then rate = 3, amount = 0.5 and result = 3, which is the
                // weighted average of 6 scaled by the layer's coverage.
                if(layer.Blend==MotionBlend.Replace)result=result*(1-amount)+rate*(amount/weight);
                else
                {
                    // Additive layers may carry weight but must add no cadence.
                    if(rate!=0)throw new ArgumentException("Additive gait cadence unsupported");
                }
            }
            return result;
        }
        public void Validate(MotionBank bank)
        {
            if(bank==null||ReferenceFoot<0||ReferenceFoot>=bank.Bones.Length||TravelPerCycle.Count==0||
                ContactCues==null||ContactCues.Length==0)throw new ArgumentException("Gait calibration");
            // Built only for the constructor's checks, which throw on a bad cue schedule.
            new GaitContactClock(ContactCues);
            if(!Limits.Finite(MaximumCyclesPerSecond)||MaximumCyclesPerSecond<=0||!Limits.Finite(Acceleration)||Acceleration<0)throw new ArgumentException("Gait cadence limits");
            if(CyclesPerWorldMetre.Count>0)
            {
                // The cadence table is optional, but if present it must cover exactly the travel
                // table's clip ids, with positive finite values.
                if(CyclesPerWorldMetre.Count!=TravelPerCycle.Count||CyclesPerWorldMetre.Any(p=>!TravelPerCycle.ContainsKey(p.Key)||!Limits.Finite(p.Value)||p.Value<=0))
                    throw new ArgumentException("Complete visual gait calibration required");
            }
            foreach(var entry in TravelPerCycle)
            {
                var clip=bank.Find(entry.Key);V3 v=entry.Value;
                // Each calibrated clip must loop, and its stride must exceed 0.01 in length
                // (0.0001 squared).
                if(!clip.Loop||!Limits.Finite(v.X)||!Limits.Finite(v.Y)||!Limits.Finite(v.Z)||v.X*v.X+v.Y*v.Y+v.Z*v.Z<.0001f)throw new ArgumentException("Gait stride");
                // Cues must match ContactCues in order, phase and sound, so every calibrated gait
                // shares one contact schedule.
                if(clip.Cues.Length!=ContactCues.Length||clip.Cues.Where((c,i)=>c.Phase!=ContactCues[i].Phase||c.Sound!=ContactCues[i].Sound).Any())
                    throw new ArgumentException("Gaits require a shared contact cue schedule");
            }
        }
        public V3 EffectiveTravel(System.Collections.Generic.IEnumerable<MotionLayer>layers)
        {
            V3 result=new V3();
            // Uses the same folding as EffectiveCadence, applied to travel vectors.
            foreach(var layer in layers.OrderBy(l=>l.Priority))
            {
                if(layer.BoneMask!=null&&Array.IndexOf(layer.BoneMask,ReferenceFoot)<0)continue;
                float weight=0;V3 travel=new V3();
                foreach(var sample in layer.Samples)
                {
                    if(!sample.Clip.Tracks.Any(t=>t.Bone==ReferenceFoot))continue;
                    if(!Limits.Finite(sample.Weight)||sample.Weight<0)throw new ArgumentException("Gait weight");
                    weight+=sample.Weight;V3 gait;
                    if(TravelPerCycle.TryGetValue(sample.Clip.Id,out gait))travel+=gait*sample.Weight;
                }
                if(weight<=0)continue;
                float amount=(float)Math.Min(1,weight);
                if(layer.Blend==MotionBlend.Replace)result=result*(1-amount)+travel*(amount/weight);
                else
                {
                    if(travel.X!=0||travel.Y!=0||travel.Z!=0)throw new ArgumentException("Additive gait calibration unsupported");
                }
            }
            return result;
        }
    }
    public sealed class GaitContactClock
    {
        private readonly MotionClip schedule;
        private readonly CueCursor cursor=new CueCursor();
        public GaitContactClock(Cue[]cues)
        {
            // Allows 1 to 128 cues with phases in [0,1), non-decreasing (ties allowed) and a
            // non-blank sound.
            if(cues==null||cues.Length==0||cues.Length>128)throw new ArgumentException("Contact cues");
            float previous=-1;
            foreach(var cue in cues)
            {
                if(cue==null||!Limits.Finite(cue.Phase)||cue.Phase<0||cue.Phase>=1||cue.Phase<previous||string.IsNullOrWhiteSpace(cue.Sound))
                    throw new ArgumentException("Contact cue schedule");
                previous=cue.Phase;
            }
            // The cues are copied, so later edits to the caller's array do not reach the schedule.
            schedule=new MotionClip{Id="gait_contacts",Loop=true,Cues=cues.Select(c=>new Cue{Phase=c.Phase,Sound=c.Sound}).ToArray()};
        }
        public void Advance(double phase,bool audible,Action<string>emit)
        {
            // Ids from the cursor are forwarded only when audible.
            cursor.Advance(schedule,"gait_contacts",phase,id=>{if(audible)emit(id);},false);
        }
    }
    public sealed class GaitCycleClock
    {
        public double Phase{get;private set;}=1;
        public double CyclesPerSecond{get;private set;}
        public double UnmatchedSpeed{get;private set;}
        public bool RateLimited{get;private set;}
        public double MaximumCyclesPerSecond=12;
        private bool initialized;
        private double previous;
        private static double Dot(V3 a,V3 b){return (double)a.X*b.X+(double)a.Y*b.Y+(double)a.Z*b.Z;}
        public double AdvanceAtRate(double desiredRate,double now,bool grounded,double acceleration=0)
        {
            if(!Limits.Finite(desiredRate)||desiredRate<0||!Limits.Finite(now)||!Limits.Finite(MaximumCyclesPerSecond)||MaximumCyclesPerSecond<=0||!Limits.Finite(acceleration)||acceleration<0)
                throw new ArgumentException("Visual gait clock input");
            // The first call has zero delta. RateLimited reflects the requested rate even when the
            // phase does not advance.
            var delta=initialized?now-previous:0;initialized=true;previous=now;RateLimited=desiredRate>MaximumCyclesPerSecond;
            UnmatchedSpeed=0;
            // When airborne, at zero rate, or after backward time or a gap over 0.25 s, the rate
            // resets to 0 and the phase holds, so the next ramp starts from rest.
            if(!grounded||desiredRate==0||delta<0||delta>.25){CyclesPerSecond=0;return Phase;}
            var target=Math.Min(MaximumCyclesPerSecond,desiredRate);
            var previousRate=CyclesPerSecond;
            // The rate moves toward the target by at most acceleration times delta, and the phase
            // uses the trapezoid of the old and new rates. Example: from 0 toward 2 with
            // acceleration 4 over 0.1 s, the rate becomes 0.4 and the phase gains 0.02.
            CyclesPerSecond=acceleration==0?target:Math.Max(previousRate-acceleration*delta,Math.Min(previousRate+acceleration*delta,target));
            Phase=Phase+delta*(acceleration==0?target:(previousRate+CyclesPerSecond)*.5);
            return Phase;
        }

        public double Advance(V3 localVelocity,V3 travel,double now,bool grounded)
        {
            if(!Limits.Finite(now)||!Limits.Finite(Dot(localVelocity,localVelocity))||!Limits.Finite(Dot(travel,travel))||!Limits.Finite(MaximumCyclesPerSecond)||MaximumCyclesPerSecond<=0)throw new ArgumentException("Gait clock input");
            var delta=initialized?now-previous:0;initialized=true;previous=now;
            CyclesPerSecond=0;RateLimited=false;
            UnmatchedSpeed=Math.Sqrt(Dot(localVelocity,localVelocity));
            if(!grounded||delta<0||delta>.25)return Phase;
            var denom=Dot(travel,travel);
            if(denom<.0001)return Phase;
            // The velocity is projected onto the stride. Travel (0,0,1.5) at velocity (0,0,3)
            // gives 2 cycles per second; motion against the stride clamps to 0.
            var desired=Math.Max(0,Dot(localVelocity,travel)/denom);
            CyclesPerSecond=Math.Min(MaximumCyclesPerSecond,desired);
            RateLimited=desired>MaximumCyclesPerSecond;
            // The part of the velocity left unexplained by the capped cadence; while airborne it
            // is the full speed.
            var remainder=localVelocity-travel*(float)CyclesPerSecond;
            UnmatchedSpeed=Math.Sqrt(Dot(remainder,remainder));
            Phase+=delta*CyclesPerSecond;
            return Phase;
        }
    }
    public struct NativeSoundPlayback
    {
        public readonly SoundResult Result;
        public readonly uint PlayingId;
        public NativeSoundPlayback(SoundResult result,uint playingId=0)
        {
            // Played must come with a nonzero engine id, and every other result with id 0.
            if((result==SoundResult.Played)!=(playingId!=0))throw new ArgumentException("Played native sound requires an engine playing ID");
            Result=result;PlayingId=playingId;
        }
    }
    public struct NativeSoundDecision
    {
        public readonly bool SuppressNative;
        public readonly uint PlayingId;
        public NativeSoundDecision(bool suppressNative,uint playingId=0)
        {
            SuppressNative=suppressNative;PlayingId=playingId;
        }
        /// <summary>
        /// Lets the native sound through, with no playing id.
        /// </summary>
        public static NativeSoundDecision Forward{get{return new NativeSoundDecision(false);}}
    }
    public sealed class NativeSoundLoop
    {
        public string StartEvent,StopEvent,Cue;
    }
}
