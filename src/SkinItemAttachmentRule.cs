/*
 * Holds one serializable rule that places an item or equipment display on a skin, relative to a
 * game child or a bone.
 */
using System;
using UnityEngine;

namespace Eclipse.AdvancedSkins {
[Serializable]
public sealed class SkinItemAttachmentRule {
  public string id,catalogName,prefabName,nativeChild,bone;
  public bool equipment;
  public string[] razorwireBones;
  public Vector3 nativePosition,nativeAngles,nativeScale,position,scale;
  public float glassesWidth=1,razorwireWidth=1;
  public Quaternion rotation=Quaternion.identity;
  /// <summary>
  /// The razorwire bone array is cloned, so changing a copy never changes the original rule.
  /// </summary>
  public SkinItemAttachmentRule Copy(){var value=(SkinItemAttachmentRule)MemberwiseClone();value.razorwireBones=razorwireBones==null?null:(string[])razorwireBones.Clone();return value;}
}
}
