// A skin mod's own sound backend, as a mod hands one in: it plays nothing and records what the
// router asked of it. Dispose can be made to fail a number of times.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Eclipse.AdvancedSkins.Tests {
    public sealed class RecordingBackend : ISkinNativeSoundBackend {
        public readonly List<string> Played = new List<string>();
        public readonly List<uint> Stopped = new List<uint>();
        public int FailDisposals, Disposals;
        uint next;
        public bool Available { get { return true; } }
        public void Validate(SkinSound sound) { }
        public SoundResult Play(SkinSound sound, Transform anchor) { Played.Add(sound.Id + "@" + anchor.name); return SoundResult.Played; }
        public NativeSoundPlayback PlayNative(SkinSound sound, Transform anchor) { Played.Add(sound.Id + "@" + anchor.name); return new NativeSoundPlayback(SoundResult.Played, ++next); }
        public bool StopNative(uint playingId) { Stopped.Add(playingId); return true; }
        public void Dispose() { Disposals++; if (Disposals <= FailDisposals) throw new InvalidOperationException("voice still held"); }

        public static SkinSoundProfile Profile(params string[] cues) {
            var profile = new SkinSoundProfile();
            foreach (var cue in cues)
                profile.Cues.Add(cue, new SkinSound { Id = cue, Anchor = "foot", Provenance = "test", Loop = cue.StartsWith("loop"), Asset = new UnityClipSoundAsset { Clips = new[] { AudioClip.Create(cue, 4410, 1, 44100, false) } } });
            return profile;
        }
    }
}
