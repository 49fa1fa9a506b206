// Gait timing, made by the definition's CreateMotionTiming on the applied rig.
using System;
using KinematicCharacterController;
using UnityEngine;
using Xunit;
using static Eclipse.AdvancedSkins.Tests.Host;

namespace Eclipse.AdvancedSkins.Tests {
    public class GaitTimingTests {
        static MotionBank WalkBank(bool loop = true) {
            // Foot bone (index 4) keyed from x 0 to x 1; whether it loops is chosen by the caller.
            var walk = Clip("walk", loop, 4, P(0, 0, -0.5f), P(1, 0, -0.5f));
            // This clip cue must agree with the calibration's contact cue; the rejection test
            // moves the calibration's cue to 0.6.
            walk.Cues = new[] { new Cue { Phase = 0.5f, Sound = "step" } };
            var bank = Bank(walk);
            bank.Bindings = new[] { new MotionBinding { NativeClip = "Walk", Clip = "walk", Group = "base" } };
            return bank;
        }
        /// <summary>One stride of 1.5 m along the mesh's -Y, which the game's model turns to world forward.</summary>
        static GaitCalibration Calibration() {
            // ReferenceFoot 4 is the foot's index in the bank.
            var calibration = new GaitCalibration { ReferenceFoot = 4, ContactCues = new[] { new Cue { Phase = 0.5f, Sound = "step" } } };
            calibration.TravelPerCycle["walk"] = new V3(0, -1.5f, 0);
            return calibration;
        }
        static Host Start(GaitCalibration calibration, RecordingBackend backend) {
            var definition = Definition(WalkBank());
            definition.CreateMotionTiming = (renderer, bank) => new CrocoModelGaitTiming(renderer, bank, calibration);
            // Sounds go to the recording backend, so each test can read what played and at which
            // bone.
            definition.CreateAudio = anchor => new SkinAudioRouter(RecordingBackend.Profile("step"), backend, anchor);
            var host = Host.Start(definition);
            // A -90 degree turn about x maps the mesh's (0, -1, 0) to world (0, 0, 1), so the
            // stride's -Y becomes world forward.
            host.Renderer.transform.localRotation = Quaternion.Euler(new Vector3(-90, 0, 0));
            host.Play(0, "Walk", 0);
            return host;
        }

        [Fact]
        public void MotorVelocityAdvancesGaitPhaseAndGroundedContactsSound() {
            var backend = new RecordingBackend();
            using (var host = Start(Calibration(), backend)) {
                var motor = host.Body.characterMotor;
                motor.velocity = new Vector3(0, 0, 3);
                // 3 m/s over 1.5 m a cycle: 2 cycles a second, so 0.4 of a cycle in 0.2 s.
                Frame.Steps(2, 0.1f);
                // At 0.4 of a cycle the foot sits at x 0.8.
                Assert.Equal(0.8f, host.Bone("foot").localPosition.x, 3);
                // The third step carries the phase to 0.6, past the 0.5 contact, so the step sound
                // plays once at the foot.
                Frame.Step(0.1f);
                Assert.Equal(new[] { "step@foot" }, backend.Played);

                // With zero velocity the phase holds still for ten frames.
                motor.velocity = Vector3.zero;
                Frame.Steps(10, 0.1f);
                // Airborne, the phase stays put and no contact sounds, so the foot keeps its 0.8.
                motor.velocity = new Vector3(0, 0, 3); motor.isGrounded = false;
                Frame.Steps(10, 0.1f);
                Assert.Single(backend.Played);
                Assert.Equal(0.8f, host.Bone("foot").localPosition.x, 3);
            }
        }

        [Fact]
        public void CadenceRestartsRephaseSilentlyAndPresentationOffsetMovesRig() {
            var calibration = Calibration();
            // Sets the cadence directly at 0.5 cycles a metre, in place of the 1.5 m stride.
            calibration.CyclesPerWorldMetre["walk"] = 0.5f;
            calibration.RestartPhase = 0.25;
            calibration.Presentation = new GaitPresentationSettings { Clips = new[] { "walk" } };
            var backend = new RecordingBackend();
            using (var host = Start(calibration, backend)) {
                var motor = host.Body.characterMotor;
                motor.velocity = motor.moveDirection = new Vector3(0, 0, 4);
                // The kinematic motor reports the same base velocity as the character motor.
                host.BodyObject.AddComponent<KinematicCharacterMotor>().BaseVelocity = motor.velocity;
                // 0.5 cycles a metre at 4 m/s: the restart jumps to 2.25 past the 1.5 contact, then 0.2 a
                // step; the restart's 0.08 s blend is over by the second step, at phase 2.65.
                Frame.Step(0.1f);
                // The restart passes the 1.5 contact without sound.
                Assert.Empty(backend.Played);
                Frame.Step(0.1f);
                // The second step crosses the 2.5 contact, so one sound plays.
                Assert.Single(backend.Played);
                // The fractional phase of 0.65 puts the foot at x 0.7.
                Assert.Equal(0.7f, host.Bone("foot").localPosition.x, 3);

                // The container is the parent of the root bone, which the presentation offset
                // moves.
                var container = host.Renderer.rootBone.parent;
                Frame.Steps(3, 0.1f);
                // The lag trails the travel: world back, which is the mesh's +Y.
                Assert.True(container.localPosition.y > 0.001f);
                // A 50 m jump in one frame sets the offset back to zero.
                host.BodyObject.transform.position = new Vector3(0, 0, 50);
                Frame.Step(0.1f);
                Assert.Equal(Vector3.zero, container.localPosition);
            }
        }

        [Fact]
        public void CalibrationRejectsOneShotGaitClipAndMismatchedContacts() {
            // Built without the advanced component; the timing is constructed directly against the
            // native renderer.
            using (var host = new Host().BuildModel(false)) {
                // A walk clip that does not loop is rejected.
                Assert.Throws<ArgumentException>(() => new CrocoModelGaitTiming(host.Renderer, WalkBank(false), Calibration()));
                var calibration = Calibration();
                calibration.ContactCues[0].Phase = 0.6f;
                // A calibration contact at 0.6 against the clip's 0.5 cue is rejected.
                Assert.Throws<ArgumentException>(() => new CrocoModelGaitTiming(host.Renderer, WalkBank(), calibration));
            }
        }
    }
}
