/*
 * Plays a skin's sound cues through an exchangeable backend and can stand in for native sound
 * events. SkinSoundProfile holds cues plus native one-shot and loop mappings and validates them.
 * SkinAudioRouter checks both profile and backend on construction. Cue and NativeCue then resolve
 * a cue's anchor transform and dispatch through a SoundGate keyed by cue ID with the cue's
 * cooldown, while a NativeSoundRouter decides per native event. A backend whose router failed to
 * build goes to SkinAudioCleanupPump, which retries its disposal each frame until none remain.
 * UnitySkinSoundBackend plays clips on a pool of at most eight AudioSources.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Audio;

namespace Eclipse.AdvancedSkins {
    public abstract class SkinSoundAsset {}
    public sealed class UnityClipSoundAsset : SkinSoundAsset {
        public AudioClip[] Clips;
    }
    public sealed class WwiseEventSoundAsset : SkinSoundAsset {
        public string BankId;
        public string[] Events;
    }
    public sealed class SkinAudioContextUnavailableException : Exception {
        public SkinAudioContextUnavailableException(string message) : base(message) {}
    }
    public sealed class SkinSound {
        public string Id;
        public string Anchor;
        public string Provenance;
        public SkinSoundAsset Asset;
        /// <summary>
        /// Defaults pass Validate: gain within 0 to 1, a nonnegative cooldown, 0 &lt; MinDistance
        /// &lt; MaxDistance, and 1 to 4 voices.
        /// </summary>
        public float Gain = 0.7f, Cooldown = 0.15f, MinDistance = 3f,
                     MaxDistance = 60f;
        public int MaxVoices = 2;
        public bool Loop;
    }
    public sealed class SkinSoundProfile {
        public readonly System.Collections.Generic.Dictionary<string, SkinSound> Cues =
            new System.Collections.Generic.Dictionary<string, SkinSound>();
        public readonly System.Collections.Generic.Dictionary<string, string>
            NativeEventReplacements = new System.Collections.Generic.Dictionary<string, string>();
        public readonly System.Collections.Generic.List<NativeSoundLoop>
            NativeLoops = new System.Collections.Generic.List<NativeSoundLoop>();
        /// <summary>
        /// Each cue must be stored under its own Id; one-shot replacements must name non-loop cues,
        /// and loop pairs must name loop cues.
        /// </summary>
        public void Validate() {
            foreach (var entry in Cues) {
                var s = entry.Value;
                if (s == null || entry.Key != s.Id || string.IsNullOrWhiteSpace(s.Anchor) ||
                    string.IsNullOrWhiteSpace(s.Provenance) || s.Asset == null ||
                    !Limits.Finite(s.Gain) || s.Gain < 0 || s.Gain > 1 ||
                    !Limits.Finite(s.Cooldown) || s.Cooldown < 0 ||
                    !Limits.Finite(s.MinDistance) || s.MinDistance <= 0 ||
                    !Limits.Finite(s.MaxDistance) || s.MaxDistance <= s.MinDistance ||
                    s.MaxVoices < 1 || s.MaxVoices > 4)
                    throw new ArgumentException("Invalid species sound " + entry.Key);
            }
            foreach (var entry in NativeEventReplacements)
                if (!Cues.ContainsKey(entry.Value) || Cues[entry.Value].Loop)
                    throw new ArgumentException("Missing/non-one-shot replacement cue " + entry.Key);
            foreach (var loop in NativeLoops) {
                if (loop == null || !Cues.ContainsKey(loop.Cue) || !Cues[loop.Cue].Loop)
                    throw new ArgumentException("Loop replacement requires an explicit loop cue");
            }
        }
    }
    public sealed class SkinAudioRouter : IDisposable {
        readonly SkinSoundProfile profile;
        readonly ISkinSoundBackend backend;
        readonly Func<string, Transform> anchor;
        readonly NativeSoundRouter native;
        double nativeNow;
        bool disposed;
        readonly SoundGate gate = new SoundGate();
        public SkinAudioRouter(SkinSoundProfile profile, ISkinSoundBackend backend,
                               Func<string, Transform> anchor) {
            if (profile == null || backend == null || anchor == null)
                throw new ArgumentNullException("Audio routing context");
            try {
                profile.Validate();
                foreach (var sound in profile.Cues.Values) backend.Validate(sound);
                // Route passes only the cue ID, so the play delegate reads nativeNow, which
                // TryReplaceNative sets just before routing. IDs reach the stop delegate only
                // after NativeCue played them, which requires the backend to be an
                // ISkinNativeSoundBackend, so the cast matches.
                native = new NativeSoundRouter(profile.NativeEventReplacements,
                    profile.NativeLoops, id => NativeCue(id, nativeNow),
                    id => ((ISkinNativeSoundBackend)backend).StopNative(id));
            }
            catch {
                // On any failure the backend goes to the cleanup pump and the exception is
                // rethrown; no router exists afterwards, so nothing else will dispose that
                // backend.
                SkinAudioCleanupPump.Release(backend);
                throw;
            }
            this.profile = profile; this.backend = backend; this.anchor = anchor;
        }
        SoundResult Cue(string id, double now) {
            // Loop cues are refused here, so TryCue only ever starts one-shots; a missing anchor
            // also yields Unavailable.
            if (!profile.Cues.TryGetValue(id, out var sound) || sound.Loop ||
                !backend.Available) return SoundResult.Unavailable;
            var target = anchor(sound.Anchor);
            if (!target) return SoundResult.Unavailable;
            return gate.Dispatch(id, now, sound.Cooldown, () => backend.Play(sound, target));
        }
        public bool TryCue(string id, double now) {
            return Cue(id, now) == SoundResult.Played;
        }
        NativeSoundPlayback NativeCue(string id, double now) {
            if (!(backend is ISkinNativeSoundBackend nativeBackend) || !backend.Available ||
                !profile.Cues.TryGetValue(id, out var sound))
                return new NativeSoundPlayback(SoundResult.Unavailable, 0);
            var target = anchor(sound.Anchor);
            if (!target) return new NativeSoundPlayback(SoundResult.Unavailable, 0);
            // The gate returns only a result, so the playing ID is captured inside the lambda and
            // kept only when the result is Played, otherwise 0.
            var captured = default(NativeSoundPlayback);
            var result = gate.Dispatch(id, now, sound.Cooldown,
                () => { captured = nativeBackend.PlayNative(sound, target); return captured.Result; });
            return new NativeSoundPlayback(result,
                result == SoundResult.Played ? captured.PlayingId : 0);
        }
        public NativeSoundDecision TryReplaceNative(string exactEvent, double now) {
            nativeNow = now;
            return native.Route(exactEvent);
        }
        public void Update() {
            (backend as ISkinSoundBackendUpdate)?.Update();
            native.RetryPendingStops();
        }
        /// <summary>
        /// Owned loop IDs are queued and stopped through the backend before the backend itself is
        /// disposed; disposed prevents a second run.
        /// </summary>
        public void Dispose() {
            if (disposed) return;
            native.StopOwned();
            backend.Dispose();
            gate.Reset();
            disposed = true;
        }
    }
    public sealed class SkinAudioCleanupPump : MonoBehaviour {
        static readonly RetryDisposalQueue pending = new RetryDisposalQueue();
        static SkinAudioCleanupPump instance;
        static bool quitting;
        public static void Release(IDisposable backend) {
            // Each release tries disposal once at once; the pump object is created only if
            // something is still pending, none exists and the application is not quitting.
            pending.Add(backend);
            pending.Tick(Time.unscaledTime,
                ex => Debug.LogError("ECLIPSE_AUDIO_CLEANUP_RETAINED " + ex));
            if (pending.Count > 0 && !instance && !quitting) {
                try {
                    var host = new GameObject("EclipseSpeciesAudioCleanup");
                    host.hideFlags = HideFlags.HideInHierarchy;
                    // Persists across scene loads, so pending disposals keep being ticked after a
                    // scene change.
                    DontDestroyOnLoad(host);
                    instance = host.AddComponent<SkinAudioCleanupPump>();
                }
                catch (Exception ex) {
                    Debug.LogError("ECLIPSE_AUDIO_CLEANUP_SCHEDULER_FAILED " + ex);
                }
            }
        }
        void Update() {
            pending.Tick(Time.unscaledTime, ex => Debug.LogError("ECLIPSE_AUDIO_CLEANUP_RETRY " + ex));
            // The pump destroys itself once the queue is empty; the next Release creates a new one
            // if needed.
            if (pending.Count == 0) { instance = null; Destroy(gameObject); }
        }
        void OnApplicationQuit() { quitting = true; }
    }
    public sealed class UnitySkinSoundBackend : ISkinSoundBackend {
        readonly AudioListener listener;
        readonly AudioMixerGroup mixer;
        readonly System.Collections.Generic.List<AudioSource> voices = new System.Collections.Generic.List<AudioSource>();
        readonly System.Collections.Generic.Dictionary<string, int> variant =
            new System.Collections.Generic.Dictionary<string, int>();
        readonly System.Collections.Generic.Dictionary<AudioSource, string> cueIds =
            new System.Collections.Generic.Dictionary<AudioSource, string>();
        public UnitySkinSoundBackend(AudioListener listener, AudioMixerGroup mixer) {
            if (!listener || !mixer)
                throw new SkinAudioContextUnavailableException("Explicit listener and game SFX routing required");
            this.listener = listener; this.mixer = mixer;
        }
        public bool Available {
            get {
                return listener && listener.isActiveAndEnabled && mixer != null;
            }
        }
        public void Validate(SkinSound sound) {
            // Rejects null or destroyed clips, so Play can index Clips without further checks.
            if (!(sound.Asset is UnityClipSoundAsset a) || a.Clips == null || a.Clips.Length == 0 ||
                Array.Exists(a.Clips, c => !c))
                throw new ArgumentException("Unity backend requires loaded clips: " + sound.Id);
        }
        public SoundResult Play(SkinSound s, Transform anchor) {
            if (!Available) return SoundResult.Unavailable;
            var clips = ((UnityClipSoundAsset)s.Asset).Clips;
            // Sources are parented to their anchors and are destroyed with them, so dead entries
            // are dropped before counting.
            voices.RemoveAll(v => !v);
            int active = 0; AudioSource free = null;
            // One pass counts playing sources of this cue and picks the first idle one; e.g. with
            // MaxVoices 2 and two of this cue playing, the result is Limited even if a source is
            // idle.
            foreach (var v in voices) { if (v.isPlaying && cueIds[v] == s.Id) active++; if (!v.isPlaying && !free) free = v; }
            if (active >= s.MaxVoices) return SoundResult.Limited;
            if (free == null) {
                // Eight sources at most across all cues; with eight existing and all busy, the
                // request is Limited.
                if (voices.Count >= 8) return SoundResult.Limited;
                free = new GameObject("EclipseSpeciesVoice").AddComponent<AudioSource>();
                free.playOnAwake = false;
                voices.Add(free);
            }
            free.transform.SetParent(anchor, false);
            free.transform.localPosition = Vector3.zero;
            free.outputAudioMixerGroup = mixer; free.spatialBlend = 1f; free.dopplerLevel = 0;
            free.rolloffMode = AudioRolloffMode.Logarithmic; free.minDistance = s.MinDistance;
            free.maxDistance = s.MaxDistance; free.volume = s.Gain; free.pitch = 1f;
            free.loop = false;
            // Clips rotate per cue, and a missing entry reads as 0, so with three clips successive
            // plays use 0, 1, 2, 0.
            variant.TryGetValue(s.Id, out int n);
            free.clip = clips[n % clips.Length];
            variant[s.Id] = (n + 1) % clips.Length;
            // Records the cue this source plays, which the per-cue count in the scan above reads.
            cueIds[free] = s.Id;
            free.Play();
            return SoundResult.Played;
        }
        public void Dispose() {
            // Already destroyed sources are skipped; live ones are stopped and their GameObjects
            // destroyed.
            foreach (var v in voices) if (v) { v.Stop(); UnityEngine.Object.Destroy(v.gameObject); }
            voices.Clear(); cueIds.Clear(); variant.Clear();
        }
    }
}
