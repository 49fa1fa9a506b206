/*
 * Holds per-clip gait calibration and turns a stack of weighted motion layers into the stride
 * travel, cadence, contact clip and presentation weight that drive the gait clocks. Each Effective
 * method walks the layers in ascending priority and keeps only layers that can reach the reference
 * foot bone. An override layer whose foot-sample weights sum to t replaces min(1,t) of everything
 * blended below it, while additive layers may not carry calibrated data. Validate checks the whole
 * calibration against the motion bank and throws on any inconsistency. GaitCycleClock then
 * integrates a phase either from local velocity and per-cycle travel or from a direct cycle rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eclipse.AdvancedSkins {
    public sealed class GaitCalibration {
        /// <summary>
        /// Displacement of one full stride cycle for each calibrated clip id; these keys decide
        /// which clips count as gaits, and Validate requires at least one entry and a length of at
        /// least 0.01 for each.
        /// </summary>
        public readonly Dictionary<string,V3> TravelPerCycle=new Dictionary<string,V3>();
        /// <summary>Reference-foot contacts keyed by the stride clip to which
        /// their phases belong.  A mixture of incompatible rhythms may use the
        /// dominant weighted clip; compatible speed samples still share these
        /// schedules.</summary>
        public readonly Dictionary<string,Cue[]> ContactCuesByClip=new Dictionary<string,Cue[]>();
        /// <summary>Optional authored visual cycle rate for each stride clip.
        /// When present, every gait clip must have a positive rate.</summary>
        public readonly Dictionary<string,float> CyclesPerWorldMetre=new Dictionary<string,float>();
        /// <summary>
        /// ReferenceFoot is a bone index into the motion bank; ContactCues is the schedule used by
        /// any clip without its own entry in ContactCuesByClip.
        /// </summary>
        public int ReferenceFoot; public Cue[] ContactCues;
        /// <summary>
        /// A RestartPhase of -1 disables rephasing, and any other value must lie in [0,1); an
        /// Acceleration of 0 lets cadence jump straight to its target.
        /// </summary>
        public double MaximumCyclesPerSecond=12; public double Acceleration=0; public double RestartPhase=-1;
        /// <summary>Optional, deliberately bounded visual presentation bridge.</summary>
        public GaitPresentationSettings Presentation;
        /// <summary>
        /// A clip with no schedule of its own gets the shared ContactCues, which the
        /// GaitContactClock constructor rejects during Validate if it is null or empty.
        /// </summary>
        public Cue[] ContactsFor(string clip){ return ContactCuesByClip.ContainsKey(clip)?ContactCuesByClip[clip]:ContactCues; }
        /// <summary>Locomotion layers are normalised, while upper-body layers
        /// may sum below one.  The most sharply dominant qualifying stride
        /// provides contacts.  Returns null when locomotion is too weak for
        /// reliable contacts.</summary>
        public string EffectiveContactClip(IEnumerable<MotionLayer> layers){
            var weight=new Dictionary<string,float>();
            foreach(var layer in layers.OrderBy(l=>l.Priority)){
                // A bone mask that omits the reference foot cannot move the foot, so that layer is
                // ignored rather than diluting gait weights.
                if(layer.BoneMask!=null && Array.IndexOf(layer.BoneMask,ReferenceFoot)<0)continue;
                var dominant=layer.Samples.Where(s=>s.Clip.Tracks.Any(t=>t.Bone==ReferenceFoot)).ToArray();
                if(dominant.Any(s=>!Limits.Finite(s.Weight) || s.Weight<0))throw new ArgumentException("Gait weight");
                float total=dominant.Sum(s=>s.Weight);
                if(total<=0 || layer.Blend!=LayerBlend.Override)continue;
                // Worked blend: walk at weight 1 on priority 0, then run at 0.5 on priority 1,
                // gives scale 0.5, so walk decays to 0.5 and run gets 0.5*0.5/0.5 = 0.5.
                float scale=Math.Min(1,total);
                foreach(string key in weight.Keys.ToArray())
                    weight[key]*=1-scale;
                foreach(var sample in dominant)
                    if(TravelPerCycle.ContainsKey(sample.Clip.Id)){
                        float old;weight.TryGetValue(sample.Clip.Id,out old);
                        weight[sample.Clip.Id]=old+sample.Weight*scale/total;
                    }
            }
            // Ties fall to the ordinal key order, so the walk/run example above returns "run";
            // weights at or below 0.001 are treated as no locomotion and give null.
            return weight.Where(p=>p.Value>.001f).OrderByDescending(p=>p.Value).ThenBy(p=>p.Key,StringComparer.Ordinal).Select(p=>p.Key)
                         .FirstOrDefault();
        }
        /// <summary>Normalised optional presentation bridge magnitude.  The
        /// requested clip may occupy only part of a layer; less-matching motion
        /// dilutes the bridge instead of suppressing a dominant gait.</summary>
        public float EffectivePresentationWeight(IEnumerable<MotionLayer> layers){
            if(Presentation==null)return 0;float result=0;
            foreach(var layer in layers.OrderBy(l=>l.Priority)){
                if(layer.BoneMask!=null && Array.IndexOf(layer.BoneMask,ReferenceFoot)<0)continue;
                var dominant=layer.Samples.Where(s=>s.Clip.Tracks.Any(t=>t.Bone==ReferenceFoot)).ToArray();
                float total=dominant.Sum(s=>s.Weight);
                if(total<=0 || layer.Blend!=LayerBlend.Override)continue;
                // Example: one override layer with run 0.6 and walk 0.4 and Presentation.Clips
                // holding run gives 0.6*(1/1) = 0.6.
                float scale=Math.Min(1,total),matching=dominant.Where(s=>Array.IndexOf(Presentation.Clips,s.Clip.Id)>=0).Sum(s=>s.Weight);
                result=result*(1-scale)+matching*(scale/total);
            }
            return result;
        }
        /// <summary>Authored cadence using the same normalised weights as
        /// travel.  Returns zero when no rates are calibrated, leaving the
        /// stride-based clock as the fallback.</summary>
        public double EffectiveCadence(IEnumerable<MotionLayer> layers,double worldSpeed){
            if(!Limits.Finite(worldSpeed) || worldSpeed<0)throw new ArgumentException("World gait speed");
            double result=0;
            foreach(var layer in layers.OrderBy(l=>l.Priority)){
                if(layer.BoneMask!=null && Array.IndexOf(layer.BoneMask,ReferenceFoot)<0)continue;
                float total=0;double incremental=0;
                foreach(var sample in layer.Samples){
                    if(!sample.Clip.Tracks.Any(t=>t.Bone==ReferenceFoot))continue;
                    if(!Limits.Finite(sample.Weight) || sample.Weight<0)throw new ArgumentException("Gait weight");
                    total+=sample.Weight;float rate;
                    // Example: a rate of 0.5 cycles per metre at 4 m/s and weight 1 contributes 2
                    // cycles per second; clips without a rate add nothing.
                    if(CyclesPerWorldMetre.TryGetValue(sample.Clip.Id,out rate))incremental+=rate*worldSpeed*sample.Weight;
                }
                if(total<=0)continue;
                double scale=Math.Min(1,total);
                if(layer.Blend!=LayerBlend.Override){
                    // An additive layer has no defined way to blend an absolute cadence, so it is
                    // accepted only when it holds no calibrated rates.
                    if(incremental!=0)throw new ArgumentException("Additive gait cadence unsupported");
                }else result=result*(1-scale)+incremental*(scale/total);
            }
            return result;
        }
        public void Validate(MotionBank bank) {
            if(RestartPhase!=-1 && (!Limits.Finite(RestartPhase) || RestartPhase<0 || RestartPhase>=1))
                throw new ArgumentException("Gait restart phase");
            if(Presentation!=null){
                Presentation.Validate();
                foreach(string clip in Presentation.Clips)
                    if(!TravelPerCycle.ContainsKey(clip))
                        throw new ArgumentException("Presentation gait clip");
            }
            // Every clip with its own contact schedule must also have a travel entry, so no
            // schedule exists for a clip that is not a gait.
            if(bank==null || ReferenceFoot<0 || ReferenceFoot>=bank.Bones.Length ||
               TravelPerCycle.Count==0 || ContactCuesByClip.Keys.Any(k=>!TravelPerCycle.ContainsKey(k)))
                throw new ArgumentException("Gait calibration");
            if(!Limits.Finite(MaximumCyclesPerSecond) || MaximumCyclesPerSecond<=0 ||
               !Limits.Finite(Acceleration) || Acceleration<0)
                throw new ArgumentException("Gait cadence limits");
            if(CyclesPerWorldMetre.Count>0){
                // Equal counts plus every key present in TravelPerCycle means both dictionaries
                // cover exactly the same clips.
                if(CyclesPerWorldMetre.Count!=TravelPerCycle.Count || CyclesPerWorldMetre.Any(p=>
                    !TravelPerCycle.ContainsKey(p.Key) || !Limits.Finite(p.Value) || p.Value<=0))
                    throw new ArgumentException("Complete visual gait calibration required");
            }
            foreach(var pair in TravelPerCycle) {
                var clip=bank.Find(pair.Key);var travel=pair.Value;
                var contacts=ContactsFor(pair.Key);
                // Reuse the runtime comparer's contiguous-cue validation.  A
                // missing footstep or ordering error is caught at load, not
                // at the first live animator update.
                new GaitContactClock(contacts);
                // Gait clips must loop, because the phase grows without bound and the contact
                // schedule repeats every cycle.
                if(!clip.Loop || !Limits.Finite(travel.X) || !Limits.Finite(travel.Y) || !Limits.Finite(travel.Z)
                   || travel.X*travel.X+travel.Y*travel.Y+travel.Z*travel.Z<1e-4f)
                    throw new ArgumentException("Gait stride");
                // Cues are compared in order, so the clip's own cues must list the same phases and
                // sounds in the same sequence as the gait schedule.
                if(clip.Cues.Length!=contacts.Length || clip.Cues.Where((c,i)=>
                        c.Phase!=contacts[i].Phase || c.Sound!=contacts[i].Sound).Any())
                    throw new ArgumentException("Gait contact schedule must match its authored clip");
            }
        }
        /// <summary>Weighted and normalised independently of calibration order.
        /// Bone-local fallback data cannot create a false feet-to-world
        /// calibration.</summary>
        public V3 EffectiveTravel(IEnumerable<MotionLayer> layers){
            V3 result=new V3();
            foreach(var layer in layers.OrderBy(l=>l.Priority)){
                if(layer.BoneMask!=null && Array.IndexOf(layer.BoneMask,ReferenceFoot)<0)continue;
                float total=0;V3 raw=new V3();
                foreach(var sample in layer.Samples){
                    if(!sample.Clip.Tracks.Any(t=>t.Bone==ReferenceFoot))continue;
                    if(!Limits.Finite(sample.Weight) || sample.Weight<0)throw new ArgumentException("Gait weight");
                    total+=sample.Weight;V3 d;if(TravelPerCycle.TryGetValue(sample.Clip.Id,out d))raw+=d*sample.Weight;
                }
                if(total<=0)continue;
                float scale=Math.Min(1,total);
                // An additive layer can reach the foot but cannot carry calibrated travel, because
                // adding a stride to an absolute one has no defined meaning.
                if(layer.Blend!=LayerBlend.Override){
                    if(raw.X!=0 || raw.Y!=0 || raw.Z!=0)throw new ArgumentException("Additive gait calibration unsupported");
                }else result=result*(1-scale)+raw*(scale/total);
            }
            return result;
        }
    }
    public sealed class GaitCycleClock {
        /// <summary>
        /// Phase counts whole cycles plus a fraction; it starts at 1 and nothing shown here ever
        /// lowers it or resets it.
        /// </summary>
        public double Phase {get;private set;}=1; public double MaximumCyclesPerSecond=12; public double RestartPhase=-1;
        bool initialized,running;double previous;
        /// <summary>Cycle rate applied by the latest update.</summary>
        public double CyclesPerSecond {get;private set;}=0;
        public double UnmatchedSpeed {get;private set;}=0;
        public bool RateLimited {get;private set;}=false;
        public bool Rephased {get;private set;}=false;
        /// <summary>
        /// Reset clears timing and the running state but keeps Phase, so the contact cursors that
        /// follow it never see the phase move backwards.
        /// </summary>
        public void Reset(){initialized=running=false;CyclesPerSecond=0;Rephased=false;}
        static double Dot(V3 a,V3 b){return a.X*(double)b.X+a.Y*(double)b.Y+a.Z*(double)b.Z;}
        /// <summary>Deterministic visual clock for layers whose true root
        /// translation is unavailable.</summary>
        public double AdvanceAtRate(double desiredRate,double now,bool grounded,double acceleration=0){
            if(!Limits.Finite(desiredRate) || desiredRate<0 || !Limits.Finite(now) || !Limits.Finite(MaximumCyclesPerSecond) ||
               MaximumCyclesPerSecond<=0 || !Limits.Finite(acceleration) || acceleration<0)
                throw new ArgumentException("Visual gait clock input");
            // The first call after construction or Reset uses a zero delta, which only records the
            // time.
            Rephased=false;double delta=initialized?now-previous:0;initialized=true;previous=now;
            RateLimited=desiredRate>MaximumCyclesPerSecond;UnmatchedSpeed=0;
            // A stop, a clock going backwards or a gap over 0.25 s freezes the phase and zeroes
            // the rate, so the next start ramps up from 0.
            if(!grounded || desiredRate==0 || delta<0 || delta>.25){CyclesPerSecond=0;running=false;return Phase;}
            double target=Math.Min(MaximumCyclesPerSecond,desiredRate),before=CyclesPerSecond;
            // Restart example: Phase 3.7 with RestartPhase 0.25 jumps to 4.25, always forward to
            // the next cycle, so no contact is replayed.
            if(!running && RestartPhase>=0){Phase=Math.Floor(Phase)+1+RestartPhase;Rephased=true;}
            running=true;
            // Example: rate 0, target 2, acceleration 4, delta 0.1 gives a rate of 0.4 and a phase
            // step of 0.1*(0+0.4)/2 = 0.02.
            CyclesPerSecond=acceleration==0?target:Math.Max(before-acceleration*delta,Math.Min(before+acceleration*delta,target));
            // Trapezoidal integration remains exact through second-order rate ramps.
            Phase+=delta*(acceleration==0?target:(before+CyclesPerSecond)*.5);
            return Phase;
        }
        /// <summary>Distance divided by per-cycle travel retains the same phase
        /// on ramps and turns.  Travel parallel to local motion determines the
        /// speed-dependent cycle rate; orthogonal travel is reported as foot
        /// slip rather than turned into a runaway cadence.</summary>
        public double Advance(V3 localVelocity,V3 travel,double now,bool grounded){
            if(!Limits.Finite(now) || !Limits.Finite(Dot(localVelocity,localVelocity)) || !Limits.Finite(Dot(travel,travel)) ||
               !Limits.Finite(MaximumCyclesPerSecond) || MaximumCyclesPerSecond<=0) throw new ArgumentException("Gait clock input");
            double delta=initialized?now-previous:0;initialized=true;previous=now;CyclesPerSecond=0;RateLimited=false;
            // Until a rate is found, the whole speed counts as unmatched, which is what the early
            // returns below report.
            UnmatchedSpeed=Math.Sqrt(Dot(localVelocity,localVelocity));
            if(!grounded || delta<0 || delta>.25)return Phase;
            double denominator=Dot(travel,travel);if(denominator<1e-4)return Phase;
            // The projection v·t/|t|² gives cycles per second: travel (0,0,1.5) and velocity
            // (0,0,3) give 2; backward motion clamps to 0.
            double unconstrained=Math.Max(0,Dot(localVelocity,travel)/denominator);
            CyclesPerSecond=Math.Min(MaximumCyclesPerSecond,unconstrained);
            RateLimited=unconstrained>MaximumCyclesPerSecond;
            // With velocity (1,0,3) on the same travel, the rate stays 2 and the residual (1,0,0)
            // reports 1 m/s of slip; capped excess along the travel also lands here.
            V3 residual=localVelocity-travel*(float)CyclesPerSecond;UnmatchedSpeed=Math.Sqrt(Dot(residual,residual));
            Phase+=delta*CyclesPerSecond;return Phase;
        }
    }
}
