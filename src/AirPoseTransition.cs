/*
 * Smooths the pose when the airborne state flips. It remembers the last output pose, and after a
 * change it blends from that pose to each incoming pose over the given seconds with smoothstep
 * easing, writing the result into the caller's array.
 */
using System;

namespace Eclipse.AdvancedSkins
{
    public sealed class AirPoseTransition
    {
        private Pose[] previous,from;
        private bool[] bypass;
        private bool initialized,air,blending;
        private double lastTime,changedAt;
        public void Reset(){initialized=false;blending=false;}
        public void Apply(Pose[]pose,bool airborne,double now,float seconds,bool[]exempt=null)
        {
            if(pose==null||!Limits.Finite(now)||!Limits.Finite(seconds)||seconds<=0||exempt!=null&&exempt.Length!=pose.Length)throw new ArgumentException("Air pose transition context");
            // Resynchronizes without blending on the first call, on a change in bone count, when
            // time runs backwards or after a gap over 0.25 s.
            if(!initialized||previous.Length!=pose.Length||now<lastTime||now-lastTime>.25)
            {
                previous=(Pose[])pose.Clone();from=new Pose[pose.Length];bypass=new bool[pose.Length];
                initialized=true;air=airborne;blending=false;
            }
            else if(air!=airborne)
            {
                Array.Copy(previous,from,pose.Length);Array.Clear(bypass,0,bypass.Length);
                changedAt=now;air=airborne;blending=true;
            }
            if(blending)
            {
                var a=(float)Math.Max(0,Math.Min(1,(now-changedAt)/seconds));
                // Smoothstep easing: 0.25 becomes 0.15625 and 0.5 stays 0.5.
                a=a*a*(3-2*a);
                for(int i=0;i<pose.Length;i++)
                {
                    // Once a bone is flagged as exempt it stays unblended for the rest of this
                    // transition; the flags reset at the next flip.
                    bypass[i]|=exempt!=null&&exempt[i];
                    if(!bypass[i])pose[i]=Pose.Blend(from[i],pose[i],a);
                }
                if(now-changedAt>=seconds)blending=false;
            }
            Array.Copy(pose,previous,pose.Length);lastTime=now;
        }
    }
}
