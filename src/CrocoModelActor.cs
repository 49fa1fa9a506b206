/*
 * Finds the CharacterBody that drives a model component and lazily builds per-body motion and
 * gait-timing sources around it. Resolve first tries a CharacterModel whose body's ModelLocator
 * points back at that model, then falls back to AdvancedSkinModel.AssociatedBody. Both wrappers
 * re-resolve the body on every call, dispose their inner source when the body changes, and create
 * a new one only once the body is usable.
 */
using RoR2;
using UnityEngine;

namespace Eclipse.AdvancedSkins
{
    internal static class CrocoModelActor
    {
        public static CharacterBody Resolve(Component member)
        {
            if(!member)return null;
            var model=member.GetComponentInParent<CharacterModel>();
            // The back-reference check rejects a CharacterModel whose body now points at a
            // different model transform.
            if(model&&model.body&&model.body.modelLocator&&model.body.modelLocator.modelTransform==model.transform)return model.body;
            var skin=member.GetComponentInParent<AdvancedSkinModel>();
            return skin&&skin.AssociatedBody?skin.AssociatedBody:null;
        }
    }
    public sealed class CrocoModelMotionSource:ISkinMotionSource,System.IDisposable
    {
        private readonly Animator animator;
        private readonly MotionBank bank;
        private CharacterBody actor;
        private CrocoStateMotionSource source;
        private bool disposed;
        private readonly bool observeLanding;
        public CrocoModelMotionSource(Animator animator,MotionBank bank):this(animator,bank,false){}
        public CrocoModelMotionSource(Animator animator,MotionBank bank,bool observeLanding)
        {
            if(!animator)throw new System.ArgumentException("Missing model Animator");
            CrocoStateMotionSource.ValidateBank(bank);
            this.animator=animator;this.bank=bank;this.observeLanding=observeLanding;
        }
        public void Observe(System.Collections.Generic.List<NativeMotionCandidate>candidates,System.Collections.Generic.HashSet<string>replaceNativeClips)
        {
            if(disposed)return;
            var resolved=CrocoModelActor.Resolve(animator);
            if(resolved!=actor)
            {
                // Any change of body, including to null, drops the inner source so no state from
                // the previous body carries over.
                source?.Dispose();source=null;actor=resolved;
            }
            if(!actor)return;
            if(source==null)
            {
                // A body with no EntityStateMachine yet adds nothing; creation is retried on the
                // next call.
                if(actor.GetComponents<EntityStateMachine>().Length==0)return;
                source=new CrocoStateMotionSource(actor,bank,observeLanding);
            }
            source.Observe(candidates,replaceNativeClips);
        }
        public void Dispose()
        {
            if(disposed)return;disposed=true;
            source?.Dispose();source=null;actor=null;
        }
    }
    public sealed class CrocoModelGaitTiming:ISkinMotionTiming,System.IDisposable
    {
        private readonly SkinnedMeshRenderer renderer;
        private readonly MotionBank bank;
        private readonly GaitCalibration calibration;
        private CharacterBody actor;
        private CrocoGaitTiming timing;
        private bool disposed;
        public CrocoModelGaitTiming(SkinnedMeshRenderer renderer,MotionBank bank,GaitCalibration calibration)
        {
            if(!renderer||calibration==null)throw new System.ArgumentException("Missing model gait context");
            // The bank is checked by calibration.Validate, which throws on a null bank.
            calibration.Validate(bank);
            this.renderer=renderer;this.bank=bank;this.calibration=calibration;
        }
        public void Retime(MotionLayer[]composed,System.Collections.Generic.IEnumerable<NativeMotionCandidate>observed)
        {
            if(disposed)return;
            var resolved=CrocoModelActor.Resolve(renderer);
            // Timing state is per body, so a new body discards the old CrocoGaitTiming.
            if(resolved!=actor)
            {
                timing?.Dispose();timing=null;actor=resolved;
            }
            // Without a body or CharacterMotor, this call leaves the composed layers untouched.
            if(!actor||!actor.characterMotor)return;
            if(timing==null)timing=new CrocoGaitTiming(actor,renderer.transform,bank,calibration);
            timing.Retime(composed,observed);
        }
        /// <summary>
        /// Stays false until a timing has been created for a resolved body.
        /// </summary>
        public bool OwnsCues(MotionClip clip){return !disposed&&timing!=null&&timing.OwnsCues(clip);}
        public void AdvanceCues(System.Action<string>emit){if(!disposed)timing?.AdvanceCues(emit);}
        public void Dispose()
        {
            if(disposed)return;disposed=true;timing?.Dispose();timing=null;actor=null;
        }
    }
}
