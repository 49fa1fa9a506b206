// The grounded aim constraint, made by the definition's CreatePoseConstraint.
using UnityEngine;
using Xunit;
using static Eclipse.AdvancedSkins.Tests.Host;

namespace Eclipse.AdvancedSkins.Tests {
    public class AimConstraintTests {
        /// <summary>
        /// Assigned inside the CreatePoseConstraint callback when the host builds the rig, so each
        /// test can read AppliedAimFraction after a frame has run.
        /// </summary>
        GroundedAimConstraint constraint;

        /// <summary>A bent leg (hip, knee, foot) under the body; the aim turns the body 30 degrees, and lift raises it.</summary>
        Host Start(float lift = 0) {
            // The aim clip keys bone 1 (body) turned 30 degrees about z, at height 1 plus lift;
            // body rests at height 1, so any lift asks the body to rise off its rest.
            var turned = Turn(30); turned.Position = new V3(0, 0, 1 + lift);
            var bank = Bank(Clip("aim", false, 1, turned), Clip("die", false, 0, P(0, 0, 0)));
            // Knee and foot are offset 0.1 sideways in opposite directions, so the leg is bent;
            // each segment is about 0.46 long. Planted, the foot sits at height 0.1, so a 0.5 lift
            // puts the body 1.4 above it, beyond the roughly 0.92 the leg can span.
            bank.Bones[3].Rest = P(0.1f, 0, -0.45f); bank.Bones[4].Rest = P(-0.1f, 0, -0.45f);
            bank.Bindings = new[] {
                new MotionBinding { NativeClip = "Aim", Clip = "aim", Group = "aim", Priority = 1 },
                new MotionBinding { NativeClip = "Die", Clip = "die", Group = "death", Priority = 2 } };
            var definition = Definition(bank);
            // The single chain lists the hip, knee and foot indexes (2, 3, 4) from the bank's bone
            // order; the aim clip list names only "aim".
            definition.CreatePoseConstraint = motion => constraint = new GroundedAimConstraint(motion, "idle", new[] { "aim" }, 1, new[] { new[] { 2, 3, 4 } }, new V3[0], 0f);
            var host = Host.Start(definition);
            // Added after Start so it becomes layer index 1, which Play(1, "Aim") targets.
            host.Animator.layers.Add(new AnimatorLayer("Aim"));
            return host;
        }

        [Fact]
        public void PlantedFootStaysWhereAimFreePosePutsIt() {
            using (var host = Start()) {
                // With only idle playing, this frame fixes the aim-free foot position that the aim
                // pose must keep.
                Frame.Step();
                var planted = host.Bone("foot").position;
                host.Play(1, "Aim", 0);
                Frame.Step();
                Assert.Equal(1f, constraint.AppliedAimFraction);
                Assert.NotEqual(Quaternion.identity, host.Bone("body").localRotation);
                // The foot may drift by no more than the third decimal.
                Assert.Equal(0f, (host.Bone("foot").position - planted).magnitude, 3);
            }
        }

        [Fact]
        public void AimShareDropsWhenLimbCannotReachAndAirOrDeathLeavePoseAlone() {
            using (var host = Start(0.5f)) {
                Frame.Step();
                var planted = host.Bone("foot").position;
                host.Play(1, "Aim", 0);
                Frame.Step();
                // The fraction is partial, strictly between nearly none and nearly all, because
                // the lifted body is out of the leg's reach.
                Assert.InRange(constraint.AppliedAimFraction, 0.01f, 0.99f);
                Assert.Equal(0f, (host.Bone("foot").position - planted).magnitude, 3);

                // Airborne, the foot follows the turned body instead of staying planted, so it
                // moves well past 0.3.
                host.Body.characterMotor.isGrounded = false;
                Frame.Step();
                Assert.True((host.Bone("foot").position - planted).magnitude > 0.3f);
                host.Body.characterMotor.isGrounded = true;
                // Death becomes layer index 2; its binding has group "death" and priority 2, above
                // the aim's 1.
                host.Animator.layers.Add(new AnimatorLayer("Death"));
                host.Play(2, "Die", 0);
                Frame.Step();
                Assert.True((host.Bone("foot").position - planted).magnitude > 0.3f);
            }
        }
    }
}
