/*
 * Stand-in for the hook events of the game's methods (On.RoR2): each event takes hooks that wrap
 * the original method; the last hook added runs outermost, and each receives the next one in as
 * orig.
 */
using System.Collections;
using System.Collections.Generic;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace On.RoR2 {
    public static class SkinDef {
        public delegate IEnumerator orig_ApplyAsync(global::RoR2.SkinDef self, GameObject modelObject, List<AssetReferenceT<Material>> loadedMaterials, List<AssetReferenceT<Mesh>> loadedMeshes, AsyncReferenceHandleUnloadType unloadType);
        public delegate IEnumerator hook_ApplyAsync(orig_ApplyAsync orig, global::RoR2.SkinDef self, GameObject modelObject, List<AssetReferenceT<Material>> loadedMaterials, List<AssetReferenceT<Mesh>> loadedMeshes, AsyncReferenceHandleUnloadType unloadType);
        public static event hook_ApplyAsync ApplyAsync;
        /// <summary>
        /// Hooks in this stub run only when Run is called with the original delegate. MonoMod's
        /// HookGen events instead detour the game's method as soon as a hook is added, and they
        /// have no Run member.
        /// </summary>
        internal static IEnumerator Run(orig_ApplyAsync original, global::RoR2.SkinDef self, GameObject modelObject, List<AssetReferenceT<Material>> loadedMaterials, List<AssetReferenceT<Mesh>> loadedMeshes, AsyncReferenceHandleUnloadType unloadType) {
            var chain = original;
            if (ApplyAsync != null)
                foreach (hook_ApplyAsync hook in ApplyAsync.GetInvocationList()) { var inner = chain; chain = (s, m, a, b, u) => hook(inner, s, m, a, b, u); }
            return chain(self, modelObject, loadedMaterials, loadedMeshes, unloadType);
        }
    }

    public static class CharacterModel {
        public delegate void orig_InstantiateDisplayRuleGroup(global::RoR2.CharacterModel self, global::RoR2.DisplayRuleGroup displayRuleGroup, global::RoR2.ItemIndex itemIndex, global::RoR2.EquipmentIndex equipmentIndex, global::RoR2.KeyItemIndex keyItemIndex);
        public delegate void hook_InstantiateDisplayRuleGroup(orig_InstantiateDisplayRuleGroup orig, global::RoR2.CharacterModel self, global::RoR2.DisplayRuleGroup displayRuleGroup, global::RoR2.ItemIndex itemIndex, global::RoR2.EquipmentIndex equipmentIndex, global::RoR2.KeyItemIndex keyItemIndex);
        public static event hook_InstantiateDisplayRuleGroup InstantiateDisplayRuleGroup;
        internal static void Run(orig_InstantiateDisplayRuleGroup original, global::RoR2.CharacterModel self, global::RoR2.DisplayRuleGroup displayRuleGroup, global::RoR2.ItemIndex itemIndex, global::RoR2.EquipmentIndex equipmentIndex, global::RoR2.KeyItemIndex keyItemIndex) {
            var chain = original;
            if (InstantiateDisplayRuleGroup != null)
                foreach (hook_InstantiateDisplayRuleGroup hook in InstantiateDisplayRuleGroup.GetInvocationList()) { var inner = chain; chain = (s, g, i, e, k) => hook(inner, s, g, i, e, k); }
            chain(self, displayRuleGroup, itemIndex, equipmentIndex, keyItemIndex);
        }
    }
}
