/*
 * Sways cloth areas of a skinned mesh by swapping in a copy of its mesh that carries four added
 * blend shapes per region, each a fixed bend about the region's anchor. After that, only the
 * weights of those shapes change each frame. The constructor validates the authored definition,
 * captures the renderer's mesh, bounds and blend weights, and builds the copy. Update turns the
 * renderer's movement, turning and optional gravity into target bends, passes them through one
 * spring per axis and writes the weights. Dispose restores the captured state, and Update calls it
 * itself once the renderer is gone or shows another mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Eclipse.AdvancedSkins
{
    /// <summary>
    /// Authored data for one region; the constructor rejects values outside the ranges it checks.
    /// </summary>
    [Serializable]
    public sealed class NativeClothRegion
    {
        /// <summary>
        /// Must be non-empty and unique within the definition; it also names the region's blend
        /// shapes.
        /// </summary>
        public string id;
        /// <summary>
        /// Matched by exact name against the renderer's bones, only when gravity is above zero.
        /// </summary>
        public string driveBone;
        public float gravity;
        /// <summary>
        /// Mesh-space pivot about which the region's vertices bend.
        /// </summary>
        public Vector3 anchor;
        /// <summary>
        /// Parallel to weights; a vertex may belong to one region only, and its weight from 0 to 1
        /// scales the bend angle.
        /// </summary>
        public int[] vertices;
        public float[] weights;
        public float bendDegrees = 20;
        public float frequency = 2.8f;
        public float flutter = 0.04f;
        /// <summary>
        /// maxSwing bounds the sideways bend and the negative forward bend, backLimit the positive
        /// forward bend; both run from 0 to 0.8.
        /// </summary>
        public float maxSwing = 0.65f;
        public float backLimit = 0.65f;
    }

    [Serializable]
    public sealed class NativeClothDefinition
    {
        /// <summary>
        /// Only schema 1 is accepted, and vertexCount must equal the renderer mesh's vertex count.
        /// </summary>
        public int schema = 1;
        public int vertexCount;
        public NativeClothRegion[] regions;
    }

    // A real skinned-mesh presentation, not a decorative transform. The renderer
    // always displays a source-duplicated immutable mesh with a bend target per
    // direction; only the local spring curve then modulates those safe deformations.
    public sealed class NativeClothMotion : IDisposable
    {
        /// <summary>
        /// first indexes the region's first of four shapes in the copy; x and z are the spring
        /// displacements, vx and vz their velocities.
        /// </summary>
        sealed class Region
        {
            public int first; public NativeClothRegion definition;
            public float x, z, vx, vz;
            public Transform drive; public Matrix4x4 inverseBind;
        }
        readonly SkinnedMeshRenderer target; readonly Mesh original; Mesh owned;
        readonly Bounds originalBounds;
        /// <summary>
        /// Renderer weights captured at construction and reapplied by Dispose.
        /// </summary>
        readonly float[] originalBlendWeights;
        readonly List<Region> regions = new List<Region>();
        /// <summary>
        /// Last world position and last world velocity, from which the next update derives velocity
        /// and acceleration.
        /// </summary>
        Vector3 previous, velocity;
        Quaternion previousRotation;
        float age;
        bool disposed;
        public NativeClothMotion(SkinnedMeshRenderer renderer, NativeClothDefinition definition)
        {
            if (!renderer || !renderer.sharedMesh || definition == null || definition.schema != 1 ||
                definition.vertexCount != renderer.sharedMesh.vertexCount || definition.regions == null ||
                definition.regions.Length < 1 || definition.regions.Length > 8)
                throw new ArgumentException("Invalid authored cloth contract");
            target = renderer; original = renderer.sharedMesh; originalBounds = renderer.localBounds;
            originalBlendWeights = new float[original.blendShapeCount];
            for (int i = 0; i < originalBlendWeights.Length; i++) originalBlendWeights[i] = renderer.GetBlendShapeWeight(i);
            owned = UnityEngine.Object.Instantiate(original); owned.name = original.name + "_OwnedFabric";
            try
            {
                var vertices = original.vertices;
                var normals = original.normals;
                if (normals.Length != vertices.Length) throw new ArgumentException("Cloth normals missing");
                var ids = new HashSet<string>();
                var assignedVertices = new HashSet<int>();
                foreach (var r in definition.regions)
                {
                    // Any bad authored value throws before the renderer is touched.
                    if (r == null || string.IsNullOrEmpty(r.id) || !ids.Add(r.id) || r.vertices == null || r.weights == null ||
                        r.vertices.Length != r.weights.Length || r.vertices.Length < 1 || r.bendDegrees < 1 || r.bendDegrees > 60 ||
                        r.frequency < 1 || r.frequency > 8 || r.flutter < 0 || r.flutter > .12f ||
                        r.maxSwing < 0 || r.maxSwing > .8f || r.backLimit < 0 || r.backLimit > .8f ||
                        r.gravity < 0 || r.gravity > 1)
                        throw new ArgumentException("Invalid cloth region");
                    foreach (float v in new[] { r.anchor.x, r.anchor.y, r.anchor.z, r.bendDegrees, r.frequency, r.flutter, r.maxSwing, r.backLimit, r.gravity })
                        if (float.IsNaN(v) || float.IsInfinity(v)) throw new ArgumentException("Non-finite cloth property");
                    for (int i = 0; i < r.vertices.Length; i++)
                    {
                        int v = r.vertices[i]; float w = r.weights[i];
                        // assignedVertices spans all regions, so a vertex listed twice anywhere is
                        // rejected.
                        if (v < 0 || v >= vertices.Length || !assignedVertices.Add(v) || float.IsNaN(w) || float.IsInfinity(w) || w < 0 || w > 1)
                            throw new ArgumentException("Invalid or overlapping cloth vertex mask");
                    }
                    // first is the copy's shape count before this region's four shapes are
                    // appended, so source shapes keep their indices and the region owns first to
                    // first+3.
                    var region = new Region { first = owned.blendShapeCount, definition = r };
                    if (r.gravity > 0)
                    {
                        int driveIndex = -1;
                        var transforms = renderer.bones;
                        // The name must match exactly one bone; a duplicate throws instead of
                        // picking one.
                        for (int i = 0; i < transforms.Length; i++) if (transforms[i] && transforms[i].name == r.driveBone)
                        {
                            if (driveIndex >= 0) throw new ArgumentException("Ambiguous cloth driving bone");
                            driveIndex = i;
                        }
                        if (driveIndex < 0 || driveIndex >= original.bindposes.Length) throw new ArgumentException("Cloth driving bone missing");
                        region.drive = transforms[driveIndex]; region.inverseBind = original.bindposes[driveIndex];
                    }
                    regions.Add(region);
                    // Four independently blendable softly reversed display poses:
                    // front, back, left and right. Shape data is deltas from source.
                    for (int direction = 0; direction < 4; direction++)
                    {
                        // Deltas span the whole mesh and stay zero outside the region, so other
                        // vertices never move.
                        var dv = new Vector3[vertices.Length]; var dn = new Vector3[vertices.Length];
                        for (int i = 0; i < r.vertices.Length; i++)
                        {
                            int v = r.vertices[i]; float angle = r.bendDegrees * r.weights[i];
                            // Directions 0 and 1 turn by plus and minus the angle about the
                            // forward axis, 2 and 3 about the right axis; bendDegrees 20 with
                            // weight 0.5 turns a vertex 10 degrees.
                            var q = Quaternion.AngleAxis(direction % 2 == 0 ? angle : -angle, direction < 2 ? Vector3.forward : Vector3.right);
                            dv[v] = r.anchor + q * (vertices[v] - r.anchor) - vertices[v]; dn[v] = q * normals[v] - normals[v];
                        }
                        // The frame sits at weight 100, so weight 100 gives the full bend and
                        // lower weights scale the deltas linearly.
                        owned.AddBlendShapeFrame("EclipseFabric_" + r.id + "_" + direction, 100, dv, dn, null);
                    }
                }
                target.sharedMesh = owned;
                // Bends can carry vertices past the source bounds, so the bounds grow by one unit
                // in size to keep the bent mesh from being culled.
                var expanded = originalBounds; expanded.Expand(1);
                target.localBounds = expanded; previous = target.transform.position;
                previousRotation = target.transform.rotation;
            }
            catch
            {
                // The copy is destroyed and the error rethrown; the renderer still has its
                // original mesh at this point.
                if (owned) UnityEngine.Object.Destroy(owned); owned = null; throw;
            }
        }
        public void Update(float dt)
        {
            if (disposed) return;
            // A destroyed renderer or one showing another mesh ends the effect.
            if (!target || target.sharedMesh != owned) { Dispose(); return; }
            if (dt <= 0) return;
            var worldPosition = target.transform.position;
            var worldDelta = worldPosition - previous; previous = worldPosition;
            var worldRotation = target.transform.rotation;
            float turnDegrees = Quaternion.Angle(previousRotation, worldRotation);
            previousRotation = worldRotation;
            // Ignore teleports/pauses and produce a calm idle. The bounded spring
            // integrator and every weight below prevent arbitrary vertex projection.
            if (dt > .2f || worldDelta.sqrMagnitude > 25)
            {
                // The last position was already updated above, so after this reset the next frame
                // measures motion from the new place.
                velocity = Vector3.zero;
                foreach (var region in regions)
                {
                    region.x = region.z = region.vx = region.vz = 0;
                    for (int i = 0; i < 4; i++) target.SetBlendShapeWeight(region.first + i, 0);
                }
                return;
            }
            age += dt;
            // worldDelta / dt is the world velocity, stored for the next frame; acceleration is its
            // change per second in renderer-local axes.
            var worldVelocity = worldDelta / dt;
            var acceleration = target.transform.InverseTransformDirection((worldVelocity - velocity) / dt);
            var localVelocity = target.transform.InverseTransformDirection(worldVelocity);
            velocity = worldVelocity;
            for (int r = 0; r < regions.Count; r++)
            {
                var region = regions[r];
                // Per-region phases (r*1.7 on x, r on z) and a 0.81 frequency factor on z keep
                // regions and axes from fluttering in step.
                float flutterX = Mathf.Sin(age * region.definition.frequency + r * 1.7f) * region.definition.flutter;
                // Sideways acceleration and velocity push the bend the opposite way, and forward
                // ones push it forward; each motion sum is clamped to ±0.65.
                float wantedX = Mathf.Clamp(-acceleration.x * .012f - localVelocity.x * .025f, -.65f, .65f) + flutterX;
                // Turning adds up to 0.12 forward: 24 degrees turned in one update reaches the
                // cap.
                float wantedZ = Mathf.Clamp(acceleration.z * .012f + localVelocity.z * .025f, -.65f, .65f) +
                    Mathf.Sin(age * region.definition.frequency * .81f + r) * region.definition.flutter +
                    Mathf.Clamp(turnDegrees * .005f, 0, .12f);
                if (region.drive && region.definition.gravity > 0)
                {
                    // Maps mesh bind space through the driving bone's current pose into renderer
                    // space; its inverse brings world down into the rest frame the shapes were
                    // built in.
                    var bindToRenderer = target.transform.worldToLocalMatrix * region.drive.localToWorldMatrix * region.inverseBind;
                    var direction = bindToRenderer.inverse.MultiplyVector(target.transform.InverseTransformDirection(Vector3.down)).normalized;
                    FabricSpring.Gravity(direction.x, direction.y, direction.z, region.definition.bendDegrees,
                        region.definition.gravity, out float gravityX, out float gravityZ);
                    wantedX += gravityX; wantedZ += gravityZ;
                }
                // Final bounds: sideways within ±maxSwing, forward from -maxSwing to backLimit.
                wantedX = Mathf.Clamp(wantedX, -region.definition.maxSwing, region.definition.maxSwing);
                wantedZ = Mathf.Clamp(wantedZ, -region.definition.maxSwing, region.definition.backLimit);
                if (region.definition.gravity > 0) FabricSpring.Limit(ref wantedX, ref wantedZ, region.definition.maxSwing);
                // Each axis follows its target through a spring at angular frequency 2π times the
                // region's frequency.
                FabricSpring.Step(ref region.x, ref region.vx, wantedX, region.definition.frequency * 2 * Mathf.PI, dt);
                FabricSpring.Step(ref region.z, ref region.vz, wantedZ, region.definition.frequency * 2 * Mathf.PI, dt);
                // One shape per sign: x = 0.3 sets 30 on the first shape and 0 on the second, and
                // z = -0.2 sets 20 on the fourth.
                target.SetBlendShapeWeight(region.first, Mathf.Max(0, region.x) * 100);
                target.SetBlendShapeWeight(region.first + 1, Mathf.Max(0, -region.x) * 100);
                target.SetBlendShapeWeight(region.first + 2, Mathf.Max(0, region.z) * 100);
                target.SetBlendShapeWeight(region.first + 3, Mathf.Max(0, -region.z) * 100);
            }
        }
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Restores only while the renderer still shows the copy, leaving a mesh set by other
            // code alone.
            if (target && target.sharedMesh == owned)
            {
                // The copy's weights are cleared before swapping back, then the captured source
                // weights go back onto the original mesh.
                for (int i = 0; i < owned.blendShapeCount; i++) target.SetBlendShapeWeight(i, 0);
                target.sharedMesh = original; target.localBounds = originalBounds;
                for (int i = 0; i < originalBlendWeights.Length; i++) target.SetBlendShapeWeight(i, originalBlendWeights[i]);
            }
            if (owned) UnityEngine.Object.Destroy(owned);
            owned = null; regions.Clear();
        }
    }
}
