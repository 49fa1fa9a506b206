/*
 * Blends motion layers into a full skeleton pose. Evaluate starts every bone at rest, overlays the
 * fallback clip at time 0, then applies layers in ascending priority. Within a layer, samples are
 * merged per bone into scratch, then mixed into the destination by the summed weight capped at 1.
 * Depending on the layer's blend mode, that mix replaces the destination or adds to it relative to
 * rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Eclipse.AdvancedSkins {
	public sealed class PoseMixer {
		readonly MotionBank bank;
		readonly Pose[] scratch;
		readonly float[] weights;
		readonly MotionClip fallback;

		public PoseMixer(MotionBank bank,string fallbackClip=null) {
			this.bank=bank;
			scratch=new Pose[bank.Bones.Length];
			weights=new float[scratch.Length];
			fallback=fallbackClip==null?null:bank.Find(fallbackClip);
		}

		public void Evaluate(IEnumerable<MotionLayer> layers,Pose[] destination) {
			if(destination.Length!=bank.Bones.Length)
				throw new ArgumentException("Pose size");
			for(int i=0;i<destination.Length;i++)
				destination[i]=bank.Bones[i].Rest;
			if(fallback!=null)
				foreach(Track track in fallback.Tracks)
					destination[track.Bone]=fallback.Sample(track,0);
			foreach(MotionLayer layer in layers.OrderBy(l=>l.Priority)) {
				Array.Clear(weights,0,weights.Length);
				foreach(WeightedMotion motion in layer.Samples) {
					// Any weight that is not finite or lies outside 0..1 aborts the whole
					// evaluation.
					if(!Limits.Finite(motion.Weight)||motion.Weight<0||motion.Weight>1)
						throw new InvalidDataException("Blend weight");
					if(motion.Weight==0)
						continue;
					foreach(Track track in motion.Clip.Tracks) {
						int bone=track.Bone;
						if(layer.BoneMask!=null&&Array.IndexOf(layer.BoneMask,bone)<0)
							continue;
						float old=weights[bone],next=old+motion.Weight;
						Pose pose=motion.Clip.Sample(track,motion.Time);
						// A running average: blending toward each new pose by w/(old+w) gives
						// every sample its share. For example, weights 0.6 then 0.2 blend the
						// second at 0.25.
						scratch[bone]=old==0?pose:Pose.Blend(scratch[bone],pose,motion.Weight/next);
						weights[bone]=next;
					}
				}
				for(int i=0;i<weights.Length;i++) {
					if(weights[i]<=0)
						continue;
					float total=Math.Min(1f,weights[i]);
					destination[i]=layer.Blend==LayerBlend.Additive
						?Pose.Add(destination[i],scratch[i],bank.Bones[i].Rest,total)
						:Pose.Blend(destination[i],scratch[i],total);
				}
			}
		}
	}
}
