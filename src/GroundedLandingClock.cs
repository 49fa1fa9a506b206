/*
 * Detects a landing, a change from airborne to grounded while alive, and reports a phase that
 * rises from 0 to 1 over the given duration. Serial increments once per landing so callers can
 * tell landings apart; the landing ends when airborne, dead, or at phase 1.
 */
using System;

namespace Eclipse.AdvancedSkins
{
    public sealed class GroundedLandingClock
    {
        private bool initialized;
        private bool wasGrounded;
        private bool landing;
        private double last;
        private double started;
        private long serial;
        public long Serial{get{return serial;}}
        public double Phase{get;private set;}
        public bool Observe(bool grounded,bool dead,double now,float duration)
        {
            if(!Limits.Finite(now)||!Limits.Finite(duration)||duration<=0f)throw new ArgumentException("Landing clock");
            // The first call, backward time, or a gap over 0.25 s resynchronizes without starting
            // a landing.
            if(!initialized||now<last||now-last>.25)
            {
                initialized=true;wasGrounded=grounded;landing=false;
            }
            else if(!wasGrounded&&grounded&&!dead)
            {
                landing=true;started=now;serial++;
            }
            if(!grounded||dead)landing=false;
            wasGrounded=grounded;last=now;
            // Example: with duration 0.5, a check 0.25 s after touchdown gives phase 0.5; at phase
            // 1 the method returns false.
            Phase=landing?Math.Max(0.0,(now-started)/duration):0.0;
            if(Phase>=1.0)landing=false;
            return landing;
        }
    }
}
