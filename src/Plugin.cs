/*
 * Registers skins that carry their own meshes, and hooks SkinDef.ApplyAsync so those skins drive
 * the renderer through a captured native template. AdvancedSkinApplications keeps one shared
 * bridge alive for as long as any registration handle is undisposed. AdvancedSkinModel stores a
 * snapshot of the model's own renderer, bones and animator, and Prepare turns it into a configured
 * SkinRigDriver before the native apply runs. Once the native apply has run, the driver is
 * synchronized. Body awake events bind each model to its body, which lets the Croco motion
 * adapters find their actor. The remaining static helpers time landings, blend airborne poses,
 * match attachments and step cloth springs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RoR2.ContentManagement;

namespace Eclipse.AdvancedSkins {
// Standalone ECLIPSE Advanced Skins API bridge. It binds exact skin+mesh
// application to AdvancedSkinModel.
public sealed class AdvancedSkinApplicationBridge : IDisposable {
    /// <summary>
    /// Static because the hooks are static events, so only one live bridge may exist; Dispose
    /// clears it so a new bridge can be built.
    /// </summary>
    private static bool installed;
    private bool disposed;
    /// <summary>
    /// Membership makes Apply strict: failures for these skins are thrown, while failures for any
    /// other skin are only logged.
    /// </summary>
    private readonly HashSet<SkinDef> ownedSkins = new HashSet<SkinDef>();

    public AdvancedSkinApplicationBridge() {
        // Checked before subscribing, and the flag is set last, so a throw here or from Install
        // leaves no hook attached and the flag unset.
        if (installed) throw new InvalidOperationException("Advanced skin bridge already installed");
        NativeItemDisplayOrigins.Install();
        On.RoR2.SkinDef.ApplyAsync += Apply;
        CharacterBody.onBodyAwakeGlobal += BodyAwake;
        installed = true;
    }

    /// <summary>
    /// The component is taken from modelTransform itself, so the ownership test inside BindBody
    /// always passes for it.
    /// </summary>
    private void BodyAwake(CharacterBody body) {
        if (body != null && body.modelLocator != null && body.modelLocator.modelTransform != null) {
            var model = body.modelLocator.modelTransform.GetComponent<AdvancedSkinModel>();
            if (model != null) model.BindBody(body);
        }
    }

    /// <summary>
    /// The mesh is not stored; it only has to be present in AdvancedSkinRegistry. A null skin, a
    /// duplicate skin or a disposed bridge is rejected with the same exception.
    /// </summary>
    public void Register(SkinDef skin, Mesh mesh) {
        if (disposed || skin == null || !AdvancedSkinRegistry.TryGet(mesh, out _) || !ownedSkins.Add(skin)) {
            throw new ArgumentException("Register a unique skin with a registered custom mesh");
        }
    }

    /// <summary>
    /// Prepares the driver before the original apply runs, then wraps the original enumerator so
    /// the driver resyncs after it.
    /// </summary>
    private IEnumerator Apply(On.RoR2.SkinDef.orig_ApplyAsync orig, SkinDef skin,
        GameObject model, List<AssetReferenceT<Material>> materials,
        List<AssetReferenceT<Mesh>> meshes, AsyncReferenceHandleUnloadType unload) {
        var advanced = model ? model.GetComponent<AdvancedSkinModel>() : null;
        // Unrelated skins may reclaim renderers; incomplete mounts must not steal
        // a source template before our owned skin has completely mounted.
        SkinRigDriver driver = null;
        // Throws before orig runs, so an owned skin never applies natively onto a model that lacks
        // a snapshot.
        if (ownedSkins.Contains(skin) && advanced == null) throw new InvalidOperationException("Advanced skin requires its own validated body/display template");
        if (advanced != null) {
            try { driver = advanced.Prepare(); } catch (Exception ex) { if (ownedSkins.Contains(skin)) throw; Debug.LogError("ECLIPSE_NATIVE_SNAPSHOT_FAILED " + ex); }
        }
        var apply = orig(skin, model, materials, meshes, unload);
        // Without a driver or an enumerator, the native result is returned untouched.
        if (driver == null || apply == null) return apply;
        return SkinApplyObservation.Observe(apply, () => { if (driver != null) driver.SynchronizeSkin(); }, ex => Debug.LogError("ECLIPSE_SKIN_RECONCILE_FAILED " + ex));
    }

    internal void Remove(SkinDef skin) {
        ownedSkins.Remove(skin);
    }

    public void Dispose() {
        if (disposed) return;
        NativeItemDisplayOrigins.Remove();
        On.RoR2.SkinDef.ApplyAsync -= Apply;
        CharacterBody.onBodyAwakeGlobal -= BodyAwake;
        ownedSkins.Clear();
        installed = false;
        disposed = true;
    }
}

public static class AdvancedSkinApplications {
    private static AdvancedSkinApplicationBridge bridge;
    /// <summary>
    /// Counts live Registration handles; the bridge is torn down when this returns to zero.
    /// </summary>
    private static int registrations;

    public static IDisposable Register(SkinDef skin, Mesh mesh) {
        if (bridge == null) bridge = new AdvancedSkinApplicationBridge();
        try { bridge.Register(skin, mesh); }
        catch { if (registrations == 0) { bridge.Dispose(); bridge = null; } throw; }
        registrations++;
        return new Registration(skin);
    }

    /// <summary>
    /// Returned handle. Dispose runs once, so disposing twice cannot decrement the count twice.
    /// Example: with two handles, disposing one leaves the count at 1 and the bridge alive.
    /// </summary>
    private sealed class Registration : IDisposable {
        private SkinDef skin;
        private bool disposed;

        public Registration(SkinDef skin) { this.skin = skin; }

        public void Dispose() {
            if (disposed) return;
            bridge.Remove(skin);
            registrations--;
            if (registrations == 0) { bridge.Dispose(); bridge = null; }
            skin = null;
            disposed = true;
        }
    }
}

/// <summary>
/// Snapshot fields are serialized, so they travel with the component when it is copied. The body
/// link is not serialized and must be rebound.
/// </summary>
public sealed class AdvancedSkinModel : MonoBehaviour {
    [SerializeField] private SkinnedMeshRenderer target;
    [SerializeField] private Animator source;
    [SerializeField] private Mesh nativeMesh;
    [SerializeField] private Material[] nativeMaterials;
    [SerializeField] private Transform[] nativeBones;
    [SerializeField] private Transform nativeRoot;
    [SerializeField] private Bounds nativeBounds;
    [SerializeField] private bool nativeOffscreen;
    [SerializeField] private bool captured;
    [NonSerialized] private CharacterBody associatedBody;

    public CharacterBody AssociatedBody {
        get {
            // Ownership is rechecked on every read, so the getter returns null once the body's
            // modelTransform points at another model.
            return associatedBody != null && associatedBody.modelLocator != null &&
                associatedBody.modelLocator.modelTransform == transform ? associatedBody : null;
        }
    }

    internal void BindBody(CharacterBody body) {
        if (body == null || body.modelLocator == null || body.modelLocator.modelTransform != transform)
            throw new ArgumentException("Body does not own this model");
        associatedBody = body;
    }

    private bool Owns(Transform value) {
        return value != null && (value == transform || value.IsChildOf(transform));
    }

    private void Validate() {
        // Every reference must live inside this hierarchy, so a snapshot copied from another
        // instance fails. The bone count must also equal the mesh's bindpose count.
        if (!captured || target == null || source == null || nativeMesh == null ||
            !Owns(target.transform) || !Owns(source.transform) ||
            nativeBones == null || nativeBones.Length != nativeMesh.bindposes.Length ||
            Array.Exists(nativeBones, b => !Owns(b)) || (nativeRoot != null && !Owns(nativeRoot)) ||
            nativeMaterials == null || nativeMaterials.Length == 0 || Array.Exists(nativeMaterials, m => m == null))
            throw new InvalidOperationException("Invalid or cross-instance native skin snapshot");
    }

    public bool HasNativeSnapshot { get { return captured; } }

    // Calls must happen outside RoR2's temporary SkinDef mesh substitution.
    public void CaptureNativeTemplate(SkinnedMeshRenderer renderer, Animator animator,
        Mesh fallback = null, Material[] fallbackMaterials = null) {
        if (captured) throw new InvalidOperationException("Native template already captured");
        // Rejects a renderer that already shows a registered advanced mesh, since that would
        // capture the substitute instead of the native mesh.
        if (renderer == null || animator == null ||
            (renderer.sharedMesh == null && fallback == null) ||
            AdvancedSkinRegistry.TryGet(renderer.sharedMesh, out _))
            throw new ArgumentException("Capture the native template before advanced skin application");
        target = renderer; source = animator;
        // When given, the fallback mesh and fallback materials override what the renderer
        // currently holds.
        nativeMesh = fallback ? fallback : renderer.sharedMesh; nativeMaterials = fallbackMaterials ?? renderer.sharedMaterials;
        nativeBones = renderer.bones; nativeRoot = renderer.rootBone;
        nativeBounds = renderer.localBounds; nativeOffscreen = renderer.updateWhenOffscreen;
        // Set before Validate because Validate requires it, then cleared on failure so a later
        // capture can retry.
        captured = true;
        try { Validate(); } catch { captured = false; throw; }
    }

    public SkinRigDriver Prepare() {
        Validate();
        var driver = GetComponent<SkinRigDriver>();
        if (driver == null) driver = gameObject.AddComponent<SkinRigDriver>();
        // An existing driver is configured only once, so later Prepare calls reuse its first
        // snapshot.
        if (!driver.IsConfigured) {
            driver.ConfigureSnapshot(target, nativeMesh, source, nativeBones, nativeRoot,
                nativeBounds, nativeOffscreen, nativeMaterials);
        }
        return driver;
    }

    private void Awake() {
        // A snapshot that was already captured prepares the driver at load. Here errors are logged
        // rather than thrown, because Awake has no caller to handle them.
        if (captured) {
            try { Prepare(); }
            catch (Exception ex) { Debug.LogError("ECLIPSE_NATIVE_SNAPSHOT_FAILED " + ex); }
        }
    }
}

// Only native attack/mouth candidates establish a real airborne bypass.
// Death exposes every motion; both facts may coexist.
public static class AirTransitionRoles {
    /// <summary>
    /// Fills exempt, indexed by track.Bone, and returns whether any death motion contributes a
    /// track. Samples at or below 0.001 weight and bones outside BoneMask are ignored. Example: an
    /// attack sample of weight 0.5 with a track on bone 4 sets exempt[4]; a death sample sets no
    /// bone but returns true.
    /// </summary>
    public static bool Collect(IEnumerable<NativeMotionCandidate> chosen, bool[] exempt) {
        Array.Clear(exempt, 0, exempt.Length);
        bool terminal = false;
        foreach (var selected in chosen) {
            var motion = selected.Motion;
            foreach (var sample in motion.Samples) {
                if (sample.Weight <= .001f) continue;
                foreach (var track in sample.Clip.Tracks) {
                    if (motion.BoneMask != null && Array.IndexOf(motion.BoneMask, track.Bone) < 0) continue;
                    if (motion.Group == "death") terminal = true;
                    if (motion.Group == "attack" || motion.Group == "mouth") exempt[track.Bone] = true;
                }
            }
        }
        return terminal;
    }
}

// Exposes the exact displayed frame for a consumer-owned landing transition instead
// of exporting the framework's internal Pose type through the public ABI.
public sealed class GroundedLandingClock {
    /// <summary>
    /// Tracks the last grounded state so that only an air-to-ground edge starts a landing.
    /// </summary>
    private bool initialized, wasGrounded, landing;
    private double last, started;
    private long serial;
    public long Serial { get { return serial; } }
    public double Phase { get; private set; }

    /// <summary>
    /// A first call, time running backwards, or a gap above 0.25 s reinitializes the clock, and no
    /// landing starts on that frame even if grounded changed.
    /// </summary>
    public bool Observe(bool grounded, bool dead, double now, float duration) {
        if (!Limits.Finite(now) || !Limits.Finite(duration) || duration <= 0f) throw new ArgumentException("Landing clock");
        if (!initialized || now < last || now - last > .25) {
            initialized = true; wasGrounded = grounded; landing = false;
        } else if (!wasGrounded && grounded && !dead) {
            // Serial increments once per landing, so consumers can tell a new landing from a
            // continuing one.
            landing = true; started = now; serial++;
        }
        if (!grounded || dead) landing = false;
        wasGrounded = grounded; last = now;
        // Example: started at 10.0, duration 0.4, now 10.1 gives phase 0.25. At 10.4 the phase is
        // 1, and the call returns false while reporting Phase 1.
        Phase = landing ? Math.Max(0, (now - started) / duration) : 0;
        if (Phase >= 1) landing = false;
        return landing;
    }
}

// Bridges air without owning a pose timeline. The first finite bounded frame is
// immediately exact. Use AirTransitionRoles.Collect for split attack/mouth/death authority.
public sealed class AirPoseTransition {
    /// <summary>
    /// previous holds the last displayed pose, from is frozen at a state switch, and bypass marks
    /// bones that stay unblended for that blend.
    /// </summary>
    private Pose[] previous, from;
    private bool[] bypass;
    private bool initialized, air, blending;
    private double lastTime, changedAt;
    private float blendAmount;

    /// <summary>
    /// Reuses the bypass and amount from the latest Apply. The pose must be no longer than the
    /// arrays that Apply built.
    /// </summary>
    public void BlendUnderlying(Pose[] pose) {
        if (!blending) return;
        for (int i = 0; i < pose.Length; i++) {
            if (!bypass[i]) pose[i] = Pose.Blend(from[i], pose[i], blendAmount);
        }
    }

    public void Reset() { initialized = false; blending = false; }

    /// <summary>
    /// Lets the final displayed pose, rather than the pose Apply produced, become the start of the
    /// next switch.
    /// </summary>
    public void CaptureDisplayed(Pose[] pose) {
        if (!initialized) return;
        if (pose == null || pose.Length != previous.Length) throw new ArgumentException("Displayed pose size");
        Array.Copy(pose, previous, pose.Length);
    }

    public void Apply(Pose[] pose, bool airborne, double now, float seconds, bool[] exempt = null) {
        if (pose == null || !Limits.Finite(now) || !Limits.Finite(seconds) || seconds <= 0 ||
            (exempt != null && exempt.Length != pose.Length)) throw new ArgumentException("Air pose transition context");
        // The same reinitialization rule as the landing clock, plus a size change. The first frame
        // afterwards is output unblended.
        if (!initialized || previous.Length != pose.Length || now < lastTime || now - lastTime > .25) {
            previous = (Pose[])pose.Clone(); from = new Pose[pose.Length]; bypass = new bool[pose.Length];
            initialized = true; air = airborne; blending = false;
        } else if (air != airborne) {
            // Blends start from the displayed pose, so a switch back mid-blend continues from what
            // is on screen.
            Array.Copy(previous, from, pose.Length); Array.Clear(bypass, 0, bypass.Length); changedAt = now; air = airborne; blending = true;
        }
        if (blending) {
            float x = (float)Math.Max(0, Math.Min(1, (now - changedAt) / seconds));
            // Smoothstep easing. Example: seconds 0.2 with 0.05 elapsed gives a raw 0.25, which
            // eases to 0.15625; 0.1 elapsed gives 0.5.
            x = x * x * (3 - 2 * x); blendAmount = x;
            for (int i = 0; i < pose.Length; i++) {
                // OR-accumulated, so a bone exempted once in this blend stays bypassed until the
                // blend ends.
                bypass[i] |= exempt != null && exempt[i];
                if (!bypass[i]) pose[i] = Pose.Blend(from[i], pose[i], x);
            }
            if (now - changedAt >= seconds) blending = false;
        }
        Array.Copy(pose, previous, pose.Length); lastTime = now;
    }
}

internal static class AttachmentMatching {
    /// <summary>
    /// Requires finite components, q.Dot(q) within 0.001 of 1, and every scale axis larger than
    /// 1e-5 in magnitude.
    /// </summary>
    internal static bool Valid(V3 p, Q4 q, V3 s) {
        return Limits.Finite(p.X) && Limits.Finite(p.Y) && Limits.Finite(p.Z) &&
            Limits.Finite(q.X) && Limits.Finite(q.Y) && Limits.Finite(q.Z) &&
            Limits.Finite(q.W) && Math.Abs(q.Dot(q) - 1) < .001f &&
            Limits.Finite(s.X) && Limits.Finite(s.Y) && Limits.Finite(s.Z) &&
            Math.Abs(s.X) > 1e-5f && Math.Abs(s.Y) > 1e-5f && Math.Abs(s.Z) > 1e-5f;
    }

    internal static bool ScaleMatches(V3 a, V3 b) {
        // The tolerance is 0.1% of b, so the test is not symmetric. Example: b.X 2 accepts a.X up
        // to 2.002. If b.X is 0, only an exact match passes.
        return Math.Abs(a.X - b.X) <= Math.Abs(b.X) * .001f &&
            Math.Abs(a.Y - b.Y) <= Math.Abs(b.Y) * .001f &&
            Math.Abs(a.Z - b.Z) <= Math.Abs(b.Z) * .001f;
    }

    internal static int[] Unique(int[][] candidates) {
        // A row resolves only if it has exactly one candidate and no other row contains it.
        // Example: {{3},{3,4},{5}} gives [-1,-1,5].
        return candidates.Select(row => row.Length == 1 && candidates.Count(other => other.Contains(row[0])) == 1 ? row[0] : -1).ToArray();
    }
}

internal sealed class AuthorityOwnedTiming<T> : IDisposable where T : class, IDisposable {
    private object owner;

    public T Current { get; private set; }

    /// <summary>
    /// Keeps one T per motor. It is disposed when authority is lost, the motor changes or create is
    /// null, and rebuilt lazily afterwards.
    /// </summary>
    public void Update(object motor, bool hasAuthority, Func<T> create) {
        if (!hasAuthority || motor == null || create == null) {
            Dispose();
        } else {
            if (owner != motor) Dispose();
            if (Current == null) {
                Current = create();
                owner = motor;
            }
        }
    }

    public void Dispose() {
        // Fields are cleared before the value is disposed, so anything reached during disposal
        // sees no current value.
        var value = Current;
        Current = null;
        owner = null;
        if (value != null) value.Dispose();
    }
}

internal static class CrocoModelActor {
    public static CharacterBody Resolve(Component member) {
        if (member == null) return null;
        var model = member.GetComponentInParent<CharacterModel>();
        // Prefers the CharacterModel whose body still points its model locator here. Otherwise it
        // falls back to the body bound by AdvancedSkinModel.
        if (model != null && model.body != null && model.body.modelLocator != null && model.body.modelLocator.modelTransform == model.transform) return model.body;
        var advanced = member.GetComponentInParent<AdvancedSkinModel>();
        return advanced != null && advanced.AssociatedBody != null ? advanced.AssociatedBody : null;
    }
}

// Adapts a displayed Croco's native EntityState to the named-motion API.
public sealed class CrocoModelMotionSource : ISkinMotionSource, IDisposable {
    private readonly Animator animator;
    private readonly MotionBank bank;
    private CharacterBody actor;
    private CrocoStateMotionSource source;
    private bool disposed;
    private readonly bool observeLanding;

    public CrocoModelMotionSource(Animator animator, MotionBank bank) : this(animator, bank, false) { }
    public CrocoModelMotionSource(Animator animator, MotionBank bank, bool observeLanding) {
        if (animator == null) throw new ArgumentException("Missing model Animator");
        CrocoStateMotionSource.ValidateBank(bank);
        this.animator = animator;
        this.bank = bank;
        this.observeLanding = observeLanding;
    }

    public void Observe(List<NativeMotionCandidate> candidates, HashSet<string> replaceNativeClips) {
        if (disposed) return;
        var resolved = CrocoModelActor.Resolve(animator);
        // A changed actor discards the old source, so state never carries from one body to
        // another.
        if (resolved != actor) { source?.Dispose(); source = null; actor = resolved; }
        if (actor == null) return;
        if (source == null) {
            // Without a state machine no source is created, and the next Observe tries again.
            if (actor.GetComponents<EntityStateMachine>().Length == 0) return;
            source = new CrocoStateMotionSource(actor, bank, observeLanding);
        }
        source.Observe(candidates, replaceNativeClips);
    }

    public void Dispose() {
        if (disposed) return;
        disposed = true;
        source?.Dispose();
        source = null;
        actor = null;
    }
}

// Uses the displayed model's stable owner to move ordinary gait/attack output,
// including secondary one-shot cues.
public sealed class CrocoModelGaitTiming : ISkinMotionTiming, IDisposable, ISkinPresentationOffset {
    private readonly SkinnedMeshRenderer renderer;
    private readonly MotionBank bank;
    private readonly GaitCalibration calibration;
    private CharacterBody actor;
    private CharacterMotor motor;
    private CrocoGaitTiming timing;
    private bool disposed;

    public Vector3 LocalPresentationOffset {
        get { return disposed || timing == null ? Vector3.zero : timing.LocalPresentationOffset; }
    }
    public bool Restarted { get { return !disposed && timing != null && timing.Restarted; } }

    public void ResetPresentation() {
        if (timing != null) timing.ResetPresentation();
    }

    public CrocoModelGaitTiming(SkinnedMeshRenderer renderer, MotionBank bank, GaitCalibration calibration) {
        if (renderer == null || calibration == null) throw new ArgumentException("Missing model gait context");
        calibration.Validate(bank);
        this.renderer = renderer;
        this.bank = bank;
        this.calibration = calibration;
    }

    public void Retime(MotionLayer[] composed, IEnumerable<NativeMotionCandidate> observed) {
        if (disposed) return;
        var resolved = CrocoModelActor.Resolve(renderer);
        // Unity's bool conversion treats a destroyed body as missing.
        var actorMotor = resolved ? resolved.characterMotor : null;
        // A new actor or a swapped motor rebuilds the timing from scratch.
        if (resolved != actor || actorMotor != motor) {
            if (timing != null) timing.Dispose();
            timing = null;
            actor = resolved;
            motor = actorMotor;
        }
        // With no motor the timing is dropped, which makes the offset read as zero and Restarted
        // read as false.
        if (actor == null || !actor.characterMotor) {
            if (timing != null) timing.Dispose();
            timing = null;
            return;
        }
        if (timing == null) timing = new CrocoGaitTiming(actor, renderer.transform, bank, calibration);
        timing.Retime(composed, observed);
    }

    // Secondary one-shots are selected after the retimed inventory; ownership is
    // stable for the shared bank but provenance is still named here.
    public bool OwnsCues(MotionClip clip) { return !disposed && timing != null && timing.OwnsCues(clip); }
    /// <summary>
    /// Has no effect until a timing exists.
    /// </summary>
    public void AdvanceCues(Action<string> emit) { if (!disposed && timing != null) timing.AdvanceCues(emit); }

    public void Dispose() {
        if (disposed) return;
        disposed = true;
        if (timing != null) timing.Dispose();
        timing = null;
        actor = null;
    }
}

internal static class FabricSpring {
    // Circular clamp: do not amplify horizontal convection independently in x/z.
    internal static void Limit(ref float x, ref float z, float maximum) {
        // Scales both axes by one factor, which keeps direction. Example: x 3 and z 4 with maximum
        // 2.5 gives magnitude 5 and yields 1.5 and 2. A NaN magnitude fails the test and is left
        // unchanged.
        float magnitude = (float)Math.Sqrt(x * x + z * z);
        if (!(magnitude > maximum && magnitude > 0)) return;
        float scale = maximum / magnitude;
        x *= scale; z *= scale;
    }

    internal static void Gravity(float x, float y, float z, float bendDegrees, float strength,
                                 out float lateral, out float foreAft) {
        const float RadiansToDegrees = 57.295776f;
        // Converts each tilt away from straight down into degrees, relative to bendDegrees.
        // Example: x 1, y -1, bendDegrees 90, strength 1 gives lateral 45/90 = 0.5.
        float gain = RadiansToDegrees / bendDegrees * strength;
        lateral = (float)Math.Atan2(x, -y) * gain;
        foreAft = (float)Math.Atan2(-z, -y) * gain;
    }

    internal static void Step(ref float position, ref float speed, float target, float omega, float dt) {
        float initialError = position - target;
        // The target is held constant over the step; this is the linear coefficient of a
        // critically damped response.
        float forcedIntegral = (speed + omega * initialError) * dt;

        // Exact damped-oscillator propagation for both bounded impulses and steady inputs.
        float decay = (float)Math.Exp(-omega * dt);
        // Closed form, so it stays stable for any dt. Example: position 1, target 0, speed 0,
        // omega 10, dt 0.1 gives position 0.736 and speed -3.68.
        position = target + (initialError + forcedIntegral) * decay;
        speed = (speed - omega * forcedIntegral) * decay;
    }
}
}
