// State motion (CrocoModelMotionSource over CrocoStateMotionSource) and leap
// cosmetics, both made by the definition's factories on the applied rig.
using System;
using EntityStates;
using EntityStates.Croco;
using RoR2;
using UnityEngine;
using Xunit;
using static Eclipse.AdvancedSkins.Tests.Host;

namespace Eclipse.AdvancedSkins.Tests {
    public class StateMotionTests {
        sealed class Bite : EntityState { }

        [Fact]
        public void MachineStateDrivesBoundClipAndLandingPlaysUntilPhaseOne() {
            // bite moves the body from x 0 to 1 and cues chomp at phase 0. land lifts the hip from
            // y 0 to 1 over 0.45 s.
            var bite = Clip("bite", false, 1, P(0, 0, 1), P(1, 0, 1));
            bite.Cues = new[] { new Cue { Phase = 0, Sound = "chomp" } };
            var land = Clip("land", false, 2, P(0.2f, 0, 0), P(0.2f, 1, 0)); land.Duration = 0.45f;
            var bank = Bank(bite, land);
            // The first binding follows the Weapon state machine's state. The second maps the
            // animator's own clip into the same attack group at priority 1.
            bank.Bindings = new[] {
                new MotionBinding { NativeClip = "Bite", Layer = "Weapon", Clip = "bite", Group = "attack" },
                new MotionBinding { NativeClip = "BiteAnim", Clip = "bite", Group = "attack", Priority = 1 },
                new MotionBinding { NativeClip = "Land", Clip = "land", Group = "land" } };
            var backend = new RecordingBackend();
            var definition = Definition(bank);
            // The motion source wraps the animator, and the Weapon machine added below is expected
            // to reach the bite binding.
            definition.CreateMotionSource = (animator, motion) => new CrocoModelMotionSource(animator, motion, true);
            definition.CreateAudio = anchor => new SkinAudioRouter(RecordingBackend.Profile("chomp"), backend, anchor);
            using (var host = Host.Start(definition)) {
                var machine = host.BodyObject.AddComponent<EntityStateMachine>();
                machine.customName = "Weapon";
                // The animator's own copy, on top at 0.9, is dropped for the state's clip at age 0.3.
                host.Play(0, "BiteAnim", 0.9f);
                machine.state = new Bite { fixedAge = 0.3f };
                Frame.Steps(3, 0.1f);
                Assert.Equal(0.3f, host.Bone("body").localPosition.x, 4);
                // The chomp cue at phase 0 fires once across the three frames of the same state.
                Assert.Equal(new[] { "chomp@foot" }, backend.Played);
                machine.state = new Bite();
                Frame.Step(0.1f);
                // A new Bite instance counts as a fresh entry, so phase 0 passes again and chomp
                // plays a second time.
                Assert.Equal(2, backend.Played.Count);

                var motor = host.Body.characterMotor;
                motor.isGrounded = false;
                Frame.Step(0.1f);
                // One airborne frame followed by grounding starts the land clip.
                motor.isGrounded = true;
                var shown = new float[6];
                for (int i = 0; i < 6; i++) { Frame.Step(0.1f); shown[i] = host.Bone("hip").localPosition.y; }
                // Over the 0.45 s land clip, the hip at 0.1 to 0.4 s is t/0.45 (0.222 … 0.889). At
                // 0.5 s the phase is past one, so landing ends and the hip returns to rest.
                var expected = new[] { 0f, 0.222f, 0.444f, 0.667f, 0.889f, 0f };
                for (int i = 0; i < 6; i++) Assert.Equal(expected[i], shown[i], 2);
            }
        }

        [Fact]
        public void ValidateBankRejectsUnknownBoundClip() {
            var bank = Bank();
            bank.Bindings = new[] { new MotionBinding { NativeClip = "Bite", Layer = "Weapon", Clip = "missing" } };
            Assert.Throws<ArgumentException>(() => CrocoStateMotionSource.ValidateBank(bank));
            // ValidateBank rejects a binding that names a clip missing from the bank, and rejects
            // a null bank.
            Assert.Throws<ArgumentException>(() => CrocoStateMotionSource.ValidateBank(null));
        }

        [Fact]
        public void LeapHidesFistEffectsUntilLeapEndsOrDriverStops() {
            var definition = Definition(Bank());
            definition.CreateEffects = renderer => new CrocoLeapCosmetics(renderer);
            using (var host = new Host()) {
                var skin = host.Register(definition);
                host.BuildModel(true, skin);
                var machine = host.SpawnBody().gameObject.AddComponent<EntityStateMachine>();
                host.Apply(1);
                Func<Renderer> fist = () => {
                    // Each fist effect is a renderer parented under the native bone 1, like a fist
                    // effect carried by the native rig.
                    var effect = new GameObject("FistEffect"); effect.transform.SetParent(host.NativeBones[1], false);
                    return effect.AddComponent<Renderer>();
                };
                Renderer left = fist(), right = fist();
                machine.state = new BaseLeap { leftFistEffectInstance = left.gameObject, rightFistEffectInstance = right.gameObject };
                Frame.Step();
                Assert.False(left.enabled || right.enabled);
                left.enabled = true;
                Frame.Step();
                // Re-enabling a fist during the leap is undone on the next frame, so the hiding is
                // reapplied each frame, not only once.
                Assert.False(left.enabled);
                machine.state = new EntityState();
                Frame.Step();
                // Leaving the leap state enables both renderers again.
                Assert.True(left.enabled && right.enabled);

                // A leap with only a left fist effect hides just that one.
                machine.state = new BaseLeap { leftFistEffectInstance = left.gameObject };
                Frame.Step();
                Assert.False(left.enabled);
                host.Apply(0);
                // Applying the native skin stops the driver, and the hidden fist comes back
                // without the leap ending.
                Assert.True(left.enabled);
            }
        }
    }
}
