/*
 * Turns a continuously rising gait phase into footstep sound events. GaitContactClock checks one
 * cue schedule, copies it into a looping clip and feeds each phase to a CueCursor. GaitContactSet
 * builds one clock per distinct schedule among the calibrated clips and advances all of them
 * together on every update. Only the clock of the selected clip may emit, so the others consume
 * their due cues silently.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eclipse.AdvancedSkins {
    /// <summary>A single base rhythm drives every authored contact clock.
    /// Reversal and repeated threshold crossings at one footfall do not
    /// restore an already-emitted contact.</summary>
    public sealed class GaitContactClock {
        readonly MotionClip schedule;readonly CueCursor cursor=new CueCursor();
        public GaitContactClock(Cue[] cues){
            if(cues==null || cues.Length==0 || cues.Length>128)throw new ArgumentException("Contact cues");
            float previous=-1;
            foreach(var cue in cues) {
                // Phases must lie in [0,1) and never decrease, though two cues may share a phase;
                // each needs a non-blank sound.
                if(cue==null || !Limits.Finite(cue.Phase) || cue.Phase<0 || cue.Phase>=1 ||
                   cue.Phase<previous || string.IsNullOrWhiteSpace(cue.Sound))
                    throw new ArgumentException("Contact cue schedule");
                previous=cue.Phase;
            }
            // The cues are copied into new objects, so later edits to the caller's array or cues
            // leave this schedule unchanged.
            schedule=new MotionClip {
                Id="gait_contacts",Loop=true,
                Cues=cues.Select(c=>new Cue{Phase=c.Phase,Sound=c.Sound}).ToArray()
            };
        }
        /// <summary>Record every due continuity event but emit only the
        /// explicitly selected sound.  The schedules may have different phases
        /// or sound lengths, so replacing cursors while silent would make a
        /// later switch skip whichever authored foot was not selected first.</summary>
        public void Advance(double phase,bool audible,Action<string> emit) {
            // The cursor advances even when silent, so the cues passed while muted are used up and
            // do not all sound once the clock turns audible.
            cursor.Advance(schedule,"gait_contacts",phase,id=>{if(audible)emit(id);},false);
        }
    }
    /// <summary>One contact clock shared by every gait clip that has been
    /// calibrated with identical foot timing.  Only the audible contact
    /// events come from the selected clip's schedule.</summary>
    public sealed class GaitContactSet {
        readonly Dictionary<string,GaitContactClock> byClip=new Dictionary<string,GaitContactClock>();
        public GaitContactSet(GaitCalibration calibration){
            var schedules=new List<Tuple<Cue[],GaitContactClock>>();
            foreach(string id in calibration.TravelPerCycle.Keys){
                var cues=calibration.ContactsFor(id);
                // Clips whose schedules match in length, phase and sound share one clock, so
                // switching between them keeps a single cursor position.
                var existing=schedules.FirstOrDefault(p=>p.Item1.Length==cues.Length &&
                    !p.Item1.Where((c,i)=>c.Phase!=cues[i].Phase || c.Sound!=cues[i].Sound).Any());
                if(existing==null){
                    existing=Tuple.Create(cues,new GaitContactClock(cues));
                    schedules.Add(existing);
                }
                byClip.Add(id,existing.Item2);
            }
        }
        public void Advance(string selected,double phase,bool audible,Action<string> emit){
            GaitContactClock active=null;if(selected!=null)byClip.TryGetValue(selected,out active);
            // Every distinct clock advances on each call; a null or unknown selection leaves all
            // of them silent.
            foreach(var clock in byClip.Values.Distinct())
                clock.Advance(phase,audible && ReferenceEquals(clock,active),emit);
        }
    }
}
