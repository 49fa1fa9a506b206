/*
 * Keeps a static table of skin definitions keyed by mesh. Register checks a definition and stores
 * one per mesh, and TryGet looks it up later. A definition holds the mesh, its motion bank and
 * factory delegates that build per-renderer helpers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


namespace Eclipse.AdvancedSkins {
	public sealed class AdvancedSkinDefinition {
		public Mesh Mesh;
		public MotionBank Motion;
		public Func<Func<string,Transform>,SkinAudioRouter> CreateAudio;
		public Func<Animator,MotionBank,ISkinMotionSource> CreateMotionSource;
		public float AirTransitionSeconds;
		public Func<SkinnedMeshRenderer,ISkinEffectDriver> CreateEffects;
		public Func<SkinnedMeshRenderer,MotionBank,ISkinMotionTiming> CreateMotionTiming;
		public Func<MotionBank,ISkinPoseConstraint> CreatePoseConstraint;
		public Func<SkinnedMeshRenderer,Func<string,Transform>,ISkinAttachmentDriver> CreateAttachments;
		public string FallbackClip="idle";
		public readonly Dictionary<string,string[]> NativeLayerPreference=new Dictionary<string,string[]>();
	}

	public static class AdvancedSkinRegistry {
		static readonly Dictionary<Mesh,AdvancedSkinDefinition> definitions=new Dictionary<Mesh,AdvancedSkinDefinition>();
		public static void Register(AdvancedSkinDefinition definition) {
			// Rejects a null definition, a missing or destroyed mesh, a missing bank, and any
			// bind-pose count that differs from the bone count, e.g. 40 bindposes against 41
			// bones.
			if(definition==null||!definition.Mesh||definition.Motion==null||definition.Mesh.bindposes.Length!=definition.Motion.Bones.Length)
				throw new ArgumentException("Incomplete advanced skin");
			// Runs before the duplicate check and the add, so if this lookup throws nothing is
			// stored.
			definition.Motion.Find(definition.FallbackClip);
			if(definitions.ContainsKey(definition.Mesh))
				throw new ArgumentException("Mesh already registered");
			definitions.Add(definition.Mesh,definition);
		}
		public static bool TryGet(Mesh mesh,out AdvancedSkinDefinition definition) {
			definition=null;
			return mesh&&definitions.TryGetValue(mesh,out definition);
		}
	}
}
