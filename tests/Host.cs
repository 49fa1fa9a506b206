// The host's part for the tests: a model built the way the game builds one, the skins a mod
// registers, and the log. Each test disposes its host, which unloads the scene.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Eclipse.AdvancedSkins.Tests {
    public sealed class Host : IDisposable {
        /// <summary>
        /// Shared across all hosts, so each Bank gets a distinct SkinId in the same run.
        /// </summary>
        static int count;
        public readonly List<string> Logs = new List<string>();
        /// <summary>
        /// Registrations to undo on Dispose, in reverse order of adding.
        /// </summary>
        readonly List<IDisposable> owned = new List<IDisposable>();
        public GameObject Model, BodyObject;
        public SkinnedMeshRenderer Renderer;
        public Animator Animator;
        public ModelSkinController Skins;
        public CharacterModel CharacterModel;
        public AdvancedSkinModel Advanced;
        public CharacterBody Body;
        public Transform[] NativeBones;
        public Mesh NativeMesh;
        public Material[] NativeMaterials;

        /// <summary>
        /// Every Unity log line is recorded so tests can assert exact warnings; Dispose
        /// unsubscribes.
        /// </summary>
        public Host() { Application.logMessageReceived += Log; }
        void Log(string condition, string stack, LogType type) { Logs.Add(condition); }

        public static Pose P(float x, float y, float z) { return new Pose(new V3(x, y, z), Q4.Identity, new V3(1, 1, 1)); }
        public static Pose Turn(float degrees) {
            // degrees·π/360 is half the angle, as a quaternion needs: 30 degrees gives r = π/12,
            // so the z and w parts are about 0.259 and 0.966.
            var r = degrees * Math.PI / 360; return new Pose(new V3(0, 0, 0), new Q4(0, 0, (float)Math.Sin(r), (float)Math.Cos(r)), new V3(1, 1, 1));
        }
        public static MotionClip Clip(string id, bool loop, int bone, params Pose[] keys) {
            // One track on one bone.
            return new MotionClip { Id = id, Loop = loop, Tracks = new[] { new Track { Bone = bone, Keys = keys } } };
        }

        /// <summary>Bones: root, body (under root), then a leg: hip, knee, foot.</summary>
        public static MotionBank Bank(params MotionClip[] clips) {
            // The idle clip always comes first, keyed on the body at its rest height, so the clips
            // passed in follow it.
            return new MotionBank {
                SkinId = "skin" + (++count),
                Bones = new[] {
                    new Bone { Name = "root", Parent = -1, Rest = P(0, 0, 0) },
                    new Bone { Name = "body", Parent = 0, Rest = P(0, 0, 1) },
                    new Bone { Name = "hip", Parent = 1, Rest = P(0.2f, 0, 0) },
                    new Bone { Name = "knee", Parent = 2, Rest = P(0, 0, -0.5f) },
                    new Bone { Name = "foot", Parent = 3, Rest = P(0, 0, -0.5f) },
                },
                Clips = new[] { Clip("idle", false, 1, P(0, 0, 1)) }.Concat(clips).ToArray(),
                BoundsCenter = new V3(0, 0, 1), BoundsSize = new V3(2, 2, 2)
            };
        }

        public static AdvancedSkinDefinition Definition(MotionBank bank) {
            // One bind pose slot per bank bone, all left at zero.
            return new AdvancedSkinDefinition { Mesh = new Mesh { name = bank.SkinId, bindposes = new Matrix4x4[bank.Bones.Length] }, Motion = bank };
        }

        /// <summary>A mod's registration: the definition, then the skin for its mesh.</summary>
        public SkinDef Register(AdvancedSkinDefinition definition) {
            // The definition is registered first, then the skin for its mesh; the application
            // registration is kept so Dispose can undo it.
            AdvancedSkinRegistry.Register(definition);
            var skin = new SkinDef { name = definition.Motion.SkinId, mesh = definition.Mesh, materials = new[] { new Material("custom") } };
            owned.Add(AdvancedSkinApplications.Register(skin, definition.Mesh));
            return skin;
        }
        /// <summary>A fresh host with the mod's skin registered, on a built model, the body spawned if asked, and applied.</summary>
        public static Host Start(AdvancedSkinDefinition definition, bool body = true) {
            var host = new Host();
            // The native skin sits at index 0 and the registered skin at 1, which is why Start
            // applies skin 1.
            host.BuildModel(true, host.Register(definition));
            if (body) host.SpawnBody();
            host.Apply(1);
            return host;
        }
        public T Own<T>(T disposable) where T : IDisposable { owned.Add(disposable); return disposable; }

        /// <summary>The game's model: renderer with native bones, animator, locator, skin controller.</summary>
        public Host BuildModel(bool advanced = true, params SkinDef[] skins) {
            Model = new GameObject("CrocoModel");
            var armature = new GameObject("Armature").transform; armature.SetParent(Model.transform, false);
            // Three native bones under a shared Armature; "chest" and "UpperArmL" are the child
            // names the attachment tests use.
            NativeBones = new[] { "pelvis", "chest", "UpperArmL" }.Select(n => new GameObject(n).transform).ToArray();
            foreach (var bone in NativeBones) bone.SetParent(armature, false);
            NativeMesh = new Mesh { name = "native", bindposes = new Matrix4x4[NativeBones.Length] };
            NativeMaterials = new[] { new Material("native") };
            var mesh = new GameObject("CrocoMesh"); mesh.transform.SetParent(Model.transform, false);
            Renderer = mesh.AddComponent<SkinnedMeshRenderer>();
            Renderer.sharedMesh = NativeMesh; Renderer.sharedMaterials = NativeMaterials;
            // pelvis is the root bone.
            Renderer.bones = NativeBones; Renderer.rootBone = NativeBones[0];
            Renderer.localBounds = new Bounds(new Vector3(0, 1, 0), new Vector3(3, 3, 3));
            Animator = Model.AddComponent<Animator>();
            // Layer 0; tests add the Aim and Death layers after it as indexes 1 and 2.
            Animator.layers.Add(new AnimatorLayer("Body"));
            // Maps each native bone by name, so display rules can resolve their child names.
            Model.AddComponent<ChildLocator>().transformPairs = NativeBones.Select(b => new ChildLocator.NameTransformPair { name = b.name, transform = b }).ToArray();
            CharacterModel = Model.AddComponent<CharacterModel>();
            CharacterModel.modelRenderer = Renderer;
            Skins = Model.AddComponent<ModelSkinController>();
            var native = new SkinDef { name = "native", mesh = NativeMesh, materials = NativeMaterials };
            Skins.skins = new[] { native }.Concat(skins).ToArray();
            if (advanced) {
                Advanced = Model.AddComponent<AdvancedSkinModel>();
                // The native template is captured while the renderer still holds the native mesh,
                // bones and materials, before any skin is applied.
                Advanced.CaptureNativeTemplate(Renderer, Animator);
            }
            return this;
        }

        /// <summary>The body the game spawns for the model; its Awake raises onBodyAwakeGlobal.</summary>
        public CharacterBody SpawnBody() {
            BodyObject = new GameObject("CrocoBody");
            BodyObject.AddComponent<ModelLocator>().modelTransform = Model.transform;
            // Starts grounded; tests clear this to put the body in the air.
            BodyObject.AddComponent<CharacterMotor>().isGrounded = true;
            BodyObject.AddComponent<HealthComponent>();
            Body = BodyObject.AddComponent<CharacterBody>();
            // Links the model back to its body.
            CharacterModel.body = Body;
            return Body;
        }

        /// <summary>Applies a skin the way the game does and lets its apply run to the end.</summary>
        public void Apply(int skin) { Skins.ApplySkin(skin); Frame.Step(); }

        public void Play(int layer, string clip, float normalizedTime, int state = 1) {
            var l = Animator.layers[layer];
            // state sets the state hash; normalizedTime is the playback position.
            l.current = new AnimatorStateInfo { fullPathHash = state, normalizedTime = normalizedTime };
            // The layer's clip list is replaced by one clip at full weight, named as the binding's
            // native clip.
            l.currentClips.Clear(); l.currentClips.Add(new AnimatorClipInfo(new AnimationClip(clip), 1));
        }

        public SkinRigDriver Driver { get { return Model.GetComponent<SkinRigDriver>(); } }
        /// <summary>
        /// Searches the renderer's current bones, so the same name can find a different transform
        /// before and after an apply; First throws when no bone has that name.
        /// </summary>
        public Transform Bone(string name) { return Renderer.bones.First(b => b.name == name); }

        public void Dispose() {
            // Registrations are undone newest first, then the frame loop is cleared and the log
            // handler removed.
            foreach (var d in Enumerable.Reverse(owned)) d.Dispose();
            Frame.Clear();
            Application.logMessageReceived -= Log;
        }
    }
}
