/*
 * Computes a small visual offset that trails the actor against its direction of travel during the
 * contact part of each stride. GaitPresentationSettings bounds the lag and defines a rise-and-fall
 * curve over the cycle phase. GaitPresentationOffset eases its current offset toward that curve's
 * target each frame. The offset drops to zero on invalid input, a time gap or a positional jump.
 */
using System;

namespace Eclipse.AdvancedSkins {
    /// <summary>Visual-only bridge limits.  Only named locomotion clips and a
    /// bounded lag can be exposed; position changes remain capped.</summary>
    public sealed class GaitPresentationSettings {
        /// <summary>A smoothstep lag curve from contact through toe-off to
        /// recovery.  MaximumLag is in metres, MaximumSpeed in metres per
        /// second.</summary>
        public float MaximumLag=.05f,MaximumSpeed=1,ContactPhase=.82f,TakeoffPhase=.12f,RecoveryPhase=.38f;
        /// <summary>Clips that may drive the bridge; must not be empty.</summary>
        public string[] Clips=new[]{"run","sprint"};
        public void Validate(){
            foreach(float value in new[]{MaximumLag,MaximumSpeed,ContactPhase,TakeoffPhase,RecoveryPhase})
                if(!Limits.Finite(value))throw new ArgumentException("Presentation input");
            // The phases must keep 0 ≤ Takeoff < Recovery < Contact < 1, and the lag may not
            // exceed 0.1 m.
            if(MaximumLag<=0 || MaximumLag>.1f || MaximumSpeed<=0 || ContactPhase<=RecoveryPhase ||
               ContactPhase>=1 || TakeoffPhase<0 || RecoveryPhase<=TakeoffPhase || Clips==null ||
               Clips.Length==0)
                throw new ArgumentException("Presentation bounds");
        }
        static double Smooth(double x){x=Math.Max(0,Math.Min(1,x));return x*x*(3-2*x);}
        public float LagAt(double phase){
            // The phase is moved into [ContactPhase, 1+ContactPhase) so the rise, which wraps past
            // a whole cycle, is continuous.
            double p=phase-Math.Floor(phase);if(p<ContactPhase)p+=1;
            // With the defaults, phase 0.97 gives (0.97-0.82)/0.30 = 0.5, so lag 0.5; the peak of
            // 1 falls at phase 0.12.
            if(p<=1+TakeoffPhase)return (float)Smooth((p-ContactPhase)/(1+TakeoffPhase-ContactPhase));
            // Phase 0.25 gives 1-Smooth(0.13/0.26) = 0.5, and every phase from 0.38 up to 0.82
            // gives 0.
            return (float)(1-Smooth((p-1-TakeoffPhase)/(RecoveryPhase-TakeoffPhase)));
        }
    }

    public sealed class GaitPresentationOffset {
        readonly GaitPresentationSettings settings;bool initialized;double previous;V3 position,lastPosition;
        public V3 Offset{get{return position;}}
        public GaitPresentationOffset(GaitPresentationSettings settings){settings.Validate();this.settings=settings;}
        public void Reset(){initialized=false;position=new V3();}
        public V3 Advance(double now,double phase,V3 actorPosition,V3 travelVelocity,float weight,bool eligible){
            if(!Limits.Finite(now) || !Limits.Finite(phase) || !Limits.Finite(Length(actorPosition)) ||
               !Limits.Finite(Length(travelVelocity)) || !Limits.Finite(weight)){Reset();return position;}
            double delta=initialized?now-previous:0;
            // A jump over max(2, 3·speed·delta+0.5) metres counts as a cut: at 5 m/s and a delta
            // of 0.1 that is 2 m.
            bool cut=initialized && (delta<0 || delta>.25 || Length(actorPosition-lastPosition)>
                Math.Max(2,Length(travelVelocity)*(float)Math.Max(0,delta)*3+.5f));
            previous=now;lastPosition=actorPosition;initialized=true;
            if(cut){position=new V3();return position;}
            V3 target=new V3();float speed=Length(travelVelocity);
            // The target points against travel with a length of MaximumLag times the curve times
            // the weight clamped to [0,1].
            if(eligible && speed>.05f)
                target=travelVelocity*(-settings.MaximumLag*settings.LagAt(phase)*Math.Max(0,Math.Min(1,weight))/speed);
            // Subdivision keeps the measured response independent of host
            // frame rate.  Every move is capped by the maximum speed.
            int steps=Math.Max(1,(int)Math.Ceiling(delta/.004));float h=(float)(delta/steps);
            for(int i=0;i<steps;i++)
                position+=Clamp((target-position)*(float)(1-Math.Exp(-65*h)),settings.MaximumSpeed*h);
            // Tiny leftovers snap to zero once the target is zero, so the offset returns exactly
            // to the origin.
            if(Length(target)==0 && Length(position)<.00001f)position=new V3();
            return position;
        }
        static float Length(V3 v){return (float)Math.Sqrt(v.X*v.X+v.Y*v.Y+v.Z*v.Z);}
        static V3 Clamp(V3 v,float max){float l=Length(v);return l<=max?v:v*(max/l);}
    }
}
