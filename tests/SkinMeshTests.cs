// Custom mesh load through SkinMesh.Read, and the Limits it reads with.
using System.IO;
using UnityEngine;
using Xunit;

namespace Eclipse.AdvancedSkins.Tests {
    public class SkinMeshTests {
        /// <summary>One triangle skinned to the bank's bones; spoil names the one value to get wrong.</summary>
        static MemoryStream Stream(MotionBank bank, string spoil = null) {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(spoil == "magic" ? 1u : 827151173u);
            // The count spoil sets the vertex count to 200001 and leaves the data for three
            // vertices.
            w.Write(spoil == "count" ? 200001 : 3); w.Write(3); w.Write(bank.Bones.Length);
            for (int v = 0; v < 3; v++) {
                foreach (float f in new[] { v, 0, 0, 0, 0, 1, 0, 0 }) w.Write(spoil == "nan" ? float.NaN : f);
                // The bone spoil uses the bone count itself, one past the last valid index.
                foreach (int id in new[] { v, 1, 0, 0 }) w.Write(spoil == "bone" ? bank.Bones.Length : id);
                // Normal weights sum to 1; the sum spoil writes 0.3 four times, which sums to 1.2.
                foreach (float f in new[] { 0.5f, 0.3f, 0.2f, 0f }) w.Write(spoil == "sum" ? 0.3f : f);
            }
            foreach (int i in new[] { 0, 1, 2 }) w.Write(i);
            // The length spoil leaves an extra int after the indices, so trailing bytes must also
            // fail the read.
            if (spoil == "length") w.Write(0);
            stream.Position = 0;
            return stream;
        }

        [Fact]
        public void ReadsSkinnedMeshWithBindPosesFromRestPose() {
            var bank = Host.Bank();
            var mesh = SkinMesh.Read(Stream(bank), bank);
            Assert.Equal(3, mesh.vertexCount);
            Assert.Equal(new[] { 0, 1, 2 }, mesh.triangles);
            // weight1 is the second of each vertex's four weights, 0.3 here.
            Assert.Equal(0.3f, mesh.boneWeights[1].weight1);
            Assert.Equal(bank.SkinId, mesh.name);
            // The foot rests at world (0.2, 0, 0): root 0 + body (0,0,1) + hip (0.2,0,0) + knee and foot (0,0,-0.5) each.
            var foot = mesh.bindposes[4].MultiplyPoint(new Vector3(0.2f, 0, 0));
            Assert.Equal(0f, foot.magnitude, 5);
            // The body rests at z 1, so its bind pose carries the inverse translation of -1 in z.
            Assert.Equal(-1f, mesh.bindposes[1].GetColumn(3).z, 5);
        }

        [Fact]
        public void MalformedStreamsThrowInvalidData() {
            var bank = Host.Bank();
            foreach (var spoil in new[] { "magic", "count", "nan", "bone", "sum", "length" })
                Assert.Throws<InvalidDataException>(() => SkinMesh.Read(Stream(bank, spoil), bank));
        }
    }
}
