// Rig motion. The animator's clips map through the bank's bindings onto the rig bones.
using UnityEngine;
using Xunit;
using static Eclipse.AdvancedSkins.Tests.Host;

namespace Eclipse.AdvancedSkins.Tests {
    public class RigMotionTests {
        /// <summary>
        /// By default a binding applies to any animator layer ("*") and sits in the "base" group.
        /// </summary>
        static MotionBinding Bind(string native, string clip, string layer = "*", string group = "base") {
            return new MotionBinding { NativeClip = native, Clip = clip, Layer = layer, Group = group };
        }
        static Host Start(MotionBank bank, AdvancedSkinDefinition definition = null) {
            return Host.Start(definition ?? Definition(bank));
        }

        [Fact]
        public void TwoLayersAndTransitionMixWithStateTransitionAndLayerWeights() {
            // The rest pose is body (0,0,1), hip (0.2,0,0), knee (0,0,-0.5). Each clip keys one
            // bone one unit along x from rest: a the body, b the hip, c the knee.
            var bank = Bank(Clip("a", false, 1, P(1, 0, 1)), Clip("b", false, 2, P(1.2f, 0, 0)), Clip("c", false, 3, P(1, 0, -0.5f)));
            bank.Bindings = new[] { Bind("A", "a", "Upper"), Bind("B", "b", "Upper"), Bind("C", "c", "Upper") };
            using (var host = Start(bank)) {
                // Weight 0.5 halves the layer, and progress 0.4 gives the next state 0.4 of it and
                // the current state 0.6.
                var upper = new AnimatorLayer("Upper") { weight = 0.5f, inTransition = true, transitionProgress = 0.4f };
                upper.current = new AnimatorStateInfo { fullPathHash = 1, normalizedTime = 0.3f };
                upper.currentClips.Add(new AnimatorClipInfo(new AnimationClip("A"), 0.6f));
                upper.currentClips.Add(new AnimatorClipInfo(new AnimationClip("B"), 0.2f));
                upper.next = new AnimatorStateInfo { fullPathHash = 2 };
                upper.nextClips.Add(new AnimatorClipInfo(new AnimationClip("C"), 1f));
                host.Animator.layers.Add(upper);
                Frame.Step();
                // 0.6 of 0.8 is 0.75, times 0.6 of the transition, times the layer's 0.5.
                Assert.Equal(0.225f, host.Bone("body").localPosition.x, 4);
                // B's 0.2 of 0.8 is 0.25, and 0.25 × 0.6 × 0.5 gives 0.075 above the hip's rest x
                // of 0.2.
                Assert.Equal(0.2f + 0.075f, host.Bone("hip").localPosition.x, 4);
                // C alone fills the next state, so the knee gets 1 × 0.4 × 0.5 = 0.2.
                Assert.Equal(0.2f, host.Bone("knee").localPosition.x, 4);
            }
        }

        [Fact]
        public void ElapsedClockRestartsOnEntryAndReentryAndCarriesThroughTransition() {
            // e moves the body from x 0 to 2 and f moves the knee from x 0 to 2, each over 2 s, so
            // x equals elapsed seconds in these asserts.
            var e = Clip("e", false, 1, P(0, 0, 1), P(2, 0, 1)); e.Duration = 2;
            var f = Clip("f", false, 3, P(0, 0, -0.5f), P(2, 0, -0.5f)); f.Duration = 2;
            var bank = Bank(e, f, Clip("p", false, 2, P(0.2f, 0, 0), P(1.2f, 0, 0)));
            bank.Bindings = new[] { Bind("E", "e"), Bind("F", "f"), Bind("P", "p", "Aim", "aim") };
            bank.Bindings[0].Clock = bank.Bindings[1].Clock = MotionClock.Elapsed;
            // The aim clip is timed by the animator float "aim", not by the state's normalized
            // time of 0.9.
            bank.Bindings[2].Clock = MotionClock.Parameter; bank.Bindings[2].Parameter = "aim";
            using (var host = Start(bank)) {
                host.Animator.layers.Add(new AnimatorLayer("Aim"));
                host.Play(1, "P", 0.9f);
                host.Animator.SetFloat("aim", 0.3f);
                host.Play(0, "E", 0.1f);
                Frame.Steps(3, 0.25f);
                // Elapsed clocks ignore the 0.1 normalized time. The entry frame counts as 0, so
                // three 0.25 s steps give 0.5 s, half of the 2 s clip, and x 0.5.
                Assert.Equal(0.5f, host.Bone("body").localPosition.x, 4);
                // The hip reads aim 0.3 along its one-unit span: 0.2 + 0.3.
                Assert.Equal(0.5f, host.Bone("hip").localPosition.x, 4);
                host.Play(0, "E", 0.05f);
                Frame.Steps(2, 0.25f);
                // Playing E again restarts its clock, so two steps give 0.25 s again, not a
                // continuation from 0.5.
                Assert.Equal(0.25f, host.Bone("body").localPosition.x, 4);

                var layer = host.Animator.layers[0];
                layer.inTransition = true; layer.transitionProgress = 1f;
                layer.next = new AnimatorStateInfo { fullPathHash = 2 };
                layer.nextClips.Add(new AnimatorClipInfo(new AnimationClip("F"), 1));
                Frame.Steps(2, 0.25f);
                // At full transition progress F owns the layer. Its clock starts on the frame the
                // transition is seen, so two steps give 0.25.
                Assert.Equal(0.25f, host.Bone("knee").localPosition.x, 4);
                layer.inTransition = false;
                // The fourth argument gives the state hash 2, the same as the transition's next
                // state, so this is treated as a continuation: one more step reaches 0.5 s.
                host.Play(0, "F", 0.3f, 2);
                Frame.Step(0.25f);
                Assert.Equal(0.5f, host.Bone("knee").localPosition.x, 4);
            }
        }

