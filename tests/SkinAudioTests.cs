// Skin audio, built by the definition's CreateAudio on the applied rig.
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;
using static Eclipse.AdvancedSkins.Tests.Host;

namespace Eclipse.AdvancedSkins.Tests {
    public class SkinAudioTests {
        static Host Start(AdvancedSkinDefinition definition) {
            var host = Host.Start(definition, false);
            // One frame runs before the host is handed back, so the tests act on a rig that has
            // already been updated once.
            Frame.Step();
            return host;
        }

        [Fact]
        public void CuePlaysAudioSourceOnAnchorWithCooldownAndVoiceCap() {
            var walk = Clip("walk", true, 1, P(0, 0, 1));
            walk.Cues = new[] { new Cue { Phase = 0.5f, Sound = "step" } };
            var bank = Bank(walk);
            bank.Bindings = new[] { new MotionBinding { NativeClip = "Walk", Clip = "walk", Group = "base" } };
            var profile = RecordingBackend.Profile("step");
            var sound = profile.Cues["step"];
            // MaxVoices 1 makes a second cue wait until the first voice stops playing.
            sound.Gain = 0.4f; sound.MinDistance = 2; sound.MaxDistance = 30; sound.MaxVoices = 1;
            SkinAudioRouter router = null;
            var definition = Definition(bank);
            var listener = new GameObject("Camera").AddComponent<AudioListener>();
            // The factory stores the router in a local, so the test can call TryCue on it
            // directly.
            definition.CreateAudio = anchor => router = new SkinAudioRouter(profile, new UnitySkinSoundBackend(listener, new AudioMixerGroup("SFX")), anchor);
            using (var host = Start(definition)) {
                host.Play(0, "Walk", 0.4f);
                Frame.Step(0.02f);
                // Moving the walk from 0.4 to 0.6 crosses the cue at phase 0.5, which fires step
                // once.
                host.Play(0, "Walk", 0.6f);
                Frame.Step(0.02f);
                var source = host.Bone("foot").GetComponentsInChildren<AudioSource>(true).Single();
                Assert.True(source.isPlaying);
                // The AudioSource takes its volume, min distance and max distance from the sound's
                // Gain, MinDistance and MaxDistance.
                Assert.Equal(new[] { 0.4f, 2f, 30f }, new[] { source.volume, source.minDistance, source.maxDistance });
                // The source sits exactly on the foot anchor, at zero local offset.
                Assert.Equal(Vector3.zero, source.transform.localPosition);

                // Within the cooldown, then while the one allowed voice still plays its 0.1 s clip.
                Assert.False(router.TryCue("step", Time.unscaledTime));
                sound.Cooldown = 0;
                // Cooldown is now 0, yet a time one second later is still refused: the clip lasts
                // 4410 samples at 44100 Hz, 0.1 s, and no 0.1 s frame has passed.
                Assert.False(router.TryCue("step", Time.unscaledTime + 1));
                Frame.Step(0.2f);
                // A 0.2 s frame lets the 0.1 s clip finish and frees the single voice.
                Assert.True(router.TryCue("step", Time.unscaledTime + 2));
            }
        }

        [Fact]
        public void GameSoundEventsRouteOneShotsAndLoopsThroughNativeBackend() {
            var profile = RecordingBackend.Profile("step", "loop_hiss");
            profile.NativeEventReplacements.Add("Play_step", "step");
            profile.NativeLoops.Add(new NativeSoundLoop { StartEvent = "Play_hiss", StopEvent = "Stop_hiss", Cue = "loop_hiss" });
            var backend = new RecordingBackend();
            var definition = Definition(Bank());
            definition.CreateAudio = anchor => new SkinAudioRouter(profile, backend, anchor);
            using (var host = Start(definition)) {
                var driver = host.Driver;
                var oneShot = driver.TryReplaceNativeSound("Play_step");
                Assert.True(oneShot.SuppressNative);
                // Events absent from the profile return a result with SuppressNative false,
                // leaving the game's sound to play.
                Assert.False(driver.TryReplaceNativeSound("Play_other").SuppressNative);
                var loop = driver.TryReplaceNativeSound("Play_hiss");
                Assert.True(loop.SuppressNative);
                // The stop event is not suppressed, but it stops the loop under the playing id the
                // loop start received.
                Assert.False(driver.TryReplaceNativeSound("Stop_hiss").SuppressNative);
                // Both the one-shot and the loop play on the foot anchor taken from the profile's
                // cues.
                Assert.Equal(new[] { "step@foot", "loop_hiss@foot" }, backend.Played);
                Assert.Equal(new[] { loop.PlayingId }, backend.Stopped);
            }
        }

        [Fact]
        public void FailedBackendDisposalIsRetriedByCleanupPump() {
            // FailDisposals 2 makes the first two Dispose calls throw, so only the third succeeds.
            var backend = new RecordingBackend { FailDisposals = 2 };
            var definition = Definition(Bank());
            definition.CreateAudio = anchor => new SkinAudioRouter(RecordingBackend.Profile("step"), backend, anchor);
            using (var host = Start(definition)) {
                host.Apply(0);
                // Switching to the native skin disposes the backend at once. That first attempt
                // fails and the backend is held for retry.
                Assert.Equal(1, backend.Disposals);
                Frame.Steps(70, 0.1f);
                // Within seven seconds of frames the pump tries twice more, stopping after the
                // third call succeeds.
                Assert.Equal(3, backend.Disposals);
                Assert.Single(host.Logs, l => l.StartsWith("ECLIPSE_AUDIO_CLEANUP_RETAINED"));
                // The held backend is logged once as retained and once as retried, not on every
                // frame.
                Assert.Single(host.Logs, l => l.StartsWith("ECLIPSE_AUDIO_CLEANUP_RETRY"));
            }
        }
    }
}
