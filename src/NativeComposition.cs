/*
 * Turns per-layer motion candidates into mixer layers. ResolveSources keeps, in each motion group,
 * only the candidates with the top rank and then the top source layer. ComposeSources regroups
 * them by source layer and blend mode, and splits bones into layers that share a priority and a
 * sample set. Choose first strips replaced clips from native candidates and rescales the surviving
 * weights per bone. It then resolves sources and appends the observed candidates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eclipse.AdvancedSkins {
	public static class NativeMotionComposition {
		public static NativeMotionCandidate[] ResolveSources(IEnumerable<NativeMotionCandidate> candidates) =>
			candidates.Where(c => c.Motion.Samples.Any(s => s.Weight > 0f))
				.GroupBy(c => c.Motion.Group)
				.SelectMany(g => {
					// Rank decides first and layer breaks ties. Example: rank/layer pairs (2,0),
					// (2,3), (1,5) select rank 2, layer 3.
					NativeMotionCandidate selected=g.OrderByDescending(c => c.SourceRank).ThenByDescending(c => c.SourceLayer).First();
					// Every candidate that matches the winner's rank and layer is kept, so one
					// group can yield several.
					return g.Where(c=>c.SourceRank==selected.SourceRank&&c.SourceLayer==selected.SourceLayer);
				})
				.ToArray();

		public static MotionLayer[] ComposeSources(IEnumerable<NativeMotionCandidate> chosen) {
			List<MotionLayer> layers=new List<MotionLayer>();
			// One pass per source layer and blend mode. The indices below refer to this pass's
			// samples list only.
			foreach(var source in chosen.GroupBy(c=>new{c.SourceLayer,c.Motion.Blend})) {
				Dictionary<int,int> priorities=new Dictionary<int,int>();
				Dictionary<int,List<int>> indices=new Dictionary<int,List<int>>();
				List<WeightedMotion> samples=new List<WeightedMotion>();
				foreach(NativeMotionCandidate candidate in source) {
					foreach(WeightedMotion sample in candidate.Motion.Samples.Where(s=>s.Weight>0f)) {
						int index=samples.Count;
						samples.Add(sample);
						foreach(Track track in sample.Clip.Tracks) {
							if(candidate.Motion.BoneMask!=null&&Array.IndexOf(candidate.Motion.BoneMask,track.Bone)<0)
								continue;
							// A bone takes the highest priority among the candidates that animate
							// it.
							if(!priorities.TryGetValue(track.Bone,out int current)||candidate.Motion.Priority>current)
								priorities[track.Bone]=candidate.Motion.Priority;
							if(!indices.TryGetValue(track.Bone,out List<int> list))
								indices[track.Bone]=list=new List<int>();
							list.Add(index);
						}
					}
				}
				// Bones with the same priority and the same ordered index list become one layer.
				// For example, bones 3 and 7 at priority 2 with samples [0,1] share the key
				// "2:0,1".
				foreach(IGrouping<string,KeyValuePair<int,List<int>>> group in indices.GroupBy(p=>priorities[p.Key]+":"+string.Join(",",p.Value))) {
					int bone=group.First().Key;
					// Priority and samples are read from the group's first bone, which stands for
					// all of them because the key fixes both.
					layers.Add(new MotionLayer{
						Group="native-layer-"+source.Key.SourceLayer+"-"+group.Key,
						Blend=source.Key.Blend,
						Priority=priorities[bone],
						BoneMask=group.Select(p=>p.Key).ToArray(),
						Samples=indices[bone].Select(i=>samples[i]).ToArray()
					});
				}
			}
			return layers.ToArray();
		}
	}

	public static class ObservedMotionComposition {
		/// <summary>
		/// Sums sample weights per bone within each candidate's mask. Zero-weight samples still
		/// create an entry of 0.
		/// </summary>
		static Dictionary<int,float> Weights(IEnumerable<NativeMotionCandidate> candidates) {
			Dictionary<int,float> total=new Dictionary<int,float>();
			foreach(NativeMotionCandidate candidate in candidates)
				foreach(WeightedMotion sample in candidate.Motion.Samples)
					foreach(Track track in sample.Clip.Tracks)
						if(candidate.Motion.BoneMask==null||Array.IndexOf(candidate.Motion.BoneMask,track.Bone)>=0) {
							total.TryGetValue(track.Bone,out float old);
							total[track.Bone]=old+sample.Weight;
						}
			return total;
		}

		public static NativeMotionCandidate[] Choose(List<NativeMotionCandidate> native,NativeMotionCandidate[] observed,HashSet<string> replacedClips) {
			List<NativeMotionCandidate> actuallyApplied=new List<NativeMotionCandidate>();
			foreach(var sourceGroup in native.GroupBy(c=>new{c.SourceLayer,c.Motion.Blend})) {
				Dictionary<int,float> before=Weights(sourceGroup);
				foreach(NativeMotionCandidate candidate in sourceGroup)
					candidate.Motion.Samples=candidate.Motion.Samples.Where(s=>!replacedClips.Contains(s.Clip.Id)).ToArray();
				Dictionary<int,float> after=Weights(sourceGroup);
				// Scales a bone back up to its weight before removal. For example, before 1.0 and
				// after 0.4 gives a factor of 2.5. A bone whose remaining weight is zero keeps a
				// factor of 1.
				Func<int,float> factor=b=>after[b]>0f?before[b]/after[b]:1f;
				foreach(NativeMotionCandidate candidate in sourceGroup) {
					// Bones are split by factor so that each new candidate carries a single scale.
					// Scaled weights are capped at 1.
					foreach(IGrouping<float,int> group in candidate.Motion.Samples.SelectMany(s=>s.Clip.Tracks.Select(t=>t.Bone))
						.Distinct().Where(b=>candidate.Motion.BoneMask==null||Array.IndexOf(candidate.Motion.BoneMask,b)>=0)
						.GroupBy(b=>factor(b))) {
						actuallyApplied.Add(new NativeMotionCandidate {
							SourceLayer=candidate.SourceLayer,SourceRank=candidate.SourceRank,
							Motion=new MotionLayer {
								Group=candidate.Motion.Group, Priority=candidate.Motion.Priority, Blend=candidate.Motion.Blend,
								BoneMask=group.ToArray(),
								Samples=candidate.Motion.Samples.Select(s=>new WeightedMotion{Clip=s.Clip,Time=s.Time,Weight=Math.Min(1f,s.Weight*group.Key),Token=s.Token,KnownEntry=s.KnownEntry}).ToArray()
							}
						});
					}
				}
			}
			// The caller's list is replaced in place with the rescaled candidates.
			native.Clear();
			native.AddRange(actuallyApplied);
			// Observed candidates are appended after resolution, so they never compete in group
			// selection.
			return NativeMotionComposition.ResolveSources(native).Concat(observed).ToArray();
		}
	}
}