        [Fact]
        public void LoopingClipWrapsBetweenKeysAndAdditiveLayerAddsOntoPose() {
            // walk keys the body at x 0 and 1. lean keys it at y 0.5 with the rest z of 1, so it
            // differs from rest only in y.
            var bank = Bank(Clip("walk", true, 1, P(0, 0, 1), P(1, 0, 1)), Clip("lean", false, 1, P(0, 0.5f, 1)));
            bank.Bindings = new[] { Bind("Walk", "walk"), Bind("Lean", "lean", "Add", "lean") };
            bank.Bindings[1].Blend = LayerBlend.Additive; bank.Bindings[1].Priority = 1;
            using (var host = Start(bank)) {
                host.Play(0, "Walk", 0.25f);
                Frame.Step();
                // Phase 0.25 yields 0.5, halfway between the two keys, so the loop puts its second
                // key at mid-cycle and wraps back to the first.
                Assert.Equal(0.5f, host.Bone("body").localPosition.x, 4);
                host.Animator.layers.Add(new AnimatorLayer("Add"));
                host.Play(1, "Lean", 0.5f);
                // Normalized time 1.25 wraps to phase 0.25 and gives x 0.5 again.
                host.Play(0, "Walk", 1.25f);
                Frame.Step();
                var body = host.Bone("body").localPosition;
                Assert.Equal(0.5f, body.x, 4);
                // The additive layer adds lean's offset from rest, 0.5 in y, while z stays at 1
                // instead of doubling.
                Assert.Equal(0.5f, body.y, 4);
                Assert.Equal(1f, body.z, 4);
            }
        }

        [Fact]
        public void UnmappedClipWarnsOnceAndCuesReachAudioOncePerPass() {
            var walk = Clip("walk", true, 1, P(0, 0, 1), P(1, 0, 1));
            walk.Cues = new[] { new Cue { Phase = 0.5f, Sound = "step" } };
            var bank = Bank(walk);
            bank.Bindings = new[] { Bind("Walk", "walk", "Body") };
            var backend = new RecordingBackend();
            var definition = Definition(bank);
            definition.CreateAudio = anchor => new SkinAudioRouter(RecordingBackend.Profile("step"), backend, anchor);
            using (var host = Start(bank, definition)) {
                host.Animator.layers.Add(new AnimatorLayer("Face"));
                // No binding names Mystery, so this clip on the Face layer is unmapped and should
                // warn.
                host.Play(1, "Mystery", 0);
                // The normalized time runs from 0 to 2.2 in steps of 0.1, crossing the step cue's
                // phase 0.5 at 0.5 and 1.5.
                for (int i = 0; i <= 22; i++) { host.Play(0, "Walk", i / 10f); Frame.Step(0.2f); }
                Assert.Equal(new[] { "step@foot", "step@foot" }, backend.Played);
                // There are 23 frames over the unmapped clip but only one ECLIPSE_UNMAPPED_MOTION
                // line, ending with layer and clip.
                Assert.Single(host.Logs, l => l.StartsWith("ECLIPSE_UNMAPPED_MOTION") && l.EndsWith("Face/Mystery"));
            }
        }

        [Fact]
        public void GroundedAirborneFlipBlendsOverAirTransitionSeconds() {
            var bank = Bank(Clip("ground", false, 1, P(0, 0, 1)), Clip("air", false, 1, P(1, 0, 1)));
            bank.Bindings = new[] { Bind("Ground", "ground"), Bind("Air", "air") };
            var definition = Definition(bank);
            definition.AirTransitionSeconds = 0.2f;
            using (var host = Start(bank, definition)) {
                host.Play(0, "Ground", 0);
                Frame.Step(0.05f);
                host.Body.characterMotor.isGrounded = false;
                // The new hash 2 marks Air as a fresh state entered just as the body leaves the
                // ground.
                host.Play(0, "Air", 0, 2);
                var shown = new float[4];
                // The frame that sees the flip starts the blend at zero, so the samples fall at 0,
                // 0.05, 0.1 and 0.15 s. The last is 3·0.75² − 2·0.75³ = 0.84375.
                for (int i = 0; i < 4; i++) { Frame.Step(0.05f); shown[i] = host.Bone("body").localPosition.x; }
                // Smoothstep over 0.2 s: 0.05 s gives 0.15625, 0.1 s gives 0.5.
                var expected = new[] { 0f, 0.15625f, 0.5f, 0.84375f };
                for (int i = 0; i < 4; i++) Assert.Equal(expected[i], shown[i], 3);
                Frame.Step(0.05f);
                // At 0.2 s the blend is complete and only the air pose remains.
                Assert.Equal(1f, host.Bone("body").localPosition.x, 4);
            }
        }
    }
}
