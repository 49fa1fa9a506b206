// The library in use on the stand-in host: a skin mod's part (bank, mesh, audio, registration)
// and the host's part (the model, the skin apply, the animator state and the frames).
using System;
using System.IO;
using System.Linq;
using Eclipse.AdvancedSkins;
using RoR2;
using UnityEngine;
using UnityEngine.Audio;

static class Program {
    /// <summary>
    /// Pose at the given position with the identity rotation and unit scale.
    /// </summary>
    static Pose At(float x, float y, float z) { return new Pose(new V3(x, y, z), Q4.Identity, new V3(1, 1, 1)); }

    static void Main() {
        // Prints only log text that begins with ECLIPSE_.
        Application.logMessageReceived += (text, stack, type) => { if (text.StartsWith("ECLIPSE_")) Console.WriteLine("log: " + text); };

        // The skin mod's motion: three bones, an idle clip and a looping walk with a footstep.
        var walk = new MotionClip {
            Id = "walk", Loop = true, Duration = 0.8f,
            Tracks = new[] { new Track { Bone = 1, Keys = new[] { At(0, 0, 1), At(0, 0.1f, 0.95f) } },
                             new Track { Bone = 2, Keys = new[] { At(0.2f, 0.3f, -0.9f), At(0.2f, -0.3f, -0.9f) } } },
            Cues = new[] { new Cue { Phase = 0.5f, Sound = "footstep" } }
        };
        // Foot hangs from body and body from root. Both bindings keep Layer "*" and Clock
        // Normalized, so the animator clips Idle and Walk on any layer map to idle and walk by
        // normalised time.
        var bank = new MotionBank {
            SkinId = "ExampleSkin",
            Bones = new[] { new Bone { Name = "root", Rest = At(0, 0, 0) }, new Bone { Name = "body", Parent = 0, Rest = At(0, 0, 1) },
                            new Bone { Name = "foot", Parent = 1, Rest = At(0.2f, 0, -0.9f) } },
            Clips = new[] { new MotionClip { Id = "idle", Tracks = new[] { new Track { Bone = 1, Keys = new[] { At(0, 0, 1) } } } }, walk },
            Bindings = new[] { new MotionBinding { NativeClip = "Idle", Clip = "idle", Group = "base" },
                               new MotionBinding { NativeClip = "Walk", Clip = "walk", Group = "base" } },
            BoundsCenter = new V3(0, 0, 1), BoundsSize = new V3(2, 2, 2)
        };

        // Its mesh, in the format SkinMesh reads: one triangle skinned to the three bones.
        var bytes = new MemoryStream();
        // leaveOpen is true, so the MemoryStream stays open after the writer is disposed, for the
        // rewind and read below.
        using (var w = new BinaryWriter(bytes, System.Text.Encoding.UTF8, true)) {
            // After the tag, the two 3s match the three vertices and three indices written below;
            // the last value is the bank's bone count.
            w.Write(827151173u); w.Write(3); w.Write(3); w.Write(bank.Bones.Length);
            for (int v = 0; v < 3; v++) {
                // Eight floats per vertex; for v = 2 they are 2, 0, 1, 0, 1, 0, 1, 0.
                foreach (float f in new[] { v, 0, 1, 0, 1, 0, v / 2f, 0 }) w.Write(f);
                // Vertex v takes id v, and the next line gives the first slot weight 1 and the
                // rest 0, so each corner follows one bone.
                foreach (int id in new[] { v, 0, 0, 0 }) w.Write(id);
                foreach (float f in new[] { 1f, 0, 0, 0 }) w.Write(f);
            }
            foreach (int i in new[] { 0, 1, 2 }) w.Write(i);
        }
        // Rewinds to the header so SkinMesh.Read starts there.
        bytes.Position = 0;
        var mesh = SkinMesh.Read(bytes, bank);

        // Its audio: the footstep on the foot bone, through Unity audio sources.
        var listener = new GameObject("Camera").AddComponent<AudioListener>();
        var mixer = new AudioMixerGroup("SFX");
        // The footstep plays on the foot bone; its clip, 22050 samples at 44100 Hz, lasts half a
        // second. CreateAudio builds a new router on each call, all sharing this profile, listener
        // and mixer group.
        var profile = new SkinSoundProfile();
        profile.Cues.Add("footstep", new SkinSound { Id = "footstep", Anchor = "foot", Provenance = "example",
            Asset = new UnityClipSoundAsset { Clips = new[] { AudioClip.Create("step_01", 22050, 1, 44100, false) } } });
        var definition = new AdvancedSkinDefinition {
            Mesh = mesh, Motion = bank,
            CreateAudio = anchor => new SkinAudioRouter(profile, new UnitySkinSoundBackend(listener, mixer), anchor)
        };

        // The game's model: a renderer on native bones, an animator, a locator and the skins.
        var model = new GameObject("CrocoModel");
        var nativeBones = new[] { "pelvis", "chest" }.Select(n => new GameObject(n).transform).ToArray();
        foreach (var b in nativeBones) b.SetParent(model.transform, false);
        var nativeMesh = new Mesh { name = "native", bindposes = new Matrix4x4[2] };
        var renderer = new GameObject("CrocoMesh").AddComponent<SkinnedMeshRenderer>();
        renderer.transform.SetParent(model.transform, false);
        renderer.sharedMesh = nativeMesh; renderer.sharedMaterials = new[] { new Material("native") };
        renderer.bones = nativeBones; renderer.rootBone = nativeBones[0];
        var animator = model.AddComponent<Animator>();
        var layer = new AnimatorLayer("Body"); animator.layers.Add(layer);
        model.AddComponent<ChildLocator>();
        model.AddComponent<CharacterModel>().modelRenderer = renderer;
        var skins = model.AddComponent<ModelSkinController>();
        var customSkin = new SkinDef { name = "ExampleSkin", mesh = mesh, materials = new[] { new Material("custom") } };
        // Index 0 is the native skin and 1 the custom one, as ApplySkin(1) and ApplySkin(0) pick
        // below.
        skins.skins = new[] { new SkinDef { name = "native", mesh = nativeMesh, materials = renderer.sharedMaterials }, customSkin };
        // Captures the renderer and animator while they still hold the native mesh, materials and
        // bones.
        model.AddComponent<AdvancedSkinModel>().CaptureNativeTemplate(renderer, animator);

        // The mod registers its skin; the game spawns the body, then applies the skin.
        AdvancedSkinRegistry.Register(definition);
        var registration = AdvancedSkinApplications.Register(customSkin, mesh);
        var body = new GameObject("CrocoBody");
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        body.AddComponent<CharacterBody>();
        // The skin's apply yields a frame before it sets the renderer, hence the step before the
        // bones are printed.
        skins.ApplySkin(1);
        Frame.Step();
        Console.WriteLine("renderer bones: " + string.Join(", ", renderer.bones.Select(b => b.name)) + " under " + renderer.rootBone.parent.name);

        // Enters state hash 1 at time 0; the clip named Walk matches the walk binding.
        layer.current = new AnimatorStateInfo { fullPathHash = 1, normalizedTime = 0 };
        layer.currentClips.Add(new AnimatorClipInfo(new AnimationClip("Walk"), 1));
        bool heard = false;
        for (int frame = 1; frame <= 30; frame++) {
            // Runs from 1/30 to 1, and the looping walk samples 1 as 0. At frame 12, 0.4 gives x =
            // 0.8 over two keys, so the foot's y is 0.3 − 0.6 × 0.8 = −0.18.
            layer.current.normalizedTime = frame / 30f;
            Frame.Step(1 / 30f);
            // Frames 6 and 12 are phases 0.2 and 0.4 of the walk.
            if (frame == 6 || frame == 12)
                foreach (var bone in renderer.bones) Console.WriteLine("frame " + frame + " " + bone.name + " " + bone.localPosition + " " + bone.localRotation);
            // The footstep cue sits at phase 0.5, reached at frame 15; this looks for a playing
            // source under the last renderer bone.
            var source = renderer.bones.Last().GetComponentsInChildren<AudioSource>(false).FirstOrDefault(s => s.isPlaying);
            // A null source converts to false, so this prints on the first frame of each run of
            // playing frames.
            if (source && !heard) Console.WriteLine("frame " + frame + ": playing " + source.clip.name + " on " + source.transform.parent.name + " at volume " + source.volume);
            heard = source;
        }

        // The native apply sets the renderer back to the mesh named native, after its own yielded
        // frame.
        skins.ApplySkin(0);
        Frame.Step();
        Console.WriteLine("native skin: bones " + string.Join(", ", renderer.bones.Select(b => b.name)) + ", mesh " + renderer.sharedMesh.name);
        registration.Dispose();
    }
}
