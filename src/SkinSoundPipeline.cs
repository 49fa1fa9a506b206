/*
 * Plays skin sound cues through a backend and handles the game's own sound events: mapped events
 * are replaced, and backends that can't be released right away are kept for retry. Profiles are
 * checked when the router is built, and a backend is handed to the cleanup pump if that setup
 * fails. A renderer lease hides a leaping Croco's fist effects and later restores them. Croco's
 * walk-cycle phase is driven by its real movement speed. Enumerator wrappers report when a nested
 * coroutine run finishes, or step by step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Audio;

namespace Eclipse.AdvancedSkins {
/// <summary>
/// Runs a callback once, and only if an enumerator and every enumerator it yields run to the end
/// without an exception and without being disposed early.
/// </summary>
public static class SkinApplyCompletion {
  /// <summary>
  /// Every wrapper in one run shares a single State, so a failure anywhere in the nesting cancels
  /// the outer callback.
  /// </summary>
  public static System.Collections.IEnumerator Observe(System.Collections.IEnumerator source,Action completed){if(source==null)throw new ArgumentNullException("source");return new Completion(source,completed,new SkinApplyCompletion.State());}
  sealed class State{public bool Failed;}
  sealed class Completion:System.Collections.IEnumerator,IDisposable{
    readonly System.Collections.IEnumerator source;readonly Action completed;readonly State state;
    Completion child;object current;bool disposed,finished;
    internal Completion(System.Collections.IEnumerator source,Action completed,State state){this.source=source;this.completed=completed;this.state=state;}
    public object Current{get{return current;}}
    public bool MoveNext(){
      if(disposed)return false;
      try{
        // A child is yielded as the current value, so the runner should have driven it to the end
        // before asking this wrapper for its next step. If that child hasn't finished, the whole
        // run counts as failed.
        if(child!=null){if(!child.finished)state.Failed=true;child.Dispose();child=null;}
        // Dispose runs before the callback, so the source is already released when completed
        // fires. Nested wrappers hold a null callback, so only the outermost one reports.
        if(!source.MoveNext()){finished=true;Dispose();if(!state.Failed&&completed!=null)completed();return false;}
        // A yielded enumerator is replaced by a wrapper of itself, so its finish or failure is
        // tracked through the shared state.
        current=source.Current;var nested=current as System.Collections.IEnumerator;if(nested!=null){child=new Completion(nested,null,state);current=child;}return true;
      }catch{state.Failed=true;Dispose();throw;}
    }
    public void Reset(){ throw new NotSupportedException(); }
    public void Dispose(){
      // Disposing before the source has ended marks the run as failed, which suppresses the
      // callback.
      if(disposed)return;disposed=true;if(!finished)state.Failed=true;
      try{if(child!=null)child.Dispose();}
      finally{child=null;current=null;if(source is IDisposable)((IDisposable)source).Dispose();}
    }
  }
}
/// <summary>
/// Calls an observer after every step, and again on disposal, across an enumerator and all the
/// enumerators it yields. Observer exceptions go to a failure handler and never break the run.
/// </summary>
public static class SkinApplyObservation {
  public static System.Collections.IEnumerator Observe(System.Collections.IEnumerator source,Action after,Action<Exception> failed){return new Observed(source,after,failed);}
  sealed class Observed:System.Collections.IEnumerator,IDisposable{
    readonly System.Collections.IEnumerator source;readonly Action after;readonly Action<Exception> failed;Observed nested;object current;bool disposed;
    public Observed(System.Collections.IEnumerator source,Action after,Action<Exception> failed){this.source=source;this.after=after;this.failed=failed;}
    /// <summary>
    /// Exceptions thrown by the failure handler itself are swallowed, so reporting can never throw.
    /// </summary>
    void Report(Exception ex){try{if(failed!=null)failed(ex);}catch{}}
    void Notify(){try{if(after!=null)after();}catch(Exception ex){Report(ex);}}
    public object Current{get{return current;}}
    /// <summary>
    /// A null source ends at once, and the after-callback still fires once through Dispose.
    /// </summary>
    public bool MoveNext(){
      if(disposed)return false;
      try{
        if(nested!=null){nested.Dispose();nested=null;}
        if(source==null||!source.MoveNext()){Dispose();return false;}
        // The observer fires before Current is read, so it sees the state that this step has just
        // produced.
        Notify();current=source.Current;var observed=current as System.Collections.IEnumerator;
        if(observed!=null){nested=new Observed(observed,after,failed);current=nested;}return true;
      }catch{try{Dispose();}catch(Exception ex){Report(ex);}throw;}
    }
    public void Reset(){ throw new NotSupportedException(); }
    /// <summary>
    /// The finally blocks keep the order fixed: the nested wrapper is released, then the source,
    /// and the final notification runs even if either disposal throws.
    /// </summary>
    public void Dispose(){
      if(disposed)return;disposed=true;
      try{if(nested!=null)nested.Dispose();}
      finally{nested=null;try{var d=source as IDisposable;if(d!=null)d.Dispose();}finally{current=null;Notify();}}
    }
  }
}
public abstract class SkinSoundAsset {}
public sealed class UnityClipSoundAsset:SkinSoundAsset {public AudioClip[] Clips;}
public sealed class WwiseEventSoundAsset:SkinSoundAsset {public string BankId;public string[] Events;}
public sealed class SkinAudioContextUnavailableException:Exception {public SkinAudioContextUnavailableException(string message):base(message){}}

public sealed class SkinSound {
  /// <summary>
  /// Defaults are a gain of 0.7, a cooldown of 0.15 s, an audible range of 3 to 60 and two voices
  /// at once. Validate enforces a gain of 0 to 1 and 1 to 4 voices.
  /// </summary>
  public string Id;public string Anchor;public string Provenance;public SkinSoundAsset Asset;public float Gain=.7f;public float Cooldown=.15f;
  public float MinDistance=3f;public float MaxDistance=60f;public bool Loop;public int MaxVoices=2;
}
public sealed class SkinSoundProfile {
  public readonly Dictionary<string,SkinSound> Cues=new Dictionary<string,SkinSound>();
  public readonly Dictionary<string,string> NativeEventReplacements=new Dictionary<string,string>();
  public readonly List<NativeSoundLoop> NativeLoops=new List<NativeSoundLoop>();
  /// <summary>
  /// Each cue must be stored under its own Id and have an anchor, a provenance and an asset. All
  /// numbers must be finite, and the maximum distance must be above the minimum. The first bad
  /// entry throws.
  /// </summary>
  public void Validate(){foreach(var c in Cues){var s=c.Value;if(s==null||c.Key!=s.Id||string.IsNullOrWhiteSpace(s.Anchor)||string.IsNullOrWhiteSpace(s.Provenance)||s.Asset==null||!Limits.Finite(s.Gain)||s.Gain<0||s.Gain>1||!Limits.Finite(s.Cooldown)||s.Cooldown<0||!Limits.Finite(s.MinDistance)||s.MinDistance<=0||!Limits.Finite(s.MaxDistance)||s.MaxDistance<=s.MinDistance||s.MaxVoices<1||s.MaxVoices>4)throw new ArgumentException("Invalid species sound "+c.Key);}
    // Replacements for the game's one-shot events must point at existing cues that are not loops.
    foreach(var p in NativeEventReplacements)if(!Cues.ContainsKey(p.Value)||Cues[p.Value].Loop)throw new ArgumentException("Missing/non-one-shot replacement cue "+p.Key);
    // Loop entries must name a cue that really loops, so one-shot and looping replacements never
    // mix.
    foreach(var l in NativeLoops)if(l==null||!Cues.ContainsKey(l.Cue)||!Cues[l.Cue].Loop)throw new ArgumentException("Loop replacement requires an explicit loop cue");
  }
}

public sealed class SkinAudioRouter:IDisposable {
  readonly SkinSoundProfile profile;readonly ISkinSoundBackend backend;readonly Func<string,Transform> anchor;readonly SoundGate gate=new SoundGate();readonly NativeSoundRouter native;double nativeNow;bool disposed;
  /// <summary>
  /// The profile and every cue are checked against this backend before any state is kept. If that
  /// fails, the backend goes to the cleanup pump instead of leaking, and the exception is rethrown.
  /// </summary>
  public SkinAudioRouter(SkinSoundProfile profile,ISkinSoundBackend backend,Func<string,Transform> anchor){if(profile==null||backend==null||anchor==null)throw new ArgumentNullException("Audio routing context");try {profile.Validate();foreach(var sound in profile.Cues.Values)backend.Validate(sound);native=new NativeSoundRouter(profile.NativeEventReplacements,profile.NativeLoops,id=>NativeCue(id,nativeNow),a=>((ISkinNativeSoundBackend)backend).StopNative(a));}catch{SkinAudioCleanupPump.Release(backend);throw;}this.profile=profile;this.backend=backend;this.anchor=anchor;}
  /// <summary>
  /// Only one-shot cues play here. Loops, missing cues, an unavailable backend or a destroyed
  /// anchor all give Unavailable without reaching the gate.
  /// </summary>
  SoundResult Cue(string id,double now)
  { SkinSound sound;if(!profile.Cues.TryGetValue(id,out sound)||sound.Loop||!backend.Available)return SoundResult.Unavailable;var target=anchor(sound.Anchor);if(!target)return SoundResult.Unavailable;return gate.Dispatch(id,now,sound.Cooldown,()=>backend.Play(sound,target));}
  public bool TryCue(string id,double now){return Cue(id,now)==SoundResult.Played;}
  /// <summary>
  /// Unlike Cue, loop cues are allowed here, because native loop replacements need them. A playing
  /// id is passed on only when the gate really played the sound, and is 0 in every other case.
  /// </summary>
  NativeSoundPlayback NativeCue(string id,double now){var be=backend as ISkinNativeSoundBackend;SkinSound sound;if(be==null||!backend.Available||!profile.Cues.TryGetValue(id,out sound))return new NativeSoundPlayback(SoundResult.Unavailable,0);var target=anchor(sound.Anchor);if(!target)return new NativeSoundPlayback(SoundResult.Unavailable,0);NativeSoundPlayback playback=default(NativeSoundPlayback);var result=gate.Dispatch(id,now,sound.Cooldown,()=>{playback=be.PlayNative(sound,target);return playback.Result;});return new NativeSoundPlayback(result,result==SoundResult.Played?playback.PlayingId:0);}
  /// <summary>
  /// nativeNow is stored before routing because the native router's callback reads it as the time
  /// for the cooldown gate.
  /// </summary>
  public NativeSoundDecision TryReplaceNative(string exactEvent,double now){nativeNow=now;return native.Route(exactEvent);}
  /// <summary>
  /// Call once per frame: the backend gets its optional tick, and native stops that failed before
  /// are tried again.
  /// </summary>
  public void Update(){(backend as ISkinSoundBackendUpdate)?.Update();native.RetryPendingStops();}
  /// <summary>
  /// Native sounds this router owns are stopped before the backend is disposed, because stopping
  /// them needs a live backend.
  /// </summary>
  public void Dispose(){if(disposed)return;native.StopOwned();backend.Dispose();gate.Reset();disposed=true;}
}

// Shared retirement pump for every species; an idle pump requires
// an explicit new registration from the next actual retained-object failure.
public sealed class SkinAudioCleanupPump:MonoBehaviour {
  static readonly RetryDisposalQueue pending=new RetryDisposalQueue();static SkinAudioCleanupPump instance;static bool quitting;
  /// <summary>
  /// A first cleanup is tried at once. A hidden, persistent pump object is created only when
  /// something is still held and the application is not quitting.
  /// </summary>
  public static void Release(IDisposable backend){
    pending.Add(backend);
    pending.Tick(Time.unscaledTime,ex=>Debug.LogError("ECLIPSE_AUDIO_CLEANUP_RETAINED "+ex));
    if(pending.Count>0&&!instance&&!quitting){
      try{
        var o=new GameObject("EclipseSpeciesAudioCleanup");
        o.hideFlags=HideFlags.HideInHierarchy;
        DontDestroyOnLoad(o);
        instance=o.AddComponent<SkinAudioCleanupPump>();
      }catch(Exception ex){Debug.LogError("ECLIPSE_AUDIO_CLEANUP_SCHEDULER_FAILED "+ex);}
    }
  }
  /// <summary>
  /// Cleanup is retried every frame on unscaled time. Once the queue is empty the pump destroys
  /// itself, and a later Release must create a new one.
  /// </summary>
  void Update(){pending.Tick(Time.unscaledTime,ex=>Debug.LogError("ECLIPSE_AUDIO_CLEANUP_RETRY "+ex));if(pending.Count==0){instance=null;Destroy(gameObject);}}
  /// <summary>
  /// Stops Release from creating new pump objects while the application shuts down.
  /// </summary>
  void OnApplicationQuit(){quitting=true;}
}

/// <summary>
/// Plays cue clips through a pool of pooled AudioSources that are routed to the given mixer group.
/// </summary>
public sealed class UnitySkinSoundBackend:ISkinSoundBackend,IDisposable {
  readonly AudioListener listener;readonly AudioMixerGroup mixer;readonly List<AudioSource> voices=new List<AudioSource>();readonly Dictionary<string,int> variant=new Dictionary<string,int>();readonly Dictionary<AudioSource,string> cueIds=new Dictionary<AudioSource,string>();
  public UnitySkinSoundBackend(AudioListener listener,AudioMixerGroup mixer){ if(!listener||!mixer)throw new SkinAudioContextUnavailableException("Explicit listener and game SFX routing required"); this.listener=listener;this.mixer=mixer; }
  public bool Available { get { return listener&&listener.isActiveAndEnabled&&mixer; } }
  public void Validate(SkinSound sound){var u=sound.Asset as UnityClipSoundAsset;if(u==null||u.Clips==null||u.Clips.Length==0||Array.Exists(u.Clips,c=>!c))throw new ArgumentException("Unity backend requires loaded clips: "+sound.Id);}
  /// <summary>
  /// Destroyed voices are dropped first. A cue already playing on MaxVoices sources returns
  /// Limited, and the first idle source is reused.
  /// </summary>
  public SoundResult Play(SkinSound s,Transform anchor){ if(!Available)return SoundResult.Unavailable; var clips=((UnityClipSoundAsset)s.Asset).Clips; voices.RemoveAll(v=>!v); int cueVoices=0;AudioSource free=null;foreach(var voice in voices){if(voice.isPlaying&&cueIds[voice]==s.Id)cueVoices++;if(!voice.isPlaying&&!free)free=voice;} if(cueVoices>=s.MaxVoices)return SoundResult.Limited;
        // The pool holds at most 8 sources. When all of them are busy and none is idle, the cue is
        // refused instead of adding a ninth.
        if(!free){if(voices.Count>=8)return SoundResult.Limited;free=new GameObject("EclipseSpeciesVoice").AddComponent<AudioSource>();free.playOnAwake=false;voices.Add(free);}
        // The source is moved to the anchor with full 3D blend and no doppler. The clips play in
        // rotation: with 3 clips the counter runs 0, 1, 2, 0, so every call plays the next clip.
        free.transform.SetParent(anchor,false);free.transform.localPosition=Vector3.zero;free.outputAudioMixerGroup=mixer;free.spatialBlend=1f;free.dopplerLevel=0f;free.rolloffMode=AudioRolloffMode.Logarithmic;free.minDistance=s.MinDistance;free.maxDistance=s.MaxDistance;free.volume=s.Gain;free.pitch=1f;free.loop=false; int n; variant.TryGetValue(s.Id,out n); free.clip=clips[n%clips.Length]; variant[s.Id]=(n+1)%clips.Length; cueIds[free]=s.Id; free.Play(); return SoundResult.Played; }
  /// <summary>
  /// Voices whose objects were already destroyed are skipped. The lists are cleared so a reused
  /// backend starts empty.
  /// </summary>
  public void Dispose(){foreach(var voice in voices)if(voice){voice.Stop();UnityEngine.Object.Destroy(voice.gameObject);}voices.Clear();cueIds.Clear();variant.Clear();}
}

// Owns every cosmetic renderer it hides and restores all of it on gameplay removal.
public sealed class CosmeticRendererLease:IDisposable {
  /// <summary>
  /// Maps each hidden renderer to the enabled state it had before the lease first touched it.
  /// </summary>
  readonly Dictionary<Renderer,bool> owned=new Dictionary<Renderer,bool>();
  /// <summary>
  /// Only the first Hide records a renderer's state, so hiding it again never overwrites the
  /// original with false. Inactive children are included.
  /// </summary>
  public void Hide(GameObject instance){ if(!instance)return; foreach(var r in instance.GetComponentsInChildren<Renderer>(true)){ if(!owned.ContainsKey(r))owned.Add(r,r.enabled);r.enabled=false; } }
  /// <summary>
  /// Renderers that were destroyed, or that something else has re-enabled meanwhile, are left as
  /// they are.
  /// </summary>
  public void Dispose(){ foreach(var kv in owned)if(kv.Key&&!kv.Key.enabled)kv.Key.enabled=kv.Value; owned.Clear(); }
}

// Verified Croco fields; enumerate every installed state machine and validate its concrete type.
public sealed class CrocoLeapCosmetics:ISkinEffectDriver,IDisposable {
  /// <summary>
  /// Reads the leap's fist-effect fields by reflection, public or not, once per type.
  /// </summary>
  static FieldInfo Field(string name){return typeof(EntityStates.Croco.BaseLeap).GetField(name,BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance);}
  readonly SkinnedMeshRenderer renderer;static readonly FieldInfo left=Field("leftFistEffectInstance"),right=Field("rightFistEffectInstance");
  /// <summary>
  /// Construction fails unless both fields exist and hold GameObjects, so Update can cast their
  /// values without checking the type.
  /// </summary>
  public CrocoLeapCosmetics(SkinnedMeshRenderer renderer){ if(!renderer||left==null||right==null||left.FieldType!=typeof(GameObject)||right.FieldType!=typeof(GameObject))throw new ArgumentException("Validated Croco leap effect fields required");this.renderer=renderer; }
  readonly CosmeticRendererLease lease=new CosmeticRendererLease();readonly HashSet<GameObject> previous=new HashSet<GameObject>();bool disposed;CharacterBody actor;EntityStateMachine[] machines;
  /// <summary>
  /// When the body resolved from the renderer changes, everything hidden for the old body is
  /// restored and its state machines are read again. Nothing happens until a body with a model
  /// transform exists.
  /// </summary>
  public void Update(){ if(disposed)return;var body=CrocoModelActor.Resolve(renderer);if(body!=actor){lease.Dispose();previous.Clear();actor=body;machines=actor?actor.GetComponents<EntityStateMachine>():null;}if(!actor||!actor.modelLocator||!actor.modelLocator.modelTransform||machines==null)return;var currentObjects=new HashSet<GameObject>();
    // Effects are collected only from machines currently in a leap state, and only if they are in
    // a valid scene and parented under this body's model.
    foreach(var machine in machines){ var state=machine?machine.state as EntityStates.Croco.BaseLeap:null; if(state==null)continue; foreach(var field in new[]{left,right}){ var g=field.GetValue(state) as GameObject; if(!g)continue; var scene=g.scene;if(scene.IsValid()&&g.transform.IsChildOf(actor.modelLocator.modelTransform))currentObjects.Add(g); } }
    // When the set of effects changes, for example when a leap ends, every renderer is restored
    // before the new set is taken on.
    if(!previous.SetEquals(currentObjects)){lease.Dispose();previous.Clear();foreach(var item in currentObjects)previous.Add(item);}
    // Hiding runs again every frame, so renderers of known effects that were turned back on are
    // turned off again.
    foreach(var g in currentObjects)lease.Hide(g); }
  public void Dispose(){ if(disposed)return;lease.Dispose();previous.Clear();machines=null;actor=null;disposed=true; }
}

/// <summary>
/// Drives Croco's gait clips from real movement: motor velocity becomes a cycle phase, which is
/// applied to calibrated clip samples, contact cues and an optional visual offset.
/// </summary>
public sealed class CrocoGaitTiming:ISkinMotionTiming,IDisposable,ISkinPresentationOffset {
  readonly CharacterMotor motor;readonly Transform space;readonly GaitCalibration calibration;bool warned;readonly GaitPresentationOffset presentation;
  public bool Restarted { get { return clock.Rephased; } }public void ResetPresentation(){ if(presentation!=null)presentation.Reset();clock.Reset();LocalPresentationOffset=Vector3.zero; }public Vector3 LocalPresentationOffset { get; private set; }
  readonly GaitCycleClock clock=new GaitCycleClock();readonly GaitContactSet contacts;bool audible;string contactClip;
  public CrocoGaitTiming(CharacterBody body,Transform meshSpace,MotionBank bank,GaitCalibration calibration){if(!body||!body.characterMotor||!meshSpace||calibration==null)throw new ArgumentException("Gait context");calibration.Validate(bank);motor=body.characterMotor;space=meshSpace;this.calibration=calibration;contacts=new GaitContactSet(calibration);if(calibration.Presentation!=null)presentation=new GaitPresentationOffset(calibration.Presentation);}
  /// <summary>
  /// If the calibration has no cycles-per-metre table, the clock advances by local displacement
  /// over the clip's travel. Otherwise it runs at a cadence chosen from planar speed, and speeds
  /// below 0.05 count as standing still. After a rephase, contacts advance silently so skipped
  /// contacts don't sound.
  /// </summary>
  public void Retime(MotionLayer[] composed,IEnumerable<NativeMotionCandidate> observed){if(!motor||!space){ResetPresentation();return;}var world=motor.velocity;var local=space.InverseTransformVector(world);var travel=calibration.EffectiveTravel(composed);clock.MaximumCyclesPerSecond=calibration.MaximumCyclesPerSecond;clock.RestartPhase=calibration.RestartPhase;double speed=Math.Sqrt(world.x*world.x+world.z*world.z);var phase=calibration.CyclesPerWorldMetre.Count==0?clock.Advance(new V3(local.x,local.y,0f),travel,Time.time,motor.isGrounded):clock.AdvanceAtRate(calibration.EffectiveCadence(composed,speed<.05?0:speed),Time.time,motor.isGrounded,calibration.Acceleration);audible=motor.isGrounded&&clock.CyclesPerSecond>0;contactClip=calibration.EffectiveContactClip(composed);if(clock.Rephased)contacts.Advance(contactClip,phase,false,_=>{});
    if (presentation!=null) {
      var m = motor.Motor; Vector3 input=motor.moveDirection; input.y=0f; Vector3 actual=m?m.BaseVelocity:Vector3.zero; actual.y=0f;
      // The offset is applied only on nearly flat ground (normal y above 0.96), not on a moving
      // body, and only while input and actual velocity are both non-zero and point roughly the
      // same way.
      bool supported = motor.hasEffectiveAuthority && motor.isGrounded && m && !m.AttachedRigidbody && motor.estimatedGroundNormal.y > 0.96f && input.sqrMagnitude>.01f && actual.sqrMagnitude>.01f && Vector3.Dot(input.normalized,actual.normalized)>.85f;
      // Up to a speed of 30 the full calibrated weight is used. Above that the weight falls with
      // speed, so at 60 it is halved.
      float trust = calibration.EffectivePresentationWeight(composed) * Mathf.Clamp01(30f/Mathf.Max(30f,actual.magnitude));
      var offset=presentation.Advance(Time.time,phase,new V3(motor.transform.position.x,motor.transform.position.y,motor.transform.position.z),new V3(actual.x,0,actual.z),trust,supported);
      LocalPresentationOffset=space.InverseTransformVector(new Vector3(offset.X,offset.Y,offset.Z));
    }
    // Distinct keeps a sample that is both composed and observed from being set twice. Only clips
    // with authored travel are overridden, and the rate-limit warning is logged once per instance.
    foreach(var sample in composed.SelectMany(l=>l.Samples).Concat(observed.SelectMany(c=>c.Motion.Samples)).Distinct()) if(calibration.TravelPerCycle.ContainsKey(sample.Clip.Id)) {sample.Time=phase;sample.KnownEntry=false;}if(clock.RateLimited&&!warned){warned=true;Debug.LogWarning("ECLIPSE_GAIT_RATE_LIMIT: extreme speed exceeds authored cadence; movement unchanged");}}
  public bool OwnsCues(MotionClip clip){return calibration.TravelPerCycle.ContainsKey(clip.Id);}
  /// <summary>
  /// Uses the clip and audibility from the last Retime, so this must be called after it each frame.
  /// </summary>
  public void AdvanceCues(Action<string> emit){contacts.Advance(contactClip,clock.Phase,audible,emit);}
  public void Dispose(){ResetPresentation();}
}
}
