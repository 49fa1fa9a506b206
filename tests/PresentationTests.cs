// Skin presentation, committed by the game's skin apply.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Xunit;

namespace Eclipse.AdvancedSkins.Tests {
    public class PresentationTests {
        /// <summary>A skin mod's own cue-effect driver: it records what it is asked.</summary>
        sealed class CueEffects : ISkinCueEffectDriver {
            public readonly List<string> Cues = new List<string>();
            public bool Disposed;
            public void Cue(string cue) { Cues.Add(cue); }
            public void Update() { }
            public void Dispose() { Disposed = true; }
        }

        /// <summary>
        /// Each test skin gets its own mesh and a single material named after it, so skins can be
        /// told apart by name.
        /// </summary>
        static SkinDef Skin(string name) { return new SkinDef { name = name, mesh = new Mesh(), materials = new[] { new Material(name) } }; }

        [Fact]
        public void AppliedSkinGetsPresentationAndAnotherSkinClearsIt() {
            using (var host = new Host()) {
                var skin = Skin("lizard");
                // The lizard skin is the one selected by Apply(1); the plain skin is selected by
                // Apply(2) and has no presentation registered.
                host.BuildModel(false, skin, Skin("plain"));
                var bridge = host.Own(new NativeSkinPresentationBridge());
                var backend = new RecordingBackend();
                var effects = new CueEffects();
                var profile = RecordingBackend.Profile("step");
                profile.NativeEventReplacements.Add("Play_step", "step");
                // The definition takes an id, an audio factory and an effects factory, and both
                // factories receive the model. Here every cue anchor resolves to the model's own
                // transform.
                bridge.Register(skin, new NativeSkinPresentationDefinition("lizard", model => new SkinAudioRouter(profile, backend, name => model.transform), model => effects));
                host.Apply(1);
                var presentation = host.Model.GetComponent<NativeSkinPresentation>();
                Assert.Equal("lizard", presentation.Id);
                // The effects driver never sees this TryCue, which goes to the audio router; the
                // backend records it as the first play.
                Assert.True(presentation.TryCue("step"));
                presentation.PlayEffect("burst");
                Assert.Equal(new[] { "burst" }, effects.Cues);
                // Play_other has no entry in NativeEventReplacements, so the game's own sound is
                // left alone.
                Assert.False(presentation.TryReplaceNative("Play_other").SuppressNative);
                Frame.Step(0.2f);
                // After a 0.2 s frame, Play_step maps to the step cue and suppresses the native
                // sound. The backend now holds two plays: the direct cue and this replacement.
                Assert.True(presentation.TryReplaceNative("Play_step").SuppressNative);
                Assert.Equal(2, backend.Played.Count);

                host.Apply(2);
                // Applying a skin without a presentation clears the component instead of removing
                // it, so the same reference reports a null Id.
                Assert.Null(presentation.Id);
                Assert.True(effects.Disposed);
                // The swap disposes both the effects driver and the router's backend exactly once,
                // and later cues fail.
                Assert.Equal(1, backend.Disposals);
                Assert.False(presentation.TryCue("step"));
            }
        }

        [Fact]
        public void StaleCommitIsIgnoredAndUnavailableAudioRetriesTenTimes() {
            using (var host = new Host()) {
                var first = Skin("first"); var second = Skin("second");
                host.BuildModel(false, first, second);
                var bridge = host.Own(new NativeSkinPresentationBridge());
                int firstBuilt = 0, attempts = 0;
                bridge.Register(first, new NativeSkinPresentationDefinition("first", null, model => { firstBuilt++; return new CueEffects(); }));
                bridge.Register(second, new NativeSkinPresentationDefinition("second", model => { attempts++; throw new SkinAudioContextUnavailableException("no listener"); }, null));
                // Both applies happen before any frame runs, so only the second is expected to
                // take effect and the first skin's effects factory is never called.
                host.Skins.ApplySkin(1);
                host.Skins.ApplySkin(2);
                Frame.Step(0.1f);
                var presentation = host.Model.GetComponent<NativeSkinPresentation>();
                // The presentation commits with the id "second" even though its audio factory
                // keeps throwing SkinAudioContextUnavailableException.
                Assert.Equal("second", presentation.Id);
                Assert.Equal(0, firstBuilt);
                Frame.Steps(12, 0.1f);
                Assert.Equal(3, attempts);
                Frame.Steps(100, 0.1f);
                // After 100 more frames the count stops at ten attempts; the unavailable audio is
                // not retried forever.
                Assert.Equal(10, attempts);
                // A skin can be registered once; a second definition for it is rejected even with
                // a different id.
                Assert.Throws<ArgumentException>(() => bridge.Register(first, new NativeSkinPresentationDefinition("again", null, model => null)));
            }
        }
    }
}
