/*
 * Swaps a skinned renderer's native skeleton for a generated bone hierarchy whenever the
 * renderer's shared mesh is registered as an advanced skin, then drives those bones every
 * LateUpdate. Configure records the native bones, root, bounds, offscreen flag and materials so
 * that Restore can put them back. Each frame SynchronizeSkin compares the current mesh with the
 * registry and either activates the definition or restores the native rig. UpdateMotion maps the
 * animator's playing clips through the definition's bindings, mixes them into the pose array,
 * writes the pose to the bones and routes cues to audio. A rig failure stores failedMesh, which
 * keeps that mesh on the native rig until the renderer changes meshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Eclipse.AdvancedSkins {
/// <summary>
/// The high execution order makes this component's callbacks run after those of components with
/// lower order values, so the bone writes in LateUpdate follow other LateUpdate work in the frame.
/// </summary>
[DefaultExecutionOrder( 32000 )]
public sealed class SkinRigDriver : MonoBehaviour {
    [SerializeField] private SkinnedMeshRenderer target;
    [SerializeField] private Mesh stockMesh;
    [SerializeField] private Animator animator;
    /// <summary>
    /// stockBones is the native snapshot. bones is the generated hierarchy and is index-aligned
    /// with Motion.Bones and with pose.
    /// </summary>
    private Transform[] stockBones, bones;
    private Transform stockRoot;
    private Bounds stockBounds;
    private bool stockOffscreen;
    private Material[] stockMaterials;
    private readonly AirPoseTransition airTransition = new AirPoseTransition();
    /// <summary>
    /// Keyed by animator layer index; each clock is created the first time its layer is seen and is
    /// cleared on activate and restore.
    /// </summary>
    private readonly Dictionary<int,LayerMotionClock> stateClocks = new Dictionary<int,LayerMotionClock>();
    /// <summary>
    /// Reused clip-info buffers, cleared before each fill.
    /// </summary>
    private readonly List<AnimatorClipInfo> current = new List<AnimatorClipInfo>(), next = new List<AnimatorClipInfo>();
    private readonly MotionCueRouter cues = new MotionCueRouter();
    /// <summary>
    /// Holds "layer/clip" keys that have already been warned about, so each unmapped pair logs once
    /// per activation.
    /// </summary>
    private readonly HashSet<string> unknown = new HashSet<string>();
    private GameObject container;
    private AdvancedSkinDefinition active;
    /// <summary>
    /// Set when activation or motion throws. While the renderer still shows this mesh,
    /// SynchronizeSkin keeps the native rig instead of retrying.
    /// </summary>
    private Mesh failedMesh;
    private PoseMixer mixer;
    private Pose[] pose;
    private bool configured;
    private bool[] transitionExempt;
    private SkinAudioRouter audio;
    private bool audioAttempted;
    private int audioAttempts;
    /// <summary>
    /// Compared against Time.unscaledTime, so audio retry delays are not affected by time scale.
    /// </summary>
    private float nextAudioAttempt;
    private ISkinMotionSource motionSource;
    private ISkinEffectDriver effects;
    /// <summary>
    /// Ensures CreateEffects is called at most once per activation; LateUpdate sets it back to true
    /// after an effects failure so effects are not recreated.
    /// </summary>
    private bool effectsAttempted;
    private ISkinMotionTiming motionTiming;
    private bool motionSourcesInitialized;
    /// <summary>
    /// The renderer must not currently show a registered skin mesh, and it needs one live bone per
    /// bindpose of the fallback mesh. If the renderer is not showing the fallback mesh, its current
    /// materials are not the native ones, so they must be passed in.
    /// </summary>
    public void Configure( SkinnedMeshRenderer renderer, Mesh fallback, Animator source, Material[] fallbackMaterials = null ) {
        if( active != null ) throw new InvalidOperationException( "Cannot configure active rig" );
        if( !renderer || !fallback || !source ) throw new ArgumentException( "Missing native rig context" );
        AdvancedSkinDefinition custom; if( AdvancedSkinRegistry.TryGet( renderer.sharedMesh, out custom ) ) throw new ArgumentException( "Configure the native renderer before applying an advanced skin" );
        var nativeBones = renderer.bones;
        if( nativeBones == null || nativeBones.Length != fallback.bindposes.Length || Array.Exists( nativeBones, b => !b ) )
            throw new ArgumentException( "Invalid native skeleton snapshot" );
        if( fallbackMaterials == null && renderer.sharedMesh != fallback ) throw new ArgumentException( "Capture native materials before applying a custom skin" );
        var materials = fallbackMaterials ?? renderer.sharedMaterials;
        if( materials.Length == 0 || Array.Exists( materials, m => !m ) ) throw new ArgumentException( "Missing native fallback materials" );
        ConfigureSnapshot( renderer, fallback, source, nativeBones, renderer.rootBone, renderer.localBounds,
                              renderer.updateWhenOffscreen, materials );
    }
    public bool IsConfigured { get { return configured; } }
    /// <summary>
    /// Copies both arrays, so later edits to the caller's arrays do not change the snapshot.
    /// Clearing failedMesh gives a previously failed mesh another chance.
    /// </summary>
    internal void ConfigureSnapshot( SkinnedMeshRenderer renderer, Mesh fallback, Animator source,
                                       Transform[] nativeBones, Transform root, Bounds bounds, bool offscreen,
                                       Material[] materials ) {
        if( active != null ) throw new InvalidOperationException( "Cannot replace an active native snapshot" );
        if( !renderer || !fallback || !source || nativeBones == null || nativeBones.Length != fallback.bindposes.Length ||
            Array.Exists( nativeBones, b => !b ) || materials == null || materials.Length == 0 ||
            Array.Exists( materials, m => !m ) ) throw new ArgumentException( "Incomplete native rig snapshot" );
        target = renderer; stockMesh = fallback; animator = source; stockMaterials = (Material[])materials.Clone();
        stockBones = (Transform[])nativeBones.Clone(); stockRoot = root; stockBounds = bounds; stockOffscreen = offscreen;
        configured = true; failedMesh = null;
    }
    /// <summary>
    /// V copies X, Y and Z into a Vector3; Q copies X, Y, Z and W into a Quaternion.
    /// </summary>
    static Vector3 V( V3 v ) { return new Vector3( v.X, v.Y, v.Z ); }
    static Quaternion Q( Q4 q ) { return new Quaternion( q.X, q.Y, q.Z, q.W ); }

    /// <summary>
    /// Builds one GameObject per motion bone under a container parented to the renderer. Parents
    /// must come before their children, because bones[b.Parent] is read while the array is still
    /// being filled.
    /// </summary>
    private void Activate( AdvancedSkinDefinition definition ) {
        if (!configured || target == null || stockMesh == null || animator == null)
            throw new InvalidOperationException("Native renderer must be configured before activating a custom rig");
        active = definition; container = new GameObject( "EclipseVisualRig_" + definition.Motion.SkinId );
        container.transform.SetParent( target.transform, false );
        var m = definition.Motion; bones = new Transform[m.Bones.Length]; pose = new Pose[bones.Length];
        mixer = new PoseMixer( m, definition.FallbackClip );
        for( int i = 0; i < bones.Length; i++ ) {
            var b = m.Bones[i]; bones[i] = new GameObject( b.Name ).transform;
            bones[i].SetParent( b.Parent < 0 ? container.transform : bones[b.Parent], false );
            pose[i] = b.Rest;
        }
        // The pose is evaluated with no motion layers and applied before the renderer is pointed
        // at the new bones, so the first frame already has a posed skeleton.
        mixer.Evaluate( new MotionLayer[0], pose ); ApplyPose();
        // bones[0] becomes the root, so the motion needs at least one bone. The bounds come from
        // the motion definition rather than from the native snapshot.
        target.bones = bones; target.rootBone = bones[0]; target.localBounds = new Bounds( V( m.BoundsCenter ), V( m.BoundsSize ) );
        target.updateWhenOffscreen = true;
        stateClocks.Clear(); unknown.Clear(); cues.Clear();
        ResetAudioAttempts();
        EnsureAudio();
    }
    void ResetAudioAttempts() { audioAttempted = false; audioAttempts = 0; nextAudioAttempt = 0f; }
    /// <summary>
    /// Exponential backoff. After failed attempts 1 to 5 the waits are 1, 2, 4, 8 and 16 seconds.
    /// After the sixth failure audioAttempted stays true, which stops further retries until
    /// ResetAudioAttempts runs.
    /// </summary>
    void DeferAudio() {
        StopAudio();
        audioAttempted = audioAttempts >= 6;
        nextAudioAttempt = Time.unscaledTime + Mathf.Min( 16f, Mathf.Pow( 2f, audioAttempts - 1 ) );
    }
    void EnsureAudio() {
        if( !isActiveAndEnabled || audioAttempted || active == null || audio != null || Time.unscaledTime < nextAudioAttempt ) return;
        // The flag is set before the call, so a success or a missing CreateAudio is not repeated.
        // Only DeferAudio reopens the attempt.
        audioAttempted = true; audioAttempts++;
        try {
            if( active.CreateAudio != null ) {
                audio = active.CreateAudio( FindAnchor );
                if( audio == null ) DeferAudio();
            }
        } catch( SkinAudioContextUnavailableException ) { DeferAudio(); }
        catch( Exception e ) { Debug.LogError( "ECLIPSE_CUSTOM_AUDIO_UNAVAILABLE " + e ); StopAudio(); }
    }
    /// <summary>
    /// The field is cleared before release, so any later call sees no audio. Pending cues are
    /// dropped along with it.
    /// </summary>
    void StopAudio() { var old = audio; audio = null; if( old != null ) SkinAudioCleanupPump.Release( old ); cues.Clear(); }
    void EmitCue( string id ) {
        if( audio == null ) return;
        try { audio.TryCue( id, Time.unscaledTime ); }
        catch( Exception e ) { Debug.LogError( "ECLIPSE_CUSTOM_AUDIO_FAILED " + e ); StopAudio(); }
    }
    /// <summary>
    /// Returns Forward whenever there is no audio or it throws, so the native sound still plays.
    /// </summary>
    public NativeSoundDecision TryReplaceNativeSound( string exactEvent ) {
        if( !isActiveAndEnabled || audio == null ) return NativeSoundDecision.Forward;
        try { return audio.TryReplaceNative( exactEvent, Time.unscaledTime ); }
        catch( Exception e ) { Debug.LogError( "ECLIPSE_CUSTOM_AUDIO_FAILED " + e ); StopAudio(); return NativeSoundDecision.Forward; }
    }
    /// <summary>
    /// Linear search over the motion's bone names; returns the first match, or null if nothing is
    /// active or no bone has that name.
    /// </summary>
    Transform FindAnchor( string name ) {
        if( active == null ) return null;
        for( int i = 0; i < bones.Length; i++ ) if( active.Motion.Bones[i].Name == name ) return bones[i];
        return null;
    }
    private void ApplyPose() { for( int i=0;i<bones.Length;i++ ) { bones[i].localPosition=V(pose[i].Position); bones[i].localRotation=Q(pose[i].Rotation); bones[i].localScale=V(pose[i].Scale); } }
    /// <summary>
    /// Earlier entries rank higher. With a list {A, B, C}, A gives 3, B gives 2 and C gives 1. An
    /// unlisted layer or a group without a list gives 0.
    /// </summary>
    private int SourceRank( string group, string layer ) {
        string[] ranked; if( !active.NativeLayerPreference.TryGetValue( group, out ranked ) ) return 0;
        int i = Array.IndexOf( ranked, layer ); return i < 0 ? 0 : ranked.Length - i;
    }
    /// <summary>
    /// Normalises clip weights within the layer and scales them by transition and layer weight. For
    /// clips weighing 0.6 and 0.2 (total 0.8), with transitionWeight 0.75, the first clip's sample
    /// weight is 0.6/0.8*0.75 = 0.5625.
    /// </summary>
    private void Collect( List<AnimatorClipInfo> infos, int layer, AnimatorStateInfo state, MotionOccurrence occurrence,
                          float transitionWeight, List<NativeMotionCandidate> candidates ) {
        float total = infos.Sum( i=>Math.Max( 0f, i.weight ) ); if( total <= 1e-6 ) return;
        string layerName = animator.GetLayerName( layer );
        // The base layer is always treated as full weight, whatever the animator reports for it.
        float layerWeight = layer == 0 ? 1f : animator.GetLayerWeight( layer );
        if( layerWeight <= 0f ) return;
        foreach( var info in infos ) {
            if( !info.clip || info.weight <= 0f ) continue;
            // The first binding that matches the clip name and either the wildcard or this layer's
            // name wins, so the order of Bindings decides conflicts.
            var binding = active.Motion.Bindings.FirstOrDefault( b =>
                b.NativeClip == info.clip.name && (b.Layer == "*" || b.Layer == layerName) );
            if( binding == null ) {
                string key = layerName + "/" + info.clip.name;
                if( unknown.Add( key ) ) Debug.LogWarning( "ECLIPSE_UNMAPPED_MOTION " + active.Motion.SkinId + " " + key );
                continue;
            }
            var clip = active.Motion.Find( binding.Clip );
            // Defaults to the state's normalised time. An Elapsed binding uses the occurrence's
            // elapsed time against the clip duration, and a Parameter binding reads an animator
            // float.
            double clock = state.normalizedTime;
            if( binding.Clock == MotionClock.Elapsed ) clock = occurrence.Elapsed( Time.time, clip.Duration );
            else if( binding.Clock == MotionClock.Parameter ) clock = animator.GetFloat( binding.Parameter );
            // The token combines layer, occurrence serial and clip id, so a replayed state gets a
            // new token.
            var sample = new WeightedMotion { Clip = clip, Time = clock,
                Weight = info.weight / total * transitionWeight * layerWeight,
                Token = layer + ":" + occurrence.Serial + ":" + clip.Id };
            // Keeps one candidate per source layer and group; further samples for that pair are
            // appended to it.
            var c = candidates.FirstOrDefault( x => x.SourceLayer == layer && x.Motion.Group == binding.Group );
            if( c == null ) candidates.Add( c = new NativeMotionCandidate {
                SourceLayer = layer, SourceRank = SourceRank( binding.Group, layerName ),
                Motion = new MotionLayer { Group = binding.Group, Priority = binding.Priority, Blend = binding.Blend,
                    Samples = new WeightedMotion[0] } } );
            c.Motion.Samples = c.Motion.Samples.Concat( new[]{ sample } ).ToArray();
        }
    }
    /// <summary>
    /// Runs once per activation; Restore clears motionSourcesInitialized, so the next skin creates
    /// its own source and timing.
    /// </summary>
    void EnsureMotionSources() {
        if( !isActiveAndEnabled || active == null || motionSourcesInitialized ) return;
        if( active.CreateMotionSource != null ) motionSource = active.CreateMotionSource( animator, active.Motion );
        if( active.CreateMotionTiming != null ) motionTiming = active.CreateMotionTiming( target, active.Motion );
        motionSourcesInitialized = true;
    }
    void UpdateEffects() {
        if( !effectsAttempted ) { effectsAttempted = true; if( active.CreateEffects != null ) effects = active.CreateEffects( target ); }
        if( effects != null ) effects.Update();
    }
    void StopEffects() {
        var old = effects; effects = null; effectsAttempted = false;
        if( old != null ) try { old.Dispose(); } catch( Exception e ) { Debug.LogError( "ECLIPSE_CUSTOM_EFFECTS_CLEANUP_FAILED " + e.ToString() ); }
    }
    void UpdateMotion() {
        var candidates = new List<NativeMotionCandidate>();
        for( int i = 0; i < animator.layerCount; i++ ) {
            bool transition = animator.IsInTransition( i );
            // blend is the transition's progress: at 0.3 the current state's clips get weight 0.7
            // and the next state's clips get 0.3.
            float blend = transition ? Mathf.Clamp01( animator.GetAnimatorTransitionInfo( i ).normalizedTime ) : 0f;
            var state = animator.GetCurrentAnimatorStateInfo( i );
            var nextState = transition ? animator.GetNextAnimatorStateInfo( i ) : default( AnimatorStateInfo );
            LayerMotionClock clock;
            if( !stateClocks.TryGetValue( i, out clock ) ) stateClocks[i] = clock = new LayerMotionClock();
            clock.Observe( state.fullPathHash, state.normalizedTime, transition,
                nextState.fullPathHash, nextState.normalizedTime, Time.time );
            current.Clear(); animator.GetCurrentAnimatorClipInfo( i, current );
            Collect( current, i, state, clock.Current, 1f - blend, candidates );
            if( transition ) {
                next.Clear(); animator.GetNextAnimatorClipInfo( i, next );
                Collect( next, i, nextState, clock.Next, blend, candidates );
            }
        }
        var observed = new List<NativeMotionCandidate>(); var observedGroups = new HashSet<string>();
        if( motionSource != null ) motionSource.Observe( observed, observedGroups );
        // Combines the animator-derived candidates with those reported by the motion source before
        // composing the final layers.
        var selected = ObservedMotionComposition.Choose( candidates, observed.ToArray(), observedGroups );
        var motions = NativeMotionComposition.ComposeSources( selected );
        // Timing sees every candidate, including those not selected.
        if( motionTiming != null ) motionTiming.Retime( motions, candidates.Concat( observed ) );
        mixer.Evaluate( motions, pose );
        // The air transition runs only when the skin defines a duration and a character motor can
        // be resolved; without a motor its state is reset.
        if( active.AirTransitionSeconds > 0f ) {
            var body = CrocoModelActor.Resolve( target );
            if( body && body.characterMotor ) {
                // The buffer is reallocated only when the bone count changes; otherwise it is just
                // cleared each frame.
                if( transitionExempt == null || transitionExempt.Length != pose.Length ) transitionExempt = new bool[pose.Length];
                Array.Clear( transitionExempt, 0, transitionExempt.Length );
                bool blockTransition = false;
                // Authored locomotion legitimately enters and leaves the pelvis floor inside a short jump.
                // Death and intentional attack/mouth motion windows are the only human exemptions.
                foreach( var layer in motions ) {
                    // Any death layer cancels the air transition for the whole frame.
                    if( layer.Group == "death" ) { blockTransition = true; break; }
                    if( layer.Group != "attack" && layer.Group != "mouth" ) continue;
                    foreach( var sample in layer.Samples ) {
                        if( sample.Weight <= 0.001f ) continue;
                        // A layer without a bone mask exempts every bone its weighted clips
                        // animate; otherwise only the masked bones are exempt.
                        foreach( var track in sample.Clip.Tracks )
                            if( layer.BoneMask == null || Array.IndexOf( layer.BoneMask, track.Bone ) >= 0 )
                                transitionExempt[track.Bone] = true;
                    }
                }
                // Airborne means the motor is not grounded; exempt bones keep the mixed pose.
                if( blockTransition ) airTransition.Reset();
                else airTransition.Apply( pose, !body.characterMotor.isGrounded, Time.time, active.AirTransitionSeconds,
                    transitionExempt );
            } else airTransition.Reset();
        }
        ApplyPose();
        // Cues are driven from all candidates. The timing's OwnsCues predicate is passed only when
        // timing exists, and timing then advances its own cues.
        cues.Advance( candidates.Concat( observed ), selected, EmitCue,
            motionTiming == null ? (Func<MotionClip,bool>)null : motionTiming.OwnsCues );
        if( motionTiming != null ) motionTiming.AdvanceCues( EmitCue );
    }
    /// <summary>
    /// Three outcomes: a previously failed mesh restores the native rig and native mesh; an
    /// unregistered mesh restores the bones only; a different definition restores the old rig first
    /// and then activates. Any exception marks the mesh as failed and falls back to the native
    /// mesh.
    /// </summary>
    public void SynchronizeSkin() {
        if (target == null) return;
        if (failedMesh != null && target.sharedMesh == failedMesh) { Restore(false); ApplyNativeRenderer(true); return; }
        try {
            AdvancedSkinDefinition definition;
            if (!AdvancedSkinRegistry.TryGet(target.sharedMesh, out definition)) { Restore(false); return; }
            if (!ReferenceEquals(active, definition)) { Restore(false); Activate(definition); }
        } catch (Exception e) { failedMesh = target.sharedMesh; Debug.LogError("ECLIPSE_CUSTOM_RIG_FAILED " + e); Restore(true); }
    }

    private void LateUpdate() {
        SynchronizeSkin();
        if (active == null) return;
        // A motion failure is treated like a rig failure, so the whole custom rig is torn down.
        try { EnsureAudio(); EnsureMotionSources(); UpdateMotion(); } catch (Exception e) { failedMesh = target ? target.sharedMesh : null; Debug.LogError("ECLIPSE_CUSTOM_RIG_FAILED " + e); Restore(true); return; }
        // An effects failure stops only the effects; the rig and audio keep running.
        try { UpdateEffects(); } catch (Exception e) { Debug.LogError("ECLIPSE_CUSTOM_EFFECTS_FAILED " + e); StopEffects(); effectsAttempted = true; }
        if (audio != null) try { audio.Update(); } catch (Exception e) { Debug.LogError("ECLIPSE_CUSTOM_AUDIO_FAILED " + e); StopAudio(); }
    }
    /// <summary>
    /// With nothing active, the only job is putting the native mesh back when requested and the
    /// renderer still shows a registered mesh. Otherwise each piece is disposed in its own try, so
    /// one failing cleanup does not skip the rest.
    /// </summary>
    private void Restore(bool fallbackMesh) {
        if (active == null && container == null) {
            AdvancedSkinDefinition definition;
            if (fallbackMesh && target && AdvancedSkinRegistry.TryGet(target.sharedMesh, out definition))
                ApplyNativeRenderer(true);
            return;
        }
        StopAudio(); StopEffects();
        var sourceCleanup = motionSource; motionSource = null; motionSourcesInitialized = false;
        if (sourceCleanup != null) try { sourceCleanup.Dispose(); } catch (Exception e) { Debug.LogError("ECLIPSE_CUSTOM_MOTION_CLEANUP_FAILED " + e); }
        var timingCleanup = motionTiming; motionTiming = null;
        if (timingCleanup != null) try { timingCleanup.Dispose(); } catch (Exception e) {
            Debug.LogError("ECLIPSE_CUSTOM_TIMING_CLEANUP_FAILED " + e);
        }
        // Must run before active is cleared. The mesh is swapped back only when the renderer still
        // shows the active skin's mesh, so a mesh set by someone else is left alone.
        ApplyNativeRenderer(fallbackMesh && active != null && target && target.sharedMesh == active.Mesh);
        if (container) Destroy(container);
        container = null; active = null; bones = null; airTransition.Reset(); transitionExempt = null;
        cues.Clear(); unknown.Clear(); stateClocks.Clear();
    }
    private void ApplyNativeRenderer(bool mesh) {
        // Does nothing before Configure has captured a snapshot.
        if (!target || stockBones == null) return;
        target.bones = stockBones; target.rootBone = stockRoot; target.localBounds = stockBounds; target.updateWhenOffscreen = stockOffscreen;
        if (mesh && stockMesh) { target.sharedMesh = stockMesh; target.sharedMaterials = stockMaterials; }
    }
    /// <summary>
    /// Disabling stops audio and effects but keeps the generated rig and motion source. Resetting
    /// the attempts lets audio be retried after re-enabling.
    /// </summary>
    private void OnDisable() { StopAudio(); StopEffects(); airTransition.Reset(); ResetAudioAttempts(); }
    private void OnEnable() { ResetAudioAttempts(); }
    /// <summary>
    /// Destruction always tries to return the renderer to its native mesh and bones.
    /// </summary>
    private void OnDestroy() { Restore(true); }
}
}
