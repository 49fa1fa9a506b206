// Advanced skin apply, through the game's skin apply and body awake.
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Eclipse.AdvancedSkins.Tests {
    public class SkinApplyTests {
        [Fact]
        public void AppliedSkinDrivesGeneratedRigAndNativeSkinPutsBonesBack() {
            using (var host = new Host()) {
                var definition = Host.Definition(Host.Bank());
                var skin = host.Register(definition);
                host.BuildModel(true, skin);
                host.SpawnBody();
                // The advanced skin component links itself to the spawned body before any skin is
                // applied.
                Assert.Same(host.Body, host.Advanced.AssociatedBody);

                host.Apply(1);
                Assert.Same(definition.Mesh, host.Renderer.sharedMesh);
                // The renderer's bones are swapped for the generated rig in bank order, with the
                // first bone as root.
                Assert.Equal(new[] { "root", "body", "hip", "knee", "foot" }, host.Renderer.bones.Select(b => b.name));
                Assert.Same(host.Renderer.bones[0], host.Renderer.rootBone);
                // The rig hangs under an object named from the bank's SkinId, which is itself a
                // child of the renderer.
                Assert.Equal("EclipseVisualRig_" + definition.Motion.SkinId, host.Renderer.rootBone.parent.name);
                Assert.Same(host.Renderer.transform, host.Renderer.rootBone.parent.parent);
                // The advanced mesh brings its own bounds; only the centre's y + z sum and the x
                // size are checked.
                Assert.Equal(1f, host.Renderer.localBounds.center.y + host.Renderer.localBounds.center.z);
                Assert.Equal(2f, host.Renderer.localBounds.size.x);

                // Applying index 0 (the native skin) restores the native mesh, bones, root bone
                // and bounds.
                host.Apply(0);
                Assert.Same(host.NativeMesh, host.Renderer.sharedMesh);
                Assert.Equal(host.NativeBones, host.Renderer.bones);
                Assert.Same(host.NativeBones[0], host.Renderer.rootBone);
                Assert.Equal(3f, host.Renderer.localBounds.size.x);
            }
        }

        [Fact]
        public void RegistrationErrorsAndBridgeLifetime() {
            using (var host = new Host()) {
                var definition = Host.Definition(Host.Bank());
                var skin = host.Register(definition);
                // Reusing a skin already bound through host.Register is rejected, as is
                // registering the same definition a second time.
                Assert.Throws<ArgumentException>(() => AdvancedSkinApplications.Register(skin, definition.Mesh));
                Assert.Throws<ArgumentException>(() => AdvancedSkinRegistry.Register(definition));
                // While the host holds a bridge, constructing another one throws
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => new AdvancedSkinApplicationBridge());

                host.BuildModel(false, skin);
                // A model built with false cannot take the registered advanced skin, and applying
                // it throws instead of partly applying.
                Assert.Throws<InvalidOperationException>(() => host.Skins.ApplySkin(1));
            }
            // The last handle is gone, so the hooks are free for a new bridge.
            new AdvancedSkinApplicationBridge().Dispose();
        }

        [Fact]
        public void RigFailureLogsAndRestoresNativeMeshAndMaterials() {
            var definition = Host.Definition(Host.Bank());
            // A throwing pose-constraint factory makes the rig build fail during the first frame.
            definition.CreatePoseConstraint = bank => { throw new InvalidOperationException("constraint"); };
            using (var host = Host.Start(definition, false)) {
                Frame.Step();
                // The failure is logged once as ECLIPSE_CUSTOM_RIG_FAILED. The renderer then goes
                // back to its native mesh, materials and bones, not half a rig.
                Assert.Single(host.Logs, l => l.StartsWith("ECLIPSE_CUSTOM_RIG_FAILED"));
                Assert.Same(host.NativeMesh, host.Renderer.sharedMesh);
                Assert.Equal(host.NativeMaterials, host.Renderer.sharedMaterials);
                Assert.Equal(host.NativeBones, host.Renderer.bones);
            }
        }
    }
}
