/*
 * Records, once per display transform, the parent and the local position, rotation and scale of
 * item and equipment displays right after the game creates them on a model that has
 * AdvancedSkinModel. Install and Remove attach and detach a hook around
 * CharacterModel.InstantiateDisplayRuleGroup. The hook snapshots the model's existing displays,
 * runs the game's method, and stores origins only for objects absent from the snapshot, which
 * TryGet then reads.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace Eclipse.AdvancedSkins
{
    // Preserves equipment/item display rules' original material-local origins without
    // ever changing an attachment's own procedural rotation.
    internal static class NativeItemDisplayOrigins
    {
        internal sealed class Origin
        {
            internal Transform Parent;
            internal Vector3 Position, Scale;
            internal Quaternion Rotation;
        }
        /// <summary>
        /// Weak table: its entries do not keep display transforms alive.
        /// </summary>
        static readonly ConditionalWeakTable<Transform, Origin> origins = new ConditionalWeakTable<Transform, Origin>();

        internal static bool TryGet(Transform display, out Origin origin)
        {
            return origins.TryGetValue(display, out origin);
        }

        internal static void Install() { On.RoR2.CharacterModel.InstantiateDisplayRuleGroup += Observe; }
        internal static void Remove() { On.RoR2.CharacterModel.InstantiateDisplayRuleGroup -= Observe; }

        // Snapshot the known display references first and register only newly
        // created transforms.
        static List<GameObject> Objects(CharacterModel model, ItemIndex item, EquipmentIndex equipment)
        {
            // Item displays take precedence; with neither an item nor equipment the result is
            // null, which callers treat as empty.
            return item == ItemIndex.None ?
                (equipment == EquipmentIndex.None ? null : model.GetEquipmentDisplayObjects(equipment)) :
                model.GetItemDisplayObjects(item);
        }

        static void Observe(On.RoR2.CharacterModel.orig_InstantiateDisplayRuleGroup orig,
            CharacterModel self, DisplayRuleGroup rules, ItemIndex item,
            EquipmentIndex equipment, KeyItemIndex key)
        {
            HashSet<GameObject> previous = null;
            if (self && self.GetComponent<AdvancedSkinModel>())
            {
                // If the snapshot fails, previous stays null and the game's method runs
                // unobserved.
                try { previous = new HashSet<GameObject>(Objects(self, item, equipment) ?? new List<GameObject>()); }
                catch (System.Exception e) { Debug.LogWarning("ECLIPSE_ATTACHMENT_OBSERVER_UNAVAILABLE " + e); }
            }
            orig(self, rules, item, equipment, key);
            if (previous == null) return;
            try
            {
                foreach (var display in Objects(self, item, equipment) ?? new List<GameObject>())
                    if (display && !previous.Contains(display))
                    {
                        var transform = display.transform;
                        // The first origin recorded is kept, and the check avoids a duplicate key,
                        // which the table would reject by throwing.
                        if (!origins.TryGetValue(transform, out _))
                        {
                        origins.Add(transform, new Origin
                        {
                                Parent = transform.parent, Position = transform.localPosition,
                                Rotation = transform.localRotation, Scale = transform.localScale
                            });
                        }
                    }
            }
            catch (System.Exception e) { Debug.LogWarning("ECLIPSE_ATTACHMENT_OBSERVATION_FAILED " + e); }
        }
    }
}
