/*
 * Hides the renderers of the two fist effect objects that a BaseLeap state holds while that state
 * runs on the character behind a given skinned mesh, then puts them back. Update is polled: it
 * resolves the actor, gathers fists from every state machine currently in a BaseLeap, and passes
 * each one to a CosmeticRendererLease. Disposing the lease restores the enabled flags it recorded.
 * Update disposes the lease whenever the actor or the set of fists changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates.Croco;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Eclipse.AdvancedSkins {
    // Owns hide/restore transactions so disposal can never leave a shared VFX
    // prefab disabled, while also making repeated renderer hides idempotent.
    public sealed class CosmeticRendererLease : IDisposable {
        /// <summary>
        /// Maps each renderer to the enabled flag it had when first hidden; later hides keep that
        /// first value, so hiding twice cannot record false as the original.
        /// </summary>
        readonly Dictionary<Renderer, bool> owned = new Dictionary<Renderer, bool>();
        public void Hide(GameObject instance) {
            if (!instance) return;
            foreach (var r in instance.GetComponentsInChildren<Renderer>(true)) {
                if (!owned.ContainsKey(r)) owned.Add(r, r.enabled);
                r.enabled = false;
            }
        }
        public void Dispose() {
            // Destroyed renderers are skipped, and a renderer that something else re-enabled in
            // the meantime is left as it is.
            foreach (var e in owned)
                if (e.Key && !e.Key.enabled) e.Key.enabled = e.Value;
            owned.Clear();
        }
    }
    public sealed class CrocoLeapCosmetics : ISkinEffectDriver {
        static FieldInfo Field(string name) {
            return typeof(BaseLeap).GetField(name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }
        /// <summary>
        /// Looked up once by reflection, including non-public fields; if either lookup fails, every
        /// constructor call throws.
        /// </summary>
        static readonly FieldInfo left = Field("leftFistEffectInstance");
        static readonly FieldInfo right = Field("rightFistEffectInstance");
        readonly SkinnedMeshRenderer renderer;
        readonly CosmeticRendererLease lease = new CosmeticRendererLease();
        readonly HashSet<GameObject> previous = new HashSet<GameObject>();
        CharacterBody actor; EntityStateMachine[] machines; bool disposed;
        public CrocoLeapCosmetics(SkinnedMeshRenderer renderer) {
            if (!renderer || left == null || right == null ||
                left.FieldType != typeof(GameObject) || right.FieldType != typeof(GameObject))
                throw new ArgumentException("Validated Croco leap effect fields required");
            this.renderer = renderer;
        }
        public void Update() {
            if (disposed) return;
            var resolved = CrocoModelActor.Resolve(renderer);
            if (resolved != actor) {
                lease.Dispose(); previous.Clear();
                actor = resolved;
                machines = actor ? actor.GetComponents<EntityStateMachine>() : null;
            }
            if (!actor || !actor.modelLocator || !actor.modelLocator.modelTransform || machines == null) return;
            var active = new HashSet<GameObject>();
            foreach (var machine in machines) {
                if (machine && machine.state is BaseLeap leap) foreach (var f in new[] { left, right }) {
                    var fist = f.GetValue(leap) as GameObject;
                    // Only fists in a loaded scene and under this actor's model transform count,
                    // so prefab assets and objects belonging to another model are not touched.
                    if (fist && fist.scene.IsValid() && fist.transform.IsChildOf(actor.modelLocator.modelTransform))
                        active.Add(fist);
                }
            }
            // The lease is reset only when the set of fists changes; with an unchanged set, Hide
            // just disables the same renderers again each tick.
            if (!previous.SetEquals(active)) {
                lease.Dispose(); previous.Clear();
                foreach (var fist in active) previous.Add(fist);
            }
            foreach (var fist in active) lease.Hide(fist);
        }
        public void Dispose() {
            if (disposed) return;
            lease.Dispose(); previous.Clear(); machines = null; actor = null;
            disposed = true;
        }
    }
}
