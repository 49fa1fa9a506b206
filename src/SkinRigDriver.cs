/*
 * Lets a skinned renderer show a custom skeleton when its shared mesh is registered as an advanced
 * skin, and puts back a captured native snapshot when it is not. Configure or ConfigureSnapshot
 * must run first; later, each LateUpdate calls SynchronizeSkin, which activates or restores the
 * rig, and then drives audio, motion, attachments and effects. Animator clip weights become motion
 * candidates, which are chosen and composed into layers, retimed, and mixed into the shared pose
 * buffer. Air and gait blends and an optional constraint then adjust that buffer before ApplyPose
 * writes it to the bone transforms. A rig failure records the failing mesh and restores the native
 * mesh, while an audio, effect or attachment failure stops only that part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Eclipse.AdvancedSkins {
    /// <summary>
    /// The high order value makes this LateUpdate run after components with a lower order, so the
    /// pose written here comes last among them in the frame.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public sealed class SkinRigDriver : MonoBehaviour {
        /// <summary>
        /// These three are replaced only by ConfigureSnapshot and are checked again in Activate
        /// before any rig is built.
        /// </summary>
        [SerializeField] private SkinnedMeshRenderer target;
        [SerializeField] private Mesh stockMesh;
        [SerializeField] private Animator animator;
        /// <summary>
        /// stockBones is the captured native bone array that ApplyNativeRenderer puts back; bones
        /// holds one generated transform per motion bone and is null while no skin is active.
        /// </summary>
        private Transform[] stockBones, bones;
        private Transform stockRoot;
        private Bounds stockBounds;
        private bool stockOffscreen;
        private Material[] stockMaterials;
        private GameObject container;
        /// <summary>
        /// A non-null value means a rig is live; Configure and ConfigureSnapshot refuse to run
        /// while it is set.
        /// </summary>
        private AdvancedSkinDefinition active;
        /// <summary>
        /// This is the shared mesh whose activation or update threw; while the renderer still shows
        /// it, SynchronizeSkin restores the native look instead of retrying every frame.
        /// </summary>
        private Mesh failedMesh;
        private PoseMixer mixer;
        /// <summary>
        /// Per-bone local pose, in the same index order as bones and Motion.Bones; the mixer
        /// overwrites it every frame.
        /// </summary>
        private Pose[] pose;
        private bool configured;
        /// <summary>
        /// Handles for attachment drivers already handed to the cleanup pump; Restore releases them
        /// together with the rig container so both retire as one unit.
        /// </summary>
        private readonly List<TrackedDisposal> attachmentLeases =
            new List<TrackedDisposal>();
        /// <summary>
        /// The same blend helper is used twice: airTransition blends grounded/airborne flips, and
        /// gaitTransition blends timing restarts, flipped through gaitToggle.
        /// </summary>
        private readonly AirPoseTransition airTransition =
            new AirPoseTransition();
        private readonly AirPoseTransition gaitTransition =
            new AirPoseTransition();
        /// <summary>
        /// transitionExempt holds per-bone flags filled by AirTransitionRoles.Collect, and it is
        /// reallocated whenever its length differs from the pose.
        /// </summary>
        private bool gaitToggle; private bool[] transitionExempt;
        private readonly AuthorityOwnedTiming<ISkinMotionTiming> timingOwner =
            new AuthorityOwnedTiming<ISkinMotionTiming>();
        private ISkinMotionTiming motionTiming => timingOwner.Current;
        private SkinAudioRouter audio;
        /// <summary>
        /// Retry state: audioAttempted blocks further tries, audioAttempts counts them, and
        /// nextAudioAttempt is the unscaled time before which no try runs.
        /// </summary>
        private bool audioAttempted;
        private int audioAttempts;
        private float nextAudioAttempt;
        private ISkinMotionSource motionSource;
        private ISkinEffectDriver effects;
        private bool effectsAttempted;
        private ISkinAttachmentDriver attachments;
        private bool attachmentsAttempted;
        /// <summary>
        /// This makes CreateMotionSource run at most once per activation, even when it returns
        /// null.
        /// </summary>
        private bool motionSourcesInitialized;
        private ISkinPoseConstraint poseConstraint;
        /// <summary>
        /// One clock per animator layer index; it is cleared on activation and restore so
        /// occurrences never carry across skins.
        /// </summary>
        private readonly Dictionary<int, LayerMotionClock> stateClocks =
            new Dictionary<int, LayerMotionClock>();
        /// <summary>
        /// These buffers are reused each frame for the clip-info queries, and they are cleared
        /// before every fill.
        /// </summary>
        private readonly List<AnimatorClipInfo> current =
            new List<AnimatorClipInfo>();
        private readonly List<AnimatorClipInfo> next =
            new List<AnimatorClipInfo>();
        private readonly MotionCueRouter cues = new MotionCueRouter();
        /// <summary>
        /// Holds layer/clip keys that have already been warned about, so each unmapped motion is
        /// logged once per activation.
        /// </summary>
        private readonly HashSet<string> unknown =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Validates the live renderer before taking its snapshot: no rig may be active, the
        /// renderer must not already show a registered skin, every native bone must exist, and the
        /// bone count must equal the fallback bind poses.
        /// </summary>
        public void Configure(SkinnedMeshRenderer renderer, Mesh fallback,
                              Animator source,
                              Material[] fallbackMaterials = null) {
            if (active != null) throw new InvalidOperationException(
                "Cannot configure active rig");
            if (!renderer || !fallback || !source)
                throw new ArgumentException("Missing native rig context");
            if (AdvancedSkinRegistry.TryGet(
                    renderer.sharedMesh, out _))
                throw new ArgumentException(
                    "Configure the native renderer before applying an advanced skin");
            var nativeBones = renderer.bones;
            if (nativeBones == null || nativeBones.Length
                    != fallback.bindposes.Length
                || Array.Exists(nativeBones, b => !b))
                throw new ArgumentException("Invalid native skeleton snapshot");
            // When the renderer shows a mesh other than the fallback, its current materials may
            // not be native, so the caller must pass them explicitly.
            if (fallbackMaterials == null
                && renderer.sharedMesh != fallback)
                throw new ArgumentException(
                    "Capture native materials before applying a custom skin");
            var nativeMaterials = fallbackMaterials ??
                renderer.sharedMaterials;
            if (nativeMaterials.Length == 0
                || Array.Exists(nativeMaterials,
                                m => !m))
                throw new ArgumentException(
                    "Missing native fallback materials");
            ConfigureSnapshot(
                renderer, fallback, source, nativeBones, renderer.rootBone,
                renderer.localBounds, renderer.updateWhenOffscreen,
                nativeMaterials);
        }
        public bool IsConfigured { get { return configured; } }

        /// <summary>
        /// Stores copies of the bone and material arrays, so later changes to the caller's arrays
        /// do not alter the snapshot. Clearing failedMesh lets a mesh that failed before be tried
        /// again.
        /// </summary>
        internal void ConfigureSnapshot(
            SkinnedMeshRenderer renderer, Mesh fallback, Animator source,
            Transform[] nativeBones, Transform root, Bounds bounds,
            bool offscreen, Material[] materials
        ) {
            if (active != null) throw new InvalidOperationException(
                "Cannot replace an active native snapshot");
            if (!renderer || !fallback || !source || nativeBones == null
                || nativeBones.Length != fallback.bindposes.Length
                || Array.Exists(nativeBones, b => !b)
                || materials == null || materials.Length == 0
                || Array.Exists(materials, m => !m))
                throw new ArgumentException(
                    "Incomplete native rig snapshot");
            target = renderer; stockMesh = fallback; animator = source;
            stockMaterials = (Material[])materials.Clone();
            stockBones = (Transform[])nativeBones.Clone();
            stockRoot = root; stockBounds = bounds; stockOffscreen = offscreen;
            configured = true; failedMesh = null;
        }
        /// <summary>
        /// Both helpers copy the components field by field into Unity types.
        /// </summary>
        private static Vector3 V(V3 v) { return new Vector3(v.X, v.Y, v.Z); }
        private static Quaternion Q(Q4 q) { return new Quaternion(q.X, q.Y, q.Z, q.W); }
        /// <summary>
        /// active is set before anything that can throw, so a failing Activate leaves Restore
        /// enough state to tear down the partial container. Each bone's parent index must be
        /// negative, which means the container, or point to an earlier entry; bones[b.Parent] is
        /// read while the array is still being filled.
        /// </summary>
        private void Activate(AdvancedSkinDefinition definition) {
            if (!configured || !target || !stockMesh || !animator)
                throw new InvalidOperationException(
                    "Native renderer must be configured before activating a custom rig");
            active = definition;
            container = new GameObject("EclipseVisualRig_" + definition.Motion.SkinId);
            container.transform.SetParent(target.transform, false);
            var bank = definition.Motion;
            bones = new Transform[bank.Bones.Length];
            pose = new Pose[bones.Length];
            mixer = new PoseMixer(bank, definition.FallbackClip);
            poseConstraint = definition.CreatePoseConstraint == null ? null : definition.CreatePoseConstraint(bank);
            for (int i = 0; i < bones.Length; i++) {
                var b = bank.Bones[i]; var t = new GameObject(b.Name).transform;
                bones[i] = t; t.SetParent(b.Parent < 0 ? container.transform : bones[b.Parent], false);
                pose[i] = b.Rest;
            }
            // Mixing with no layers puts a valid starting pose on the transforms before the
            // renderer is bound to them; bone 0 becomes the root.
            mixer.Evaluate(new MotionLayer[0], pose); ApplyPose();
            target.bones = bones; target.rootBone = bones[0];
            target.localBounds = new Bounds(V(bank.BoundsCenter), V(bank.BoundsSize));
            target.updateWhenOffscreen = true;
            // Caches from a previous skin are dropped here, so clocks, warnings and pending cues
            // start fresh.
            stateClocks.Clear(); unknown.Clear(); cues.Clear();
            ResetAudioAttempts(); EnsureAudio();
        }
        private void ResetAudioAttempts() {
            audioAttempted = false;
            audioAttempts = 0;
            nextAudioAttempt = 0f;
        }
        /// <summary>
        /// The delay doubles per attempt and is capped: attempt 1 waits 1s, 2 waits 2s, 3 waits 4s,
        /// 4 waits 8s, and 5 waits 16s. At attempt 6 audioAttempted stays true, so no further try
        /// runs until ResetAudioAttempts.
        /// </summary>
        private void DeferAudio() {
            StopAudio();
            audioAttempted = audioAttempts >= 6;
            nextAudioAttempt = Time.unscaledTime + Mathf.Min(16f,
                Mathf.Pow(2f, audioAttempts - 1));
        }
        /// <summary>
        /// A successful create leaves audioAttempted true, so it runs once. A null result or an
        /// unavailable context is deferred for a retry. Any other exception stops audio without a
        /// retry until the next activation or OnEnable.
        /// </summary>
        private void EnsureAudio() {
            if (!isActiveAndEnabled || audioAttempted || active == null
                || audio != null || Time.unscaledTime < nextAudioAttempt)
                return;
            audioAttempted = true;
            audioAttempts++;
            try {
                if (active.CreateAudio != null) {
                    audio = active.CreateAudio(FindAnchor);
                    if (audio == null) DeferAudio();
                }
            } catch (SkinAudioContextUnavailableException) {
                DeferAudio();
            } catch (Exception exception) {
                Debug.LogError("ECLIPSE_CUSTOM_AUDIO_UNAVAILABLE "
                               + exception);
                StopAudio();
            }
        }
        /// <summary>
        /// The field is cleared before release, so a nested call sees no router; pending cues are
        /// dropped because they belonged to the released router.
        /// </summary>
        private void StopAudio() {
            var previous = audio;
            audio = null;
            if (previous != null) SkinAudioCleanupPump.Release(previous);
            cues.Clear();
        }
        /// <summary>
        /// A cue that throws stops all custom audio, and later cues are then ignored because audio
        /// is null.
        /// </summary>
        private void EmitCue(string id) {
            if (audio != null) {
                try { audio.TryCue(id, Time.unscaledTime); }
                catch (Exception exception) {
                    Debug.LogError("ECLIPSE_CUSTOM_AUDIO_FAILED " + exception);
                    StopAudio(); }
            }
        }
        /// <summary>
        /// Forward is returned whenever no router exists or it throws, so the native sound still
        /// plays.
        /// </summary>
        public NativeSoundDecision TryReplaceNativeSound(string exactEvent) {
            if (!isActiveAndEnabled || audio == null)
                return NativeSoundDecision.Forward;
            try {
                return audio.TryReplaceNative(exactEvent, Time.unscaledTime);
            } catch (Exception exception) {
                Debug.LogError("ECLIPSE_CUSTOM_AUDIO_FAILED " + exception);
                StopAudio();
                return NativeSoundDecision.Forward;
            }
        }
        /// <summary>
        /// Linear search by bone name that returns the first match, or null when no skin is active
        /// or no bone has that name.
        /// </summary>
        private Transform FindAnchor(string name) {
            if (active == null) return null;
            for (int i = 0; i < bones.Length; i++)
                if (active.Motion.Bones[i].Name == name) return bones[i];
            return null;
        }
        private void ApplyPose() {
            for (int i = 0; i < bones.Length; i++) {
                bones[i].localPosition = V(pose[i].Position);
                bones[i].localRotation = Q(pose[i].Rotation);
                bones[i].localScale = V(pose[i].Scale);
            }
        }
        /// <summary>
        /// Earlier entries rank higher: with the preference [A, B, C], layer A gives 3, C gives 1,
        /// and an unlisted layer or group gives 0.
        /// </summary>
        private int SourceRank(string group, string layer) {
            string[] preference;
            if (!active.NativeLayerPreference.TryGetValue(group, out preference)) return 0;
            int index = Array.IndexOf(preference, layer);
            return index < 0 ? 0 : preference.Length - index;
        }
        /// <summary>
        /// Each clip's weight is normalized within its state and then scaled by the transition and
        /// layer weights. For example, with clip weights 0.6 and 0.2 the total is 0.8, so the first
        /// gets 0.75; at transition progress 0.4 the current state gives 0.6, and with layer weight
        /// 0.5 the result is 0.75 × 0.6 × 0.5 = 0.225.
        /// </summary>
        private void Collect(List<AnimatorClipInfo> infos, int layer,
            AnimatorStateInfo state, MotionOccurrence occurrence,
            float transitionWeight, List<NativeMotionCandidate> candidates) {
            float stateTotal = infos.Sum(i => Math.Max(0, i.weight));
            if (stateTotal <= 1e-6f) return;
            string layerName = animator.GetLayerName(layer);
            float layerWeight = layer == 0 ? 1f : animator.GetLayerWeight(layer);
            if (layerWeight <= 0f) return;
            foreach (var info in infos) {
                if (!info.clip || info.weight <= 0f) continue;
                // The first matching binding wins; a layer of "*" matches any animator layer.
                var binding = active.Motion.Bindings.FirstOrDefault(
                    b => b.NativeClip == info.clip.name && (b.Layer == "*" || b.Layer == layerName));
                if (binding == null) {
                    var key = layerName + "/" + info.clip.name;
                    if (unknown.Add(key))
                        Debug.LogWarning("ECLIPSE_UNMAPPED_MOTION " + active.Motion.SkinId + " " + key);
                    continue;
                }
                var clip = active.Motion.Find(binding.Clip);
                // Normalized state time is the default; Elapsed uses the occurrence clock against
                // the clip duration, and Parameter reads an animator float.
                double time = state.normalizedTime;
                if (binding.Clock == MotionClock.Elapsed)
                    time = occurrence.Elapsed(Time.time, clip.Duration);
                else if (binding.Clock == MotionClock.Parameter)
                    time = animator.GetFloat(binding.Parameter);
                var motion = new WeightedMotion {
                    Clip = clip, Time = time,
                    Weight = (info.weight / stateTotal) * transitionWeight * layerWeight,
                    Token = layer + ":" + occurrence.Serial + ":" + clip.Id };
                // Samples are grouped into one candidate per source layer and binding group; later
                // clips in the same group are appended to the existing candidate.
                var candidate = candidates.FirstOrDefault(
                    c => c.SourceLayer == layer && c.Motion.Group == binding.Group);
                if (candidate == null) {
                    candidate = new NativeMotionCandidate {
                        SourceLayer = layer,
                        SourceRank = SourceRank(binding.Group, layerName),
                        Motion = new MotionLayer {
                            Group = binding.Group, Priority = binding.Priority,
                            Blend = binding.Blend,
                            Samples = new WeightedMotion[0] } };
                    candidates.Add(candidate);
                }
                candidate.Motion.Samples = candidate.Motion.Samples
                    .Concat(new[] { motion }).ToArray();
            }
        }
        private void EnsureMotionSources() {
            if (!isActiveAndEnabled || active == null || motionSourcesInitialized)
                return;
            if (active.CreateMotionSource != null)
                motionSource = active.CreateMotionSource(animator, active.Motion);
            motionSourcesInitialized = true;
        }
        /// <summary>
        /// Effects are created lazily on first use and only once until StopEffects clears the
        /// attempted flag.
        /// </summary>
        private void UpdateEffects() {
            if (!effectsAttempted) {
                effectsAttempted = true;
                if (active.CreateEffects != null)
                    effects = active.CreateEffects(target);
            }
            if (effects != null) effects.Update();
        }
        private void StopEffects() {
            var previous = effects;
            effects = null;
            effectsAttempted = false;
            if (previous != null) {
                try { previous.Dispose(); }
                catch (Exception exception) {
                    Debug.LogError("ECLIPSE_CUSTOM_EFFECTS_CLEANUP_FAILED "
                                   + exception);
                }
            }
        }
        private void UpdateAttachments() {
            if (!attachmentsAttempted) {
                attachmentsAttempted = true;
                if (active.CreateAttachments != null)
                    attachments = active.CreateAttachments(target, FindAnchor);
            }
            if (attachments != null) attachments.Update();
        }
        /// <summary>
        /// Disposal is deferred to the cleanup pump through a lease, and the lease is kept so
        /// Restore can retire it together with the container.
        /// </summary>
        private void StopAttachments() {
            var previous = attachments;
            attachments = null;
            attachmentsAttempted = false;
            if (previous != null) {
                var lease = new TrackedDisposal(previous);
                attachmentLeases.Add(lease);
                SkinAttachmentCleanupPump.Release(lease);
            }
        }
        /// <summary>
        /// Each animator layer adds candidates from its current state and, during a transition,
        /// from its next state. These are then chosen against the motion source, composed, retimed,
        /// mixed, blended, constrained and written out.
        /// </summary>
        private void UpdateMotion() {
            var candidates = new List<NativeMotionCandidate>();
            for (int layer = 0; layer < animator.layerCount; layer++) {
                bool transitioning = animator.IsInTransition(layer);
                // Outside a transition progress is 0, so the current state keeps full weight; at
                // 0.25 the current state gets 0.75 and the next state 0.25.
                float progress = transitioning
                    ? Mathf.Clamp01(animator.GetAnimatorTransitionInfo(layer).normalizedTime)
                    : 0f;
                var state = animator.GetCurrentAnimatorStateInfo(layer);
                var nextState = transitioning
                    ? animator.GetNextAnimatorStateInfo(layer) : default(AnimatorStateInfo);
                LayerMotionClock clock;
                if (!stateClocks.TryGetValue(layer, out clock))
                    stateClocks[layer] = clock = new LayerMotionClock();
                clock.Observe(state.fullPathHash, state.normalizedTime,
                    transitioning, nextState.fullPathHash,
                    nextState.normalizedTime, Time.time);
                current.Clear();
                animator.GetCurrentAnimatorClipInfo(layer, current);
                Collect(current, layer, state, clock.Current,
                    1f - progress, candidates);
                if (transitioning) {
                    next.Clear(); animator.GetNextAnimatorClipInfo(layer, next);
                    Collect(next, layer, nextState,
                        clock.Next, progress, candidates);
                }
            }
            var motionSources = new List<NativeMotionCandidate>();
            var owned = new HashSet<string>(StringComparer.Ordinal);
            if (motionSource != null)
                motionSource.Observe(motionSources, owned);
            var selected = ObservedMotionComposition.Choose(
                candidates, motionSources.ToArray(), owned);
            var layers = NativeMotionComposition.ComposeSources(selected);
            var timingBody = CrocoModelActor.Resolve(target);
            var timingMotor = timingBody ? timingBody.characterMotor
                : null;
            var previousTiming = motionTiming;
            // The timing object is tied to the resolved motor and to whether that motor has
            // effective authority; the factory is passed only when the definition supplies one.
            timingOwner.Update(timingMotor,
                timingMotor && timingMotor.hasEffectiveAuthority,
                active.CreateMotionTiming == null ? null : (Func<ISkinMotionTiming>)delegate {
                    return active.CreateMotionTiming(
                        target, active.Motion);
                });
            // A different timing instance means the gait blend's history no longer applies, so it
            // restarts from a clean state.
            if (!ReferenceEquals(previousTiming, motionTiming)) {
                gaitTransition.Reset(); gaitToggle = false; }
            if (motionTiming != null)
                motionTiming.Retime(layers, candidates.Concat(motionSources));
            mixer.Evaluate(layers, pose);
            var offset = motionTiming as ISkinPresentationOffset;
            if (offset != null) {
                if (transitionExempt == null || transitionExempt.Length != pose.Length)
                    transitionExempt = new bool[pose.Length];
                // When a selected motion exempts bones from transition, Collect returns true and
                // the gait blend is reset instead of applied for this frame.
                if (AirTransitionRoles.Collect(selected, transitionExempt))
                    gaitTransition.Reset();
                else {
                    // Each timing restart flips the blend target, which makes gaitTransition blend
                    // from the previously displayed pose over 0.08 seconds.
                    if (offset.Restarted) gaitToggle = !gaitToggle;
                    gaitTransition.Apply(
                        pose, gaitToggle, Time.time, 0.08f, transitionExempt);
                }
            }
            // The air blend runs only when the definition sets a positive duration, and it is
            // reset whenever no body with a motor resolves.
            if (active.AirTransitionSeconds > 0f) {
                var airBody = CrocoModelActor.Resolve(target);
                if (airBody && airBody.characterMotor) {
                    if (transitionExempt == null || transitionExempt.Length != pose.Length)
                        transitionExempt = new bool[pose.Length];
                    if (AirTransitionRoles.Collect(
                            selected, transitionExempt))
                        airTransition.Reset();
                    else airTransition.Apply(pose,
                        !airBody.characterMotor.isGrounded, Time.time,
                        active.AirTransitionSeconds, transitionExempt);
                } else airTransition.Reset();
            }
            if (poseConstraint != null) {
                var constrainedBody = CrocoModelActor.Resolve(target);
                // The constraint treats the character as airborne when no body or motor is found.
                bool constrainedGround = constrainedBody &&
                    constrainedBody.characterMotor &&
                    constrainedBody.characterMotor.isGrounded;
                var transitionAware = poseConstraint
                    as ITransitionAwareSkinPoseConstraint;
                if (transitionAware != null)
                    transitionAware.ApplyWithTransition(
                        layers, pose, constrainedGround,
                        gaitTransition.BlendUnderlying);
                else poseConstraint.Apply(layers, pose, constrainedGround);
            }
            // The final pose is captured after the constraints, so the next blend starts from
            // exactly what was shown.
            airTransition.CaptureDisplayed(pose);
            gaitTransition.CaptureDisplayed(pose);
            ApplyPose();
            // The container is moved back to the origin whenever the timing supplies no
            // presentation offset.
            if (container) container.transform.localPosition =
                (motionTiming as ISkinPresentationOffset)
                    ?.LocalPresentationOffset ?? Vector3.zero;
            // The timing's OwnsCues predicate lets it claim clips whose cues it emits itself
            // through AdvanceCues, below.
            cues.Advance(candidates.Concat(motionSources), selected, EmitCue,
                motionTiming == null ? null
                    : (Func<MotionClip, bool>)motionTiming.OwnsCues);
            if (motionTiming != null) motionTiming.AdvanceCues(EmitCue);
        }
        /// <summary>
        /// The registry is checked against the renderer's current mesh every frame. An unregistered
        /// mesh restores bones without swapping the mesh, while a different registered definition
        /// rebuilds the rig.
        /// </summary>
        public void SynchronizeSkin() {
            if (!target) return;
            // The mesh that failed earlier is not retried; the native mesh and materials are put
            // back instead.
            if (failedMesh && target.sharedMesh == failedMesh) {
                Restore(false);
                ApplyNativeRenderer(true);
                return;
            }
            try {
                AdvancedSkinDefinition definition;
                if (!AdvancedSkinRegistry.TryGet(target.sharedMesh, out definition)) {
                    Restore(false);
                    return;
                }
                if (!ReferenceEquals(active, definition))
                    {
                    Restore(false);
                    Activate(definition);
                    }
            } catch (Exception e) {
                failedMesh = target.sharedMesh;
                Debug.LogError("ECLIPSE_CUSTOM_RIG_FAILED " + e);
                Restore(true);
            }
        }
        /// <summary>
        /// A motion, audio-setup or motion-source failure retires the whole rig, whereas
        /// attachment, effect and audio-update failures only stop that part.
        /// </summary>
        private void LateUpdate() {
            SynchronizeSkin();
            if (active == null) return;
            try {
                EnsureAudio();
                EnsureMotionSources();
                UpdateMotion();
            } catch (Exception e) {
                failedMesh = target ? target.sharedMesh : null;
                Debug.LogError("ECLIPSE_CUSTOM_RIG_FAILED " + e);
                Restore(true);
                return;
            }
            try { UpdateAttachments(); } catch (Exception e) {
                Debug.LogError("ECLIPSE_ATTACHMENT_FAILED " + e);
                // The attempted flag is set back to true after the stop cleared it, so a failing
                // attachment driver is not recreated until the next restore.
                StopAttachments(); attachmentsAttempted = true;
            }
            // Effect-only failures are contained; motion and model stay.
            try { UpdateEffects(); } catch (Exception e) {
                Debug.LogError("ECLIPSE_CUSTOM_EFFECTS_FAILED " + e);
                StopEffects(); effectsAttempted = true; }
            if (audio != null) {
                try { audio.Update(); }
                catch (Exception exception) {
                    Debug.LogError("ECLIPSE_CUSTOM_AUDIO_FAILED " + exception);
                    StopAudio();
                }
            }
        }
        /// <summary>
        /// Tears down in order: audio, effects, attachments, motion source, constraint and timing,
        /// and then the renderer and container. Each cleanup failure is logged and contained, so
        /// the steps after it still run.
        /// </summary>
        private void Restore(bool fallbackMesh) {
            // Nothing was activated; only a renderer still showing a registered mesh needs its
            // native state put back.
            if (active == null && container == null) {
                // Clean instances/early stale calls need no audio teardown.
                if (fallbackMesh && target && AdvancedSkinRegistry.TryGet(
                        target.sharedMesh, out _))
                    ApplyNativeRenderer(true);
                return;
            }
            StopAudio();
            StopEffects();
            StopAttachments();
            var previous = motionSource;
            motionSource = null;
            motionSourcesInitialized = false;
            if (previous != null) {
                // Delegate cleanup stays contained before native/model retires.
                try { previous.Dispose(); }
                catch (Exception exception) {
                    Debug.LogError("ECLIPSE_CUSTOM_MOTION_CLEANUP_FAILED " + exception);
                }
            }
            poseConstraint = null;
            try { timingOwner.Dispose(); }
            catch (Exception exception) {
                Debug.LogError("ECLIPSE_CUSTOM_TIMING_CLEANUP_FAILED "
                               + exception);
            }
            // The native mesh goes back only when requested and the renderer still shows this
            // skin's mesh; a mesh changed by something else is kept, and only bones and bounds are
            // restored.
            ApplyNativeRenderer(fallbackMesh && active != null && target
                                && target.sharedMesh
                                    == active.Mesh);
            var stale = container;
            var staleLeases = attachmentLeases.ToArray();
            attachmentLeases.Clear();
            container = null;
            // Active attachments, their coupled model and pending retirees
            // retire together.
            SkinAttachmentCleanupPump.Release(new ResourceRetirement(
                staleLeases, delegate {
                    if (stale) UnityEngine.Object.Destroy(stale);
                }));
            active = null; bones = null;
            airTransition.Reset();
            gaitTransition.Reset();
            transitionExempt = null;
            cues.Clear(); unknown.Clear(); stateClocks.Clear();
        }
        /// <summary>
        /// This does nothing before a snapshot exists; with mesh false, the current mesh and
        /// materials are left as they are.
        /// </summary>
        private void ApplyNativeRenderer(bool mesh) {
            if (!target || stockBones == null) return;
            target.bones = stockBones; target.rootBone = stockRoot;
            target.localBounds = stockBounds; target.updateWhenOffscreen = stockOffscreen;
            if (mesh && stockMesh) {
                target.sharedMesh = stockMesh;
                target.sharedMaterials = stockMaterials;
            }
        }
        /// <summary>
        /// The rig itself stays active through a disable; effects and attachments are recreated
        /// lazily on re-enable because their attempted flags were cleared, and audio retries start
        /// over.
        /// </summary>
        private void OnDisable() {
            // Pool deactivation retires gait authority even though the native
            // model and its attachments may be reactivated later.
            try { timingOwner.Dispose(); }
            catch (Exception exception) {
                Debug.LogError("ECLIPSE_CUSTOM_TIMING_CLEANUP_FAILED "
                               + exception);
            }
            if (container)
                container.transform.localPosition = Vector3.zero;
            StopAudio(); StopEffects(); StopAttachments();
            airTransition.Reset(); gaitTransition.Reset();
            ResetAudioAttempts();
        }
        private void OnEnable() {
            ResetAudioAttempts();
        }
        /// <summary>
        /// The native mesh is requested, so a destroyed driver leaves the renderer in its native
        /// state wherever the restore conditions hold.
        /// </summary>
        private void OnDestroy() { Restore(true); }
    }
}
