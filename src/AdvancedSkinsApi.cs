/*
 * Attaches presentation behaviour to a model whenever the game applies a skin. The bridge hooks
 * SkinDef.ApplyAsync and looks up the registered definition for that skin. It makes sure the model
 * has a NativeSkinPresentation, calls BeginApply before the original apply runs, and passes a
 * Commit callback to SkinApplyCompletion.Observe. Commit only acts while its token matches the
 * component's generation, so a commit from an older apply is ignored. The component builds effects
 * once, retries audio creation from Update, and releases both through SkinAudioCleanupPump on
 * reapply, disable or destroy. NativeRazorwireBinding moves a three-bone wire mesh from its
 * display bones onto the owner's arm bones and restores them on disposal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Eclipse.AdvancedSkins {
    /// <summary>
    /// Drives the single SkinnedMeshRenderer under a display with three new target transforms
    /// parented under owner bones, scaling them so the mesh stretches with the arm. The renderer's
    /// original bones, root bone and offscreen flag are captured so Dispose can put them back.
    /// </summary>
    internal sealed class NativeRazorwireBinding : IDisposable {
        private readonly SkinnedMeshRenderer renderer; private readonly Transform display, owner, originalRoot;
        private readonly Transform[] original, bones, targets = new Transform[3];
        /// <summary>
        /// radial holds the per-bone scale used on the axes that do not stretch; lengths holds the
        /// two bind-pose distances, upper arm to lower arm and lower arm to hand.
        /// </summary>
        private readonly Vector3[] radial = new Vector3[3]; private readonly float[] lengths;
        private readonly bool offscreen; private bool installed, disposed;
        private static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
        /// <summary>
        /// All components must be finite, x above 1e-5, and y and z within 1e-4 of x: (2,2,2.00005)
        /// passes, (1,2,1) fails. Scale is compared through x alone, so non-uniform bones are
        /// rejected.
        /// </summary>
        private static bool UniformPositive(Vector3 s) { return Finite(s.x) && Finite(s.y) && Finite(s.z) && s.x>1e-5f && Mathf.Abs(s.x-s.y)<1e-4f && Mathf.Abs(s.x-s.z)<1e-4f; }
        private static bool Same(Transform[] a, Transform[] b) { return a!=null && b!=null && a.Length==b.Length && a.SequenceEqual(b); }
        /// <summary>
        /// Becomes false as soon as anything else replaces renderer.bones, a target is destroyed or
        /// the display leaves the owner, and Update then stops posing.
        /// </summary>
        public bool Alive { get { return !disposed && installed && renderer && display && owner && display.IsChildOf(owner) && targets.All(t=>t) && Same(renderer.bones, targets); } }
        /// <summary>
        /// Returns null instead of throwing unless the display has exactly this shape: one
        /// LimbMatcher on the display itself, one skinned renderer, and three limb pairs chained
        /// upper_arm.l, lower_arm.l, hand.l. The renderer must use those transforms as its bones
        /// with the first as root, no animator may have a controller, and there must be three bind
        /// poses.
        /// </summary>
        public static NativeRazorwireBinding TryCreate(Transform display, Transform owner, Func<string,Transform> anchor, SkinItemAttachmentRule rule) {
            var l=display.GetComponentsInChildren<LimbMatcher>(true); var s=display.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if(l.Length!=1 || l[0].transform!=display || s.Length!=1) return null;
            var limb=l[0]; var p=limb.limbPairs; var r=s[0];
            var children=new[]{"UpperArmL","LowerArmL","HandL"}; var names=new[]{"upper_arm.l","lower_arm.l","hand.l"};
            if(p==null || p.Length!=3 || Enumerable.Range(0,3).Any(i=>!p[i].originalTransform || !p[i].originalTransform.IsChildOf(display) || p[i].originalTransform.name!=names[i] || p[i].targetChildLimb!=children[i] || (i>0 && p[i].originalTransform.parent!=p[i-1].originalTransform))) return null;
            if(display.GetComponentsInChildren<Animator>(true).Any(a=>a.runtimeAnimatorController) || !r.sharedMesh || !Same(r.bones,p.Select(x=>x.originalTransform).ToArray()) || r.rootBone!=p[0].originalTransform) return null;
            var poses=r.sharedMesh.bindposes; if(poses.Length!=3) return null;
            // The translation of poses[i] times the inverse of poses[i+1] is the offset between
            // neighbouring bind bones. If the hand sits 0.3 from the lower arm, lens[1] is 0.3.
            // Values under 0.01 are rejected because PoseTargets divides by them.
            var lens=new float[2]; for(int i=0;i<2;i++) { lens[i]=((Vector3)(poses[i]*poses[i+1].inverse).GetColumn(3)).magnitude; if(!Finite(lens[i]) || lens[i]<.01f) return null; }
            // Each name in rule.razorwireBones is resolved through anchor. Missing results are
            // rejected below, and those checks index three bones.
            var bones=rule.razorwireBones.Select(anchor).ToArray();
            if(bones.Any(b=>!b || !b.IsChildOf(owner) || !UniformPositive(b.lossyScale)) || bones[1].parent!=bones[0] || bones[2].parent!=bones[1] || r.bones.Any(b=>!UniformPositive(b.lossyScale))) return null;
            // These child offsets become the stretch direction and length in PoseTargets, so
            // near-zero offsets are refused.
            for(int i=1;i<3;i++) { if(!Finite(bones[i].localPosition.magnitude) || bones[i].localPosition.magnitude<.01f) return null; }
            return new NativeRazorwireBinding(r,display,owner,bones,lens,rule.razorwireWidth);
        }
        private NativeRazorwireBinding(SkinnedMeshRenderer r,Transform display,Transform owner,Transform[] bones,float[] lengths,float width) {
            this.renderer=r; this.display=display; this.owner=owner; this.bones=bones; this.lengths=lengths; original=r.bones; originalRoot=r.rootBone; offscreen=r.updateWhenOffscreen;
            // The display bone's world scale divided by the owner bone's, times width. With an
            // original scale of 1, an owner bone at 2 and a width of 0.5, the result is 0.25 on
            // every axis. PoseTargets later overwrites y.
            for(int i=0;i<3;i++) { var scale=(original[i].lossyScale.x/bones[i].lossyScale.x)*width; radial[i]=Vector3.one*scale; }
        }
        public void Install() {
            // worldPositionStays is false, so each target starts at its owner bone's origin.
            for(int i=0;i<3;i++) { targets[i]=new GameObject("EclipseRazorwire_"+i).transform; targets[i].SetParent(bones[i],false); }
            // Targets are posed before they are assigned, so the renderer never skins against
            // unposed identity transforms.
            PoseTargets(); renderer.bones=targets; installed=true; renderer.rootBone=targets[0]; renderer.updateWhenOffscreen=true;
        }
        private void PoseTargets() {
            for(int i=0;i<3;i++) {
                // The first two targets aim at the next owner bone. The hand has no next bone, so
                // it uses a fixed downward direction.
                var d=i<2?bones[i+1].localPosition:new Vector3(0,-1,0);
                targets[i].localRotation=i<2?Quaternion.FromToRotation(Vector3.up,d.normalized):Quaternion.AngleAxis(180f,Vector3.forward);
                // Local y is stretched to the owner segment over the bind length. An owner offset
                // of 0.6 over a bind length of 0.3 gives y = 2. The hand target instead gets 0.4
                // of its radial scale.
                var s=radial[i]; s.y=i<2?d.magnitude/lengths[i]:s.y*.4f; targets[i].localScale=s;
            }
        }
        /// <summary>
        /// The holder has to call this every frame for the wire to follow the animated arm.
        /// </summary>
        public void Update() { if (Alive) PoseTargets(); }
        public void Dispose() {
            if(disposed) return;
            if(renderer) {
                var current=renderer.bones;
                // Original bones come back only if the renderer still holds exactly the targets. A
                // mix of targets and other bones throws, and disposed stays false, so the caller
                // keeps the lease and a later Dispose tries again.
                if(Same(current,targets)) renderer.bones=original; else if(current!=null && current.Any(t=>t && targets.Contains(t))) throw new InvalidOperationException("Razorwire bones still borrowed; retain cleanup lease");
                if(renderer.rootBone && targets.Contains(renderer.rootBone)) renderer.rootBone=originalRoot;
                if(installed && renderer.updateWhenOffscreen) renderer.updateWhenOffscreen=offscreen;
            }
            // Children are moved to owner with their world pose kept before each target is
            // destroyed, so anything attached under a target survives.
            foreach(var t in targets) if(t) { for(int i=t.childCount-1;i>=0;i--) t.GetChild(i).SetParent(owner,true); UnityEngine.Object.Destroy(t.gameObject); }
            disposed=true;
        }
    }
    /// <summary>Opt-in audio plus typed effects primitive attached to the applied model, not a parallel skin system.</summary>
    public sealed class NativeSkinPresentationDefinition {
        public readonly string Id; public readonly Func<GameObject,SkinAudioRouter> CreateAudio;
        public readonly Func<GameObject,ISkinEffectDriver> CreateEffects;
        /// <summary>
        /// One factory may be null and is then skipped, but not both.
        /// </summary>
        public NativeSkinPresentationDefinition(string id,Func<GameObject,SkinAudioRouter> audio,Func<GameObject,ISkinEffectDriver> effects) {
            if(string.IsNullOrWhiteSpace(id) || (audio==null && effects==null)) throw new ArgumentException("Presentation identity and at least one factory required");
            Id=id; CreateAudio=audio; CreateEffects=effects;
        }
    }

    /// <summary>
    /// A per-model component that owns the audio router and effect driver built from the currently
    /// committed definition.
    /// </summary>
    public sealed class NativeSkinPresentation : MonoBehaviour {
        private NativeSkinPresentationDefinition definition; private SkinAudioRouter audio; private ISkinEffectDriver effects;
        /// <summary>
        /// generation goes up on every BeginApply, OnDisable and OnDestroy, which makes any earlier
        /// Commit token stale.
        /// </summary>
        private int generation; private bool active;
        private float retryAt; private int audioAttempts;
        public string Id { get { return active ? definition?.Id : null; } }
        internal int BeginApply() { generation++; Release(); definition=null; active=false; return generation; }
        internal void Commit(int token,NativeSkinPresentationDefinition next) {
            // A disabled component stores the definition but stays inactive; OnEnable recommits it
            // later.
            if(token!=generation || !this) return; definition=next; active=next!=null && isActiveAndEnabled;
            audioAttempts=0; retryAt=0f;
            if(!active) return;
            // A failing effects factory is logged, and audio is still attempted.
            try { effects=next.CreateEffects?.Invoke(gameObject); } catch(Exception e) { Debug.LogError("ECLIPSE_PRESENTATION_EFFECTS_FAILED "+next.Id+" "+e); }
            TryAudio();
        }
        private void TryAudio() {
            // At most 10 creation attempts, 0.5 s apart in unscaled time, so roughly from 0 s to
            // 4.5 s after commit. SkinAudioContextUnavailableException counts as retryable. Any
            // other exception sets attempts to 10 and ends retries.
            if(!active || audio!=null || definition.CreateAudio==null || audioAttempts>=10 || Time.unscaledTime<retryAt) return;
            audioAttempts++; retryAt=Time.unscaledTime+.5f;
            try { audio=definition.CreateAudio(gameObject); }
            catch(SkinAudioContextUnavailableException) { /* bounded only while skin still applies */ }
            catch(Exception e) { audioAttempts=10; Debug.LogError("ECLIPSE_PRESENTATION_AUDIO_FAILED "+definition.Id+" "+e); }
        }
        public bool TryCue(string cue) { return active && audio!=null && audio.TryCue(cue,Time.unscaledTime); }
        public void PlayEffect(string cue) {
            if(active && effects is ISkinCueEffectDriver cued) { try { cued.Cue(cue); } catch(Exception e) { Debug.LogError("ECLIPSE_PRESENTATION_EFFECT_CUE "+e); } }
        }
        /// <summary>
        /// Returns Forward while inactive or before audio exists, so the game plays its own sound.
        /// </summary>
        public NativeSoundDecision TryReplaceNative(string name) { return active && audio!=null ? audio.TryReplaceNative(name,Time.unscaledTime) : NativeSoundDecision.Forward; }
        private void Update() { if(!active) return;
            TryAudio();
            // A failing router is released and audio retries are shut off. A failing effect driver
            // is released and is not rebuilt until the next commit.
            try { audio?.Update(); } catch(Exception e) { Debug.LogError("ECLIPSE_PRESENTATION_AUDIO_UPDATE "+e); SkinAudioCleanupPump.Release(audio); audio=null; audioAttempts=10; }
            try { effects?.Update(); } catch(Exception e) { Debug.LogError("ECLIPSE_PRESENTATION_EFFECTS_UPDATE "+e); SkinAudioCleanupPump.Release(effects); effects=null; }
        }
        private void Release() { SkinAudioCleanupPump.Release(audio); audio=null; SkinAudioCleanupPump.Release(effects); effects=null; }
        private void OnDisable() { generation++; Release(); active=false; }
        /// <summary>
        /// OnDisable already advanced generation, so committing with the current value reactivates
        /// the stored definition with fresh attempt counters.
        /// </summary>
        private void OnEnable() { if(definition!=null) Commit(generation,definition); }
        private void OnDestroy() { generation++; Release(); definition=null; active=false; }
    }

    /// <summary>
    /// Only one bridge can exist at a time, enforced through the static owner field.
    /// </summary>
    public sealed class NativeSkinPresentationBridge : IDisposable {
        private static NativeSkinPresentationBridge owner;
        private bool disposed;
        private readonly Dictionary<SkinDef,NativeSkinPresentationDefinition> definitions=new Dictionary<SkinDef,NativeSkinPresentationDefinition>();
        private readonly HashSet<NativeSkinPresentation> instances=new HashSet<NativeSkinPresentation>();
        public NativeSkinPresentationBridge() { if(owner!=null) throw new InvalidOperationException("Native presentation bridge already installed"); On.RoR2.SkinDef.ApplyAsync+=Apply; owner=this; }
        /// <summary>
        /// Each skin gets one registration. A second one throws rather than replacing the first.
        /// </summary>
        public void Register(SkinDef skin,NativeSkinPresentationDefinition definition) { if(disposed || !skin || definition==null || definitions.ContainsKey(skin)) throw new ArgumentException("Register one presentation per skin"); definitions.Add(skin,definition); }
        private IEnumerator Apply(On.RoR2.SkinDef.orig_ApplyAsync orig,SkinDef skin,GameObject model,List<AssetReferenceT<Material>> materials,List<AssetReferenceT<Mesh>> meshes,AsyncReferenceHandleUnloadType unload) {
            NativeSkinPresentationDefinition next=null; if(skin) definitions.TryGetValue(skin,out next);
            // Destroyed components are pruned before each apply.
            instances.RemoveWhere(instance=>!instance);
            var component=model ? model.GetComponent<NativeSkinPresentation>() : null;
            // A component is added only for skins with a definition. An existing one is reused
            // even when next is null, so applying an unregistered skin clears the previous
            // presentation through BeginApply and a null Commit.
            if(next!=null && model && !component) { component=model.AddComponent<NativeSkinPresentation>(); instances.Add(component); }
            // Models without a component pass straight to the original apply.
            if(!component) return orig(skin,model,materials,meshes,unload);
            var token=component.BeginApply(); var inner=orig(skin,model,materials,meshes,unload);
            // If the original returns null, no commit happens, and the component stays cleared
            // from BeginApply. The commit is skipped once the bridge is disposed or the component
            // destroyed.
            if(inner==null) return null; return SkinApplyCompletion.Observe(inner,delegate { if(!disposed && component) { try { component.Commit(token,next); } catch(Exception e){ Debug.LogError("ECLIPSE_PRESENTATION_COMMIT_FAILED "+e);} } });
        }
        public void Dispose() {
            if(disposed) return;
            disposed=true;
            On.RoR2.SkinDef.ApplyAsync-=Apply;
            // BeginApply releases routers right away and invalidates pending commits before the
            // component is destroyed.
            foreach(var instance in instances) if(instance) { instance.BeginApply(); UnityEngine.Object.Destroy(instance); }
            instances.Clear(); definitions.Clear();
            if(object.ReferenceEquals(owner,this)) owner=null;
        }
    }
}
