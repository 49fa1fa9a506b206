/*
 * Keeps a character's planted limbs where a pose without aim clips would put them, while an aim
 * clip turns the body on the ground. ApplyWithTransition evaluates the layers with aim samples
 * removed into the baseline buffer, and reads each limb's end-bone world pose from it as a target.
 * It then blends the body bone between the baseline and the animated pose. It halves the aim share
 * until Floor has lifted the body clear and Reachable accepts every limb, then refines that share
 * by bisection. Finally Solve bends each three-bone limb onto its target, and all these helpers
 * build world poses through World, which ignores scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eclipse.AdvancedSkins
{
    // Preserves the ordinary material pose for death and evaluates other authored
    // overlays between it and the constrained target.
    public sealed class GroundedAimConstraint : ITransitionAwareSkinPoseConstraint
    {
        readonly MotionBank bank; readonly PoseMixer mixer;
        readonly Pose[] baseline;
        /// <summary>
        /// aims are stripped to build the baseline; a terminal clip playing above weight 0.001
        /// disables the constraint for that call.
        /// </summary>
        readonly HashSet<string> aims, terminal;
        /// <summary>
        /// limbs holds cloned root, middle and end bone triples; floor holds body-local points
        /// whose world height must stay at least clearance.
        /// </summary>
        readonly int body; readonly int[][] limbs; readonly V3[] floor; readonly float clearance;
        public bool UsedUnderlyingFallback { get; private set; }
        /// <summary>
        /// Share of the animated body pose kept: 1 when unlimited, lower when limbs could not
        /// reach, 0 on fallback; reset every call.
        /// </summary>
        public float AppliedAimFraction { get; private set; } = 1.0f;

        public GroundedAimConstraint(MotionBank bank, string fallback, string[] aimClips,
            int body, int[][] limbs, V3[] bodySurface, float clearance, string[] terminalClips = null)
        {
            if (bank == null || body < 0 || body >= bank.Bones.Length || limbs == null || limbs.Length == 0 || limbs.Length > 8 ||
                bodySurface == null || bodySurface.Length > 65536 || !Limits.Finite(clearance))
                throw new ArgumentException("Aim constraint context");
            this.bank = bank; this.body = body; this.clearance = clearance;
            this.limbs = limbs.Select(x => (int[])x.Clone()).ToArray();
            floor = bodySurface.Distinct().ToArray();
            aims = new HashSet<string>(aimClips);
            if (aims.Count == 0) throw new ArgumentException("Aim clips");
            // Each aim and terminal id goes through bank.Find once here and the result is
            // discarded.
            foreach (var c in aims) bank.Find(c);
            // Clips bound to the death group always count as terminal, besides any passed
            // explicitly.
            terminal = new HashSet<string>(bank.Bindings.Where(b => b.Group == "death").Select(b => b.Clip).Concat(terminalClips ?? new string[0]));
            foreach (var c in terminal) bank.Find(c);
            // Solve treats the two rest offsets as fixed segment lengths, so each limb must be a
            // direct three-bone parent chain with non-zero offsets.
            foreach (var k in this.limbs)
                if (k.Length != 3 || k.Any(i => i < 0 || i >= bank.Bones.Length) || bank.Bones[k[1]].Parent != k[0] || bank.Bones[k[2]].Parent != k[1] ||
                    Length(bank.Bones[k[1]].Rest.Position) < 0.0001f || Length(bank.Bones[k[2]].Rest.Position) < 0.0001f)
                    throw new ArgumentException("Two-segment aim limb");
            // World discards scale, so non-unit rest scale is refused here and animated scale is
            // refused on each call.
            foreach (var bone in bank.Bones) if (Length(bone.Rest.Scale - new V3(1, 1, 1)) > 0.00001f) throw new ArgumentException("Aim constraint requires unit-scale skeleton");
            if (floor.Any(v => !Limits.Finite(v.X) || !Limits.Finite(v.Y) || !Limits.Finite(v.Z))) throw new ArgumentException("Aim floor surface");
            mixer = new PoseMixer(bank, fallback); baseline = new Pose[bank.Bones.Length];
        }
        static float Dot(V3 a, V3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        static float Length(V3 v) { return (float)System.Math.Sqrt(Dot(v, v)); }
        static V3 Cross(V3 a, V3 b) { return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
        static V3 Unit(V3 v) { float l = Length(v); return l < 1e-8f ? new V3(1, 0, 0) : v * (1 / l); }
        static V3 Rotate(Q4 q, V3 v) { var r = q * new Q4(v.X, v.Y, v.Z, 0) * q.Inverse; return new V3(r.X, r.Y, r.Z); }
        /// <summary>
        /// Shortest-arc rotation in half-angle form: (a×b, 1+a·b), normalised. Opposite vectors
        /// have no cross product, so a half turn about a perpendicular is used, built from X unless
        /// a lies near X.
        /// </summary>
        static Q4 FromTo(V3 a, V3 b)
        {
            a = Unit(a); b = Unit(b); float c = Dot(a, b);
            if (c < -0.99999f)
            {
                var axis = Unit(Cross(a, System.Math.Abs(a.X) < 0.8 ? new V3(1, 0, 0) : new V3(0, 1, 0)));
                return new Q4(axis.X, axis.Y, axis.Z, 0); // half turn about a perpendicular axis
            }
            var v = Cross(a, b);
            return new Q4(v.X, v.Y, v.Z, 1 + c).Normalized();
        }
        Pose World(Pose[] p, int i) { var l = p[i]; int parent = bank.Bones[i].Parent; if (parent < 0) return l; var b = World(p, parent); return new Pose(b.Position + Rotate(b.Rotation, l.Position), (b.Rotation * l.Rotation).Normalized(), new V3(1, 1, 1)); }
        void Floor(Pose[] p)
        {
            // Turning world up into the body frame lets each body-local point's world height be
            // read as root Z plus one dot product.
            var root = World(p, body); var direction = Rotate(root.Rotation.Inverse, new V3(0, 0, 1));
            float lowest = float.PositiveInfinity;
            foreach (var v in floor) lowest = System.Math.Min(lowest, root.Position.Z + Dot(direction, v));
            // Example: clearance 0.05 and lowest 0.02 give a lift of 0.03; with no surface points
            // lowest stays infinite and the lift is zero.
            float lift = System.Math.Max(0, clearance - lowest);
            if (lift > 0)
            {
                int parent = bank.Bones[body].Parent;
                var parentRotation = parent < 0 ? Q4.Identity : World(p, parent).Rotation;
                // The body's position is parent-local, so the world-up lift is turned into the
                // parent's frame.
                p[body].Position += Rotate(parentRotation.Inverse, new V3(0, 0, lift));
            }
        }
        bool Reachable(Pose[] p, Pose[] targets)
        {
            for (int i = 0; i < limbs.Length; i++)
            {
                var k = limbs[i]; var root = World(p, k[0]);
                float distance = Length(targets[i].Position - root.Position);
                float a = Length(p[k[1]].Position), b = Length(p[k[2]].Position);
                // Segment lengths a = 0.4 and b = 0.3 reach distances 0.1 to 0.7 from the limb
                // root, with 0.0002 slack.
                if (distance > a + b + 0.0002f || distance < System.Math.Abs(a - b) - 0.0002f) return false;
            }
            return true;
        }
        void Solve(Pose[] p, int[] c, Pose target)
        {
            var root = World(p, c[0]); var middle = World(p, c[1]);
            var delta = target.Position - root.Position;
            float a = Length(p[c[1]].Position), b = Length(p[c[2]].Position);
            float distance = Length(delta);
            var x = Unit(delta);
            // Clamping just inside the triangle limits keeps the cosine step from dividing by zero
            // or rooting a negative; an out-of-range target leaves the end short on the same line.
            float reach = System.Math.Max(System.Math.Abs(a - b) + 0.00001f, System.Math.Min(a + b - 0.00001f, distance));
            var hint = middle.Position - root.Position;
            // The bend plane keeps the middle joint's current side: its offset minus the part
            // along the target line, or any perpendicular when that vanishes.
            hint -= x * Dot(hint, x);
            if (Length(hint) < 0.0001f) hint = Cross(x, System.Math.Abs(x.Z) < 0.8 ? new V3(0, 0, 1) : new V3(0, 1, 0));
            var y = Unit(hint);
            // Law of cosines: with a = 0.4, b = 0.3 and reach 0.5, the middle joint sits 0.32
            // along the line and 0.24 to the side.
            float projection = (a * a + reach * reach - b * b) / (2 * reach);
            var desiredMiddle = root.Position + x * projection + y * (float)System.Math.Sqrt(System.Math.Max(0, a * a - projection * projection));
            var desiredEnd = root.Position + x * reach;
            // Each segment turns by the shortest arc onto its desired direction; only rotations
            // change, so positions follow from the fixed offsets.
            var desiredMiddleRotation = (FromTo(Rotate(root.Rotation, p[c[1]].Position), desiredMiddle - root.Position) * root.Rotation).Normalized();
            var desiredEndRotation = (FromTo(Rotate(middle.Rotation, p[c[2]].Position), desiredEnd - desiredMiddle) * middle.Rotation).Normalized();
            int parent = bank.Bones[c[0]].Parent; var rootParent = parent < 0 ? Q4.Identity : World(p, parent).Rotation;
            // Each world rotation is made local through its parent, and the end bone takes the
            // target's world rotation so the planted end keeps its orientation.
            p[c[0]].Rotation = (rootParent.Inverse * desiredMiddleRotation).Normalized();
            p[c[1]].Rotation = (desiredMiddleRotation.Inverse * desiredEndRotation).Normalized();
            p[c[2]].Rotation = (desiredEndRotation.Inverse * target.Rotation).Normalized();
        }
        public void Apply(MotionLayer[] layers, Pose[] pose, bool grounded)
        {
            ApplyWithTransition(layers, pose, grounded, null);
        }
        public void ApplyWithTransition(MotionLayer[] layers, Pose[] pose, bool grounded,
            Action<Pose[]> blendUnderlying)
        {
            AppliedAimFraction = 1;
            UsedUnderlyingFallback = false;
            // The pose is left untouched when airborne, when a terminal clip plays, or when no aim
            // clip has weight.
            if (!grounded || layers.Any(l => l.Samples.Any(s => s.Weight > 0.001f && terminal.Contains(s.Clip.Id))) ||
                !layers.Any(l => l.Samples.Any(s => s.Weight > 0 && aims.Contains(s.Clip.Id)))) { return; }
            var filtered = layers.Select(l => new MotionLayer { Group = l.Group, Priority = l.Priority, Blend = l.Blend,
                BoneMask = l.BoneMask, Samples = l.Samples.Where(s => !aims.Contains(s.Clip.Id)).ToArray() }).ToArray();
            mixer.Evaluate(filtered, baseline);
            // The optional callback may blend a transition into the baseline before the targets
            // are read.
            if (blendUnderlying != null) blendUnderlying(baseline);
            foreach (var chain in limbs) foreach (int i in chain) if (Length(pose[i].Scale - new V3(1, 1, 1)) > 0.00001f) throw new ArgumentException("Aim limb scale animation unsupported");
            for (int bodyScaleIndex = body; bodyScaleIndex >= 0; bodyScaleIndex = bank.Bones[bodyScaleIndex].Parent)
                if (Length(pose[bodyScaleIndex].Scale - new V3(1, 1, 1)) > 0.00001f) throw new ArgumentException("Aim body scale animation unsupported");
            var baselineTargets = limbs.Select(c => World(baseline, c[2])).ToArray();
            var animatedBody = pose[body];
            // Tries shares 1, 0.5, 0.25 and so on down to 1/2048 on attempt 11, then 0 on attempt
            // 12, stopping at the first where every limb reaches.
            for (int attempt = 0; attempt <= 12; attempt++)
            {
                AppliedAimFraction = attempt == 12 ? 0 : (float)System.Math.Pow(0.5, attempt);
                pose[body] = Pose.Blend(baseline[body], animatedBody, AppliedAimFraction);
                Floor(pose);
                if (Reachable(pose, baselineTargets)) break;
            }
            // If even the pure baseline body fails, the whole pose becomes the baseline.
            if (!Reachable(pose, baselineTargets))
            {
                Array.Copy(baseline, pose, pose.Length);
                AppliedAimFraction = 0;
                UsedUnderlyingFallback = true;
                return;
            }
            if (AppliedAimFraction < 1)
            {
                float fraction = AppliedAimFraction;
                // The failing bound is the previous share, twice as large; when share 0 was
                // needed, it is 1/2048, the last halving that failed.
                float failing = fraction == 0 ? 0.5f / 1024 : fraction * 2;
                // Ten bisection steps shrink the gap 1024 times; between 0.25 and 0.5 the kept
                // share ends within 0.25/1024 of the limit.
                for (int t = 0; t < 10; t++)
                {
                    float candidate = (fraction + failing) * 0.5f;
                    pose[body] = Pose.Blend(baseline[body], animatedBody, candidate);
                    Floor(pose);
                    if (Reachable(pose, baselineTargets)) fraction = candidate; else failing = candidate;
                }
                AppliedAimFraction = fraction;
                // The last candidate may have failed, so the kept share is applied and floored
                // again.
                pose[body] = Pose.Blend(baseline[body], animatedBody, fraction);
                Floor(pose);
            }
            for (int i = 0; i < limbs.Length; i++)
            {
                Solve(pose, limbs[i], baselineTargets[i]);
            }
        }
    }
}
