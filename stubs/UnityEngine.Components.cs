/*
 * Stand-in for the Unity engine's assets and built-in components (UnityEngine, .Audio,
 * .Rendering): Mesh, Material, renderers, the Animator, audio sources, clips, listener and mixer
 * group, and Rigidbody. Nothing is drawn or heard; each holds the state the callers set and read.
 * The Animator's state is set by the host through its layers and SetFloat.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine {
    public sealed class Mesh : Object {
        /// <summary>Blend shape names; nothing reads a shape's deltas back, so they are not kept.</summary>
        private List<string> shapes = new List<string>();
        /// <summary>
        /// Arrays are the mesh's own storage: changing an element of vertices changes the mesh,
        /// while Unity's getters return copies.
        /// </summary>
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector4[] tangents = new Vector4[0];
        public Vector2[] uv = new Vector2[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public int[] triangles = new int[0];
        public IndexFormat indexFormat;
        public Bounds bounds;
        public int vertexCount { get { return vertices.Length; } }
        public int blendShapeCount { get { return shapes.Count; } }
        public string GetBlendShapeName(int index) { return shapes[index]; }
        /// <summary>
        /// Each call adds a new shape and drops the deltas and the frame weight, where Unity adds a
        /// frame to an existing shape of the same name.
        /// </summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents) {
            if (deltaVertices.Length != vertices.Length) throw new ArgumentException("Blend shape size");
            shapes.Add(shapeName);
        }
        public void RecalculateBounds() {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices) {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        /// <summary>
        /// tangents, uv and boneWeights stay shared with the original here, while Unity's copy owns
        /// all its data.
        /// </summary>
        internal override Object Clone(Dictionary<Object, Object> map) {
            var copy = (Mesh)base.Clone(map);
            copy.shapes = new List<string>(shapes);
            copy.vertices = (Vector3[])vertices.Clone(); copy.normals = (Vector3[])normals.Clone();
            copy.bindposes = (Matrix4x4[])bindposes.Clone(); copy.triangles = (int[])triangles.Clone();
            return copy;
        }
    }

    public sealed class Material : Object {
        public Material(string name) { this.name = name; }
    }

    public class Renderer : Component {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
    }

    public sealed class SkinnedMeshRenderer : Renderer {
        private readonly Dictionary<int, float> blendWeights = new Dictionary<int, float>();
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
        public float GetBlendShapeWeight(int index) { float w; return blendWeights.TryGetValue(index, out w) ? w : 0f; }
        public void SetBlendShapeWeight(int index, float value) { blendWeights[index] = value; }
    }

    public sealed class Rigidbody : Component { }
    public sealed class RuntimeAnimatorController : Object { }
    public sealed class AnimationClip : Object {
        public AnimationClip(string name) { this.name = name; }
    }

    public struct AnimatorStateInfo { public int fullPathHash; public float normalizedTime; }
    public struct AnimatorTransitionInfo { public float normalizedTime; }
    public struct AnimatorClipInfo {
        public AnimationClip clip; public float weight;
        public AnimatorClipInfo(AnimationClip clip, float weight) { this.clip = clip; this.weight = weight; }
    }

    /// <summary>What one animator layer shows this frame; the host fills it.</summary>
    public sealed class AnimatorLayer {
        public string name;
        public float weight = 1f;
        public AnimatorStateInfo current, next;
        public readonly List<AnimatorClipInfo> currentClips = new List<AnimatorClipInfo>(), nextClips = new List<AnimatorClipInfo>();
        public bool inTransition;
        public float transitionProgress;
        public AnimatorLayer(string name) { this.name = name; }
    }

    public sealed class Animator : Behaviour {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public readonly List<AnimatorLayer> layers = new List<AnimatorLayer>();
        public RuntimeAnimatorController runtimeAnimatorController;
        public int layerCount { get { return layers.Count; } }
        public string GetLayerName(int layer) { return layers[layer].name; }
        public float GetLayerWeight(int layer) { return layers[layer].weight; }
        public bool IsInTransition(int layer) { return layers[layer].inTransition; }
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layer) { return new AnimatorTransitionInfo { normalizedTime = layers[layer].transitionProgress }; }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) { return layers[layer].current; }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) { return layers[layer].inTransition ? layers[layer].next : default(AnimatorStateInfo); }
        public void GetCurrentAnimatorClipInfo(int layer, List<AnimatorClipInfo> clips) { clips.Clear(); clips.AddRange(layers[layer].currentClips); }
        public void GetNextAnimatorClipInfo(int layer, List<AnimatorClipInfo> clips) { clips.Clear(); if (layers[layer].inTransition) clips.AddRange(layers[layer].nextClips); }
        /// <summary>
        /// An unset name reads 0 and SetFloat adds it, where Unity warns that the parameter does
        /// not exist.
        /// </summary>
        public float GetFloat(string name) { float v; return floats.TryGetValue(name, out v) ? v : 0f; }
        public void SetFloat(string name, float value) { floats[name] = value; }
    }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object {
        public float length { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) {
            return new AudioClip { name = name, length = (float)lengthSamples / frequency };
        }
    }

    public sealed class AudioListener : Behaviour { }

    /// <summary>Plays from Play until its clip's length has passed, or until Stop.</summary>
    public sealed class AudioSource : Behaviour {
        private float started = float.NegativeInfinity;
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public AudioRolloffMode rolloffMode;
        public bool playOnAwake = true, loop;
        public float spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f, volume = 1f, pitch = 1f;
        /// <summary>
        /// pitch is ignored, so a clip counts as playing for its length at any pitch, unlike Unity,
        /// and nothing starts on its own for playOnAwake.
        /// </summary>
        public bool isPlaying { get { return clip && isActiveAndEnabled && (loop ? !float.IsNegativeInfinity(started) : Time.time - started < clip.length); } }
        public void Play() { started = Time.time; }
        public void Stop() { started = float.NegativeInfinity; }
    }
}

namespace UnityEngine.Audio {
    public sealed class AudioMixerGroup : Object {
        public AudioMixerGroup(string name) { this.name = name; }
    }
}

namespace UnityEngine.Rendering {
    public enum IndexFormat { UInt16, UInt32 }
}
