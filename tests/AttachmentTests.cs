// Item display attachments, made by the definition's CreateAttachments on the applied rig,
// for displays the game creates through CharacterModel.InstantiateDisplayRuleGroup.
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;
using static Eclipse.AdvancedSkins.Tests.Host;

namespace Eclipse.AdvancedSkins.Tests {
    public class AttachmentTests {
        /// <summary>
        /// The native placement (y 0.1, 90 degrees about y, unit scale) matches Display's defaults,
        /// so a display made by Display fits the rule's source signature; the custom position is
        /// 0.3 along z.
        /// </summary>
        static SkinItemAttachmentRule Rule(string id, string catalog, string prefab, string child, string bone) {
            return new SkinItemAttachmentRule { id = id, catalogName = catalog, prefabName = prefab, nativeChild = child, bone = bone,
                nativePosition = new Vector3(0, 0.1f, 0), nativeAngles = new Vector3(0, 90, 0), nativeScale = Vector3.one, position = new Vector3(0, 0, 0.3f), scale = Vector3.one };
        }
        /// <summary>
        /// Passing a y other than 0.1 produces a display that no longer fits a rule's native
        /// placement.
        /// </summary>
        static ItemDisplayRule Display(GameObject prefab, string child, float y = 0.1f) {
            return new ItemDisplayRule { followerPrefab = prefab, childName = child, localPos = new Vector3(0, y, 0), localAngles = new Vector3(0, 90, 0), localScale = Vector3.one };
        }
        static GameObject Glasses() {
            var prefab = new GameObject("DisplayGlasses");
            var size = prefab.AddComponent<GlassesSize>();
            // All three GlassesSize transforms are the prefab root, so a width change shows in the
            // display's own local scale.
            size.glassesModelBase = size.glassesBridgeLeft = size.glassesBridgeRight = prefab.transform;
            return prefab;
        }
        /// <summary>A three-bone wire, upper arm to hand 0.3 apart, skinned by its own renderer.</summary>
        static GameObject Razorwire() {
            var prefab = new GameObject("DisplayRazorwireLeft");
            var names = new[] { "upper_arm.l", "lower_arm.l", "hand.l" };
            var bones = new Transform[3];
            for (int i = 0; i < 3; i++) {
                bones[i] = new GameObject(names[i]).transform;
                bones[i].SetParent(i == 0 ? prefab.transform : bones[i - 1], false);
                if (i > 0) bones[i].localPosition = new Vector3(0, -0.3f, 0);
            }
            // Pairs each wire bone with the native child it follows: upper arm, lower arm, hand.
            prefab.AddComponent<LimbMatcher>().limbPairs = bones.Select((b, i) => new LimbMatcher.LimbPair { originalTransform = b, targetChildLimb = new[] { "UpperArmL", "LowerArmL", "HandL" }[i] }).ToArray();
            var wire = new GameObject("wire"); wire.transform.SetParent(prefab.transform, false);
            var renderer = wire.AddComponent<SkinnedMeshRenderer>();
            renderer.bones = bones; renderer.rootBone = bones[0];
            // Each bind pose is a pure translation by the negated world position of its bone at
            // build time.
            renderer.sharedMesh = new Mesh { bindposes = bones.Select(b => Matrix4x4.TRS(-b.position, Quaternion.identity, Vector3.one)).ToArray() };
            return prefab;
        }

        static Host Start(params SkinItemAttachmentRule[] rules) {
            // Index 0 is Glasses, 1 Thorns and 2 Hat, matching the item indexes that Create
            // passes.
            ItemCatalog.itemNames = new[] { "Glasses", "Thorns", "Hat" };
            var definition = Definition(Bank());
            // Attachments are created for the renderer and anchor the rig supplies, against the
            // definition's motion bank.
            definition.CreateAttachments = (renderer, anchor) => new NativeSkinItemAttachments(renderer, anchor, new SkinItemAttachmentProfile(rules, definition.Motion));
            // No body is spawned; the display path needs only the character model.
            return Host.Start(definition, false);
        }
        static void Create(Host host, int item, params ItemDisplayRule[] displays) {
            host.CharacterModel.InstantiateDisplayRuleGroup(new DisplayRuleGroup { rules = displays }, (ItemIndex)item, EquipmentIndex.None, KeyItemIndex.None);
        }

