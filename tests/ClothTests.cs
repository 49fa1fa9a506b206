// Cloth sway, called each frame as its caller would.
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Eclipse.AdvancedSkins.Tests {
    public class ClothTests {
        static NativeClothRegion Region(string id, params int[] vertices) {
            // Every listed vertex gets full weight, with flutter off.
            return new NativeClothRegion { id = id, vertices = vertices, weights = vertices.Select(v => 1f).ToArray(), flutter = 0 };
        }
        static SkinnedMeshRenderer Cloak() {
            // Four vertices hanging below the origin; vertex 0 at the top is left out of the
            // region.
            var mesh = new Mesh { name = "cloak", vertices = new[] { new Vector3(0, 0, 0), new Vector3(0, -1, 0), new Vector3(1, -1, 0), new Vector3(0, -2, 0) } };
            mesh.normals = mesh.vertices.Select(v => Vector3.forward).ToArray();
            // A blend shape that already exists, set to weight 30, to check that it keeps index 0
            // and its weight through the cloth's lifetime.
            mesh.AddBlendShapeFrame("smile", 100, new Vector3[4], new Vector3[4], null);
            var renderer = new GameObject("Cloak").AddComponent<SkinnedMeshRenderer>();
            // Bounds of size 1, so the widening and its undo can be measured.
            renderer.sharedMesh = mesh; renderer.localBounds = new Bounds(Vector3.zero, Vector3.one);
            renderer.SetBlendShapeWeight(0, 30);
            return renderer;
        }

        [Fact]
        public void SidewaysMovementBendsCopyAndDisposeRestores() {
            using (new Host()) {
                var renderer = Cloak(); var mesh = renderer.sharedMesh;
                var cloth = new NativeClothMotion(renderer, new NativeClothDefinition { vertexCount = 4, regions = new[] { Region("tail", 1, 2, 3) } });
                var copy = renderer.sharedMesh;
                Assert.NotSame(mesh, copy);
                // The original shape stays first; the tail region adds four shapes named with
                // suffixes 0 to 3.
                Assert.Equal(new[] { "smile", "EclipseFabric_tail_0", "EclipseFabric_tail_1", "EclipseFabric_tail_2", "EclipseFabric_tail_3" }, Enumerable.Range(0, 5).Select(copy.GetBlendShapeName));
                // The cloth doubles the bounds width from 1 to 2.
                Assert.Equal(2f, renderer.localBounds.size.x);

                // Moving along +x bends the region the other way: the negative sideways shape.
                for (int i = 0; i < 5; i++) { renderer.transform.position += new Vector3(0.1f, 0, 0); cloth.Update(1 / 30f); }
                // Index 2 is tail_1, which takes the weight while tail_0 at index 1 stays at zero.
                Assert.True(renderer.GetBlendShapeWeight(2) > 1);
                Assert.Equal(0f, renderer.GetBlendShapeWeight(1));
                // A 10 m jump in one frame clears every fabric weight instead of bending the
                // cloth.
                renderer.transform.position += new Vector3(10, 0, 0);
                cloth.Update(1 / 30f);
                Assert.All(Enumerable.Range(1, 4), i => Assert.Equal(0f, renderer.GetBlendShapeWeight(i)));

                // Disposing returns the original mesh, the bounds and the existing shape's weight,
                // and destroys the copy.
                cloth.Dispose();
                Assert.Same(mesh, renderer.sharedMesh);
                Assert.Equal(1f, renderer.localBounds.size.x);
                Assert.Equal(30f, renderer.GetBlendShapeWeight(0));
                Assert.False(copy);
            }
        }

        [Fact]
        public void OverlappingVertexMasksAreRejectedBeforeRendererChanges() {
            using (new Host()) {
                var renderer = Cloak(); var mesh = renderer.sharedMesh;
                // Vertex 2 belongs to both tail and hem.
                Assert.Throws<ArgumentException>(() => new NativeClothMotion(renderer, new NativeClothDefinition { vertexCount = 4, regions = new[] { Region("tail", 1, 2), Region("hem", 2, 3) } }));
                // The renderer still holds its original mesh, so the overlap is caught before any
                // copy is swapped in.
                Assert.Same(mesh, renderer.sharedMesh);
            }
        }
    }
}
