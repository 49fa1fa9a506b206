/*
 * Stand-in for the game's API (RoR2, RoR2.ContentManagement): skins and their apply,
 * character models with item displays, bodies, motors, health, entity state machines, child
 * locators and the display helpers. Each holds plain state the host sets. SkinDef.ApplyAsync runs
 * the hooks of On.RoR2.SkinDef.ApplyAsync around a plain native apply, and
 * CharacterModel.InstantiateDisplayRuleGroup runs its hooks around a plain display creation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using KinematicCharacterController;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2 {
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum KeyItemIndex { None = -1 }

    /// <summary>A skin: the mesh and materials its native apply puts on the model's renderer.</summary>
    public sealed class SkinDef : UnityEngine.Object {
        public Mesh mesh;
        public Material[] materials;
        public IEnumerator ApplyAsync(GameObject modelObject, List<AssetReferenceT<Material>> loadedMaterials, List<AssetReferenceT<Mesh>> loadedMeshes, AsyncReferenceHandleUnloadType unloadType) {
            return On.RoR2.SkinDef.Run(NativeApply, this, modelObject, loadedMaterials, loadedMeshes, unloadType);
        }
        /// <summary>
        /// This stub's apply only sets one renderer's mesh and materials after a yielded frame; the
        /// game's SkinDef applies its own lists of renderer infos, mesh replacements and object
        /// activations.
        /// </summary>
        private static IEnumerator NativeApply(SkinDef self, GameObject modelObject, List<AssetReferenceT<Material>> loadedMaterials, List<AssetReferenceT<Mesh>> loadedMeshes, AsyncReferenceHandleUnloadType unloadType) {
            // One frame for the assets to load, then the renderer takes them.
            yield return null;
            var renderer = modelObject.GetComponent<CharacterModel>().modelRenderer;
            renderer.sharedMesh = self.mesh;
            renderer.sharedMaterials = self.materials;
        }
    }

    public sealed class ModelSkinController : MonoBehaviour {
        public SkinDef[] skins = new SkinDef[0];
        public void ApplySkin(int skinIndex) {
            StartCoroutine(skins[skinIndex].ApplyAsync(gameObject, new List<AssetReferenceT<Material>>(), new List<AssetReferenceT<Mesh>>(), AsyncReferenceHandleUnloadType.Default));
        }
    }

    public struct ItemDisplayRule {
        public string childName;
        public GameObject followerPrefab;
        public Vector3 localPos, localAngles, localScale;
    }
    public struct DisplayRuleGroup { public ItemDisplayRule[] rules; }

    public static class ItemCatalog {
        public static string[] itemNames = new string[0];
        public static ItemIndex FindItemIndex(string name) { return (ItemIndex)Array.IndexOf(itemNames, name); }
    }
    public static class EquipmentCatalog {
        public static string[] equipmentNames = new string[0];
        public static EquipmentIndex FindEquipmentIndex(string name) { return (EquipmentIndex)Array.IndexOf(equipmentNames, name); }
    }

    public sealed class CharacterModel : MonoBehaviour {
        private readonly Dictionary<ItemIndex, List<GameObject>> items = new Dictionary<ItemIndex, List<GameObject>>();
        private readonly Dictionary<EquipmentIndex, List<GameObject>> equipment = new Dictionary<EquipmentIndex, List<GameObject>>();
        public CharacterBody body;
        /// <summary>The model's own renderer, which a skin's native apply dresses.</summary>
        public SkinnedMeshRenderer modelRenderer;
        public List<GameObject> GetItemDisplayObjects(ItemIndex itemIndex) { List<GameObject> list; return items.TryGetValue(itemIndex, out list) ? list : new List<GameObject>(); }
        public List<GameObject> GetEquipmentDisplayObjects(EquipmentIndex equipmentIndex) { List<GameObject> list; return equipment.TryGetValue(equipmentIndex, out list) ? list : new List<GameObject>(); }
        public void InstantiateDisplayRuleGroup(DisplayRuleGroup displayRuleGroup, ItemIndex itemIndex, EquipmentIndex equipmentIndex, KeyItemIndex keyItemIndex) {
            On.RoR2.CharacterModel.Run(NativeInstantiate, this, displayRuleGroup, itemIndex, equipmentIndex, keyItemIndex);
        }
        /// <summary>Each rule's prefab is copied under the locator child it names, at the rule's local pose.</summary>
        private static void NativeInstantiate(CharacterModel self, DisplayRuleGroup group, ItemIndex itemIndex, EquipmentIndex equipmentIndex, KeyItemIndex keyItemIndex) {
            var locator = self.GetComponent<ChildLocator>();
            // Every rule is placed as a parented prefab here; the game's item display rules also
            // carry a rule type, and limb-mask rules hide limbs instead of spawning a prefab.
            foreach (var rule in group.rules) {
                var parent = locator.FindChild(rule.childName);
                if (!parent) continue;
                var display = UnityEngine.Object.Instantiate(rule.followerPrefab, parent);
                display.transform.localPosition = rule.localPos;
                display.transform.localRotation = Quaternion.Euler(rule.localAngles);
                display.transform.localScale = rule.localScale;
                if (itemIndex != ItemIndex.None) Add(self.items, itemIndex, display);
                else if (equipmentIndex != EquipmentIndex.None) Add(self.equipment, equipmentIndex, display);
            }
        }
        private static void Add<T>(Dictionary<T, List<GameObject>> lists, T key, GameObject display) {
            List<GameObject> list;
            if (!lists.TryGetValue(key, out list)) lists[key] = list = new List<GameObject>();
            list.Add(display);
        }
    }

    public sealed class ModelLocator : MonoBehaviour { public Transform modelTransform; }
    /// <summary>
    /// alive is a plain field the host sets in this stub; in the game it is read-only and follows
    /// the component's health.
    /// </summary>
    public sealed class HealthComponent : MonoBehaviour { public bool alive = true; }

    public sealed class CharacterMotor : MonoBehaviour {
        public Vector3 velocity, moveDirection, estimatedGroundNormal = Vector3.up;
        public bool isGrounded, hasEffectiveAuthority = true;
        public KinematicCharacterMotor Motor { get { return GetComponent<KinematicCharacterMotor>(); } }
    }

    public sealed class CharacterBody : MonoBehaviour {
        public static event Action<CharacterBody> onBodyAwakeGlobal;
        public ModelLocator modelLocator { get { return GetComponent<ModelLocator>(); } }
        public CharacterMotor characterMotor { get { return GetComponent<CharacterMotor>(); } }
        public HealthComponent healthComponent { get { return GetComponent<HealthComponent>(); } }
        private void Awake() { var e = onBodyAwakeGlobal; if (e != null) e(this); }
    }

    public sealed class EntityStateMachine : MonoBehaviour {
        public string customName;
        public EntityStates.EntityState state;
    }

    public sealed class ChildLocator : MonoBehaviour {
        [Serializable]
        public struct NameTransformPair { public string name; public Transform transform; }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];
        public Transform FindChild(string childName) {
            foreach (var pair in transformPairs) if (pair.name == childName) return pair.transform;
            return null;
        }
    }

    public sealed class LimbMatcher : MonoBehaviour {
        [Serializable]
        public struct LimbPair { public Transform originalTransform; public string targetChildLimb; }
        public LimbPair[] limbPairs = new LimbPair[0];
    }

    public sealed class FixedScale : MonoBehaviour { }

    public sealed class GlassesSize : MonoBehaviour { public Transform glassesModelBase, glassesBridgeLeft, glassesBridgeRight; }
}

namespace RoR2.ContentManagement {
    public enum AsyncReferenceHandleUnloadType { Default }
}