        [Fact]
        public void GameDisplayMovesOntoCustomBoneWithGlassesWidthAndGoesBack() {
            var rule = Rule("specs", "Glasses", "DisplayGlasses", "chest", "body");
            rule.glassesWidth = 1.5f;
            using (var host = Start(rule)) {
                var chest = host.NativeBones[1];
                // Siblings placed before and after the display let the test check that the display
                // returns to its original index, 1.
                new GameObject("before").transform.SetParent(chest, false);
                Create(host, 0, Display(Glasses(), "chest"));
                new GameObject("after").transform.SetParent(chest, false);
                var display = host.CharacterModel.GetItemDisplayObjects((ItemIndex)0).Single().transform;
                // Moved after the game creates it, to check that the relocation keeps the
                // display's live local offset.
                display.localPosition = new Vector3(0, 0.12f, 0);
                Frame.Steps(20, 0.05f);

                // The display sits four levels below the carrier object that the rule's id names.
                var carrier = display.parent.parent.parent.parent;
                Assert.Equal("EclipseItem_specs", carrier.name);
                Assert.Same(host.Bone("body"), carrier.parent);
                Assert.Equal(new Vector3(0, 0.12f, 0), display.localPosition);
                // 0.02 is the 0.12 height set above, less the rule's native height of 0.1.
                Assert.Equal(0.02f, (display.position - carrier.position).magnitude, 4);
                // glassesWidth 1.5 widens only x.
                Assert.Equal(new Vector3(1.5f, 1, 1), display.localScale);

                // Applying the native skin moves the display back under chest at sibling index 1
                // with unit scale. The carrier is destroyed, so Unity's bool check on it is false.
                host.Apply(0);
                Assert.Same(chest, display.parent);
                Assert.Equal(1, display.GetSiblingIndex());
                Assert.Equal(Vector3.one, display.localScale);
                Assert.False(carrier);
            }
        }

        [Fact]
        public void RazorwireDrivesThreeTargetsAndRestoresItsBones() {
            var rule = Rule("wire", "Thorns", "DisplayRazorwireLeft", "UpperArmL", "hip");
            // Three target names, one for each of the wire's three bones.
            rule.razorwireBones = new[] { "hip", "knee", "foot" };
            using (var host = Start(rule)) {
                Create(host, 1, Display(Razorwire(), "UpperArmL"));
                var renderer = host.CharacterModel.GetItemDisplayObjects((ItemIndex)1).Single().GetComponentsInChildren<SkinnedMeshRenderer>(true).Single();
                // Captured before the rig takes over, to compare after restore.
                var own = renderer.bones;
                Frame.Steps(20, 0.05f);
                // Each wire bone ends up under a target named after the rule's razorwire bones, in
                // order.
                Assert.Equal(new[] { "hip", "knee", "foot" }, renderer.bones.Select(b => b.parent.name));
                // The knee sits 0.5 below the hip and the wire's bind length is 0.3.
                Assert.Equal(0.5f / 0.3f, renderer.bones[0].localScale.y, 4);
                // The first wire bone's up axis ends aligned with world -z, checked to four
                // decimals.
                Assert.Equal(0f, (renderer.bones[0].rotation * Vector3.up - new Vector3(0, 0, -1)).magnitude, 4);

                // Applying the native skin returns the renderer's own bone array and root bone.
                host.Apply(0);
                Assert.Equal(own, renderer.bones);
                Assert.Same(own[0], renderer.rootBone);
            }
        }

        [Fact]
        public void MismatchedOrAmbiguousDisplaysStayAndWarnOnce() {
            using (var host = Start(Rule("specs", "Glasses", "DisplayGlasses", "chest", "body"), Rule("cap", "Hat", "DisplayHat", "chest", "body"))) {
                // Two live glasses displays for the same item leave the specs rule with no single
                // instance to move.
                Create(host, 0, Display(Glasses(), "chest"), Display(Glasses(), "chest"));
                // A hat display at height 0.5 differs from the rule's native height of 0.1.
                Create(host, 2, Display(new GameObject("DisplayHat"), "chest", 0.5f));
                // Forty frames run, yet each warning must appear exactly once in the log.
                Frame.Steps(40, 0.05f);
                Assert.All(host.CharacterModel.GetItemDisplayObjects((ItemIndex)0), d => Assert.Same(host.NativeBones[1], d.transform.parent));
                Assert.Same(host.NativeBones[1], host.CharacterModel.GetItemDisplayObjects((ItemIndex)2).Single().transform.parent);
                Assert.Single(host.Logs, l => l == "ECLIPSE_ATTACHMENT_NATIVE_FALLBACK specs ambiguous live instances");
                Assert.Single(host.Logs, l => l == "ECLIPSE_ATTACHMENT_NATIVE_FALLBACK Hat source signature differs");
            }
        }

        [Fact]
        public void ProfileRejectsDuplicateIdAndBrokenRazorwireContract() {
            var bank = Bank();
            var rule = Rule("specs", "Glasses", "DisplayGlasses", "chest", "body");
            // Copy keeps the id "specs", so the profile sees the id twice.
            Assert.Throws<ArgumentException>(() => new SkinItemAttachmentProfile(new[] { rule, rule.Copy() }, bank));
            var wire = Rule("wire", "Thorns", "DisplayRazorwireLeft", "UpperArmL", "hip");
            // Two names for a three-bone wire; the profile rejects it at construction, before any
            // display exists.
            wire.razorwireBones = new[] { "hip", "knee" };
            Assert.Throws<ArgumentException>(() => new SkinItemAttachmentProfile(new[] { wire }, bank));
        }
    }
}
