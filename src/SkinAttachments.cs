/*
 * Checks skin attachment rules and then moves matching native item and equipment displays onto
 * custom skeleton bones. Each display goes under a chain of helper nodes and is put back on its
 * original parent afterwards. A periodic scan in Update binds new displays and unbinds stale ones.
 * Dispose restores everything; if it throws, the cleanup pump keeps calling it until it succeeds.
 * SkinMesh builds a skinned Mesh from a length-checked binary stream and takes its bind poses from
 * the bank's rest pose.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Eclipse.AdvancedSkins{
public sealed class SkinItemAttachmentProfile
{
  internal readonly SkinItemAttachmentRule[] Rules;
  public SkinItemAttachmentProfile(IEnumerable<SkinItemAttachmentRule> rules, MotionBank bank){
    if(rules==null||bank==null)throw new ArgumentNullException();
    // Null rules are kept as nulls so the loop below rejects them with an ArgumentException.
    Rules=rules.Select(r=>r==null?null:r.Copy()).ToArray();
    if(Rules.Length>1024)throw new ArgumentException("Attachment profile exceeds bounded rule count");
    HashSet<string>ids=new HashSet<string>();
    foreach(SkinItemAttachmentRule r in Rules){
      // Ids must be unique across the whole profile. Duplicate-occurrence checks during scanning
      // rely on this.
      if(r==null||!Limits.Finite(r.glassesWidth)||r.glassesWidth<.25f||r.glassesWidth>4f||string.IsNullOrWhiteSpace(r.id)||!ids.Add(r.id)||string.IsNullOrWhiteSpace(r.catalogName)||string.IsNullOrWhiteSpace(r.prefabName)||string.IsNullOrWhiteSpace(r.nativeChild)||!bank.Bones.Any(b=>b.Name==r.bone))throw new ArgumentException("Invalid attachment identity/bone");
      if(r.razorwireBones!=null){
        // A rule with razorwire bones must have exactly three bones, all present in the bank, and
        // must keep the fixed catalog, prefab and native-child names and a width of 1.
        if(r.razorwireBones.Length!=3||r.catalogName!="Thorns"||r.prefabName!="DisplayRazorwireLeft"||r.nativeChild!="UpperArmL"||r.equipment||r.glassesWidth!=1||r.razorwireBones.Any(n=>!bank.Bones.Any(b=>b.Name==n))||!Limits.Finite(r.razorwireWidth)||r.razorwireWidth<.5f||r.razorwireWidth>2f)throw new ArgumentException("Razorwire adapter contract");
      }
      foreach(Vector3 v in new[]{r.nativePosition,r.nativeAngles,r.nativeScale,r.position,r.scale})if(!Finite(v))throw new ArgumentException("Nonfinite attachment transform");
      // Dot(q,q) is the squared length, so only near-unit quaternions pass. For example, (0,0,0,2)
      // gives 4 and is rejected.
      if(!Limits.Finite(r.rotation.x)||!Limits.Finite(r.rotation.y)||!Limits.Finite(r.rotation.z)||!Limits.Finite(r.rotation.w)||Mathf.Abs(Quaternion.Dot(r.rotation,r.rotation)-1f)>.001f)throw new ArgumentException("Invalid attachment rotation");
      // Widening scales only X of the display, so the carrier must have equal positive axes.
      if(r.glassesWidth!=1f&&(r.scale.x<=0||r.scale.y<=0||r.scale.z<=0||Mathf.Abs(r.scale.x-r.scale.y)>.00001f||Mathf.Abs(r.scale.x-r.scale.z)>.00001f))throw new ArgumentException("Glasses width requires a positive uniform carrier scale");
      // Near-zero axes are refused because the inverse-scale node divides by the native scale.
      foreach(Vector3 s in new[]{r.nativeScale,r.scale})if(Mathf.Abs(s.x)<.00001f||Mathf.Abs(s.y)<.00001f||Mathf.Abs(s.z)<.00001f)throw new ArgumentException("Singular attachment scale");
    }
  }
  private static bool Finite(Vector3 v){return Limits.Finite(v.x)&&Limits.Finite(v.y)&&Limits.Finite(v.z);}
}

public sealed class NativeSkinItemAttachments:ISkinAttachmentDriver,IDisposable
{
  private readonly CharacterModel model;
  private readonly ChildLocator nativeLocator;
  private readonly Func<string,Transform> anchor;
  private readonly Group[] groups;
  /// <summary>
  /// Maps each moved display to the state that Restore needs to undo the move.
  /// </summary>
  private readonly Dictionary<Transform,Bound> bindings=new Dictionary<Transform,Bound>();
  /// <summary>
  /// Remembers each id and reason pair so each warning is logged only once.
  /// </summary>
  private readonly HashSet<string> reported=new HashSet<string>();
  private float nextScan;
  private bool disposed;
  /// <summary>
  /// Set while Dispose runs so Update does not bind or unbind during cleanup.
  /// </summary>
  private bool disposing;
  private sealed class Group{public bool Equipment;public string Name;public ItemIndex Item=ItemIndex.None;public EquipmentIndex EquipmentIndex=EquipmentIndex.None;public SkinItemAttachmentRule[] Rules;}
  private sealed class Bound{
    public Transform Display,OriginalParent,Carrier,Compensation;
    public NativeRazorwireBinding Limb;
    public int Sibling;
    public Vector3 OriginalScale,InstalledScale;
    public bool ResizedGlasses;
    public SkinItemAttachmentRule Rule;
    public readonly List<Transform>OwnedNodes=new List<Transform>();
  }
  public NativeSkinItemAttachments(SkinnedMeshRenderer renderer,Func<string,Transform> findAnchor,SkinItemAttachmentProfile profile){
    if(!renderer||findAnchor==null||profile==null)throw new ArgumentException("Missing attachment context");
    model=renderer.GetComponentInParent<CharacterModel>();
    if(!model||!renderer.transform.IsChildOf(model.transform))throw new ArgumentException("Renderer has no owned native model");
    nativeLocator=model.GetComponent<ChildLocator>();
    if(!nativeLocator)throw new ArgumentException("Native child locator unavailable");
    // Rules sharing an equipment flag and catalog name form one group and are matched against the
    // same display list.
    anchor=findAnchor;groups=profile.Rules.GroupBy(r=>new{r.equipment,r.catalogName}).Select(g=>new Group{Equipment=g.Key.equipment,Name=g.Key.catalogName,Rules=g.ToArray()}).ToArray();
    // Names the catalog cannot resolve return None, and Update then skips that group.
    foreach(Group g in groups){if(g.Equipment)g.EquipmentIndex=EquipmentCatalog.FindEquipmentIndex(g.Name);else g.Item=ItemCatalog.FindItemIndex(g.Name);}
  }
  private void Report(string id,string reason){if(reported.Add(id+":"+reason))Debug.LogWarning("ECLIPSE_ATTACHMENT_NATIVE_FALLBACK "+id+" "+reason);}
  private bool Owns(Transform t){return t&&(t==model.transform||t.IsChildOf(model.transform));}
  /// <summary>
  /// A squared distance below 4e-6 means the points are within 0.002 units of each other.
  /// </summary>
  private static bool Near(Vector3 a,Vector3 b){return (a-b).sqrMagnitude<4e-6f;}
  private static V3 Vector(Vector3 v){return new V3(v.x,v.y,v.z);}
  private static bool NearScale(Vector3 a,Vector3 b){return AttachmentMatching.ScaleMatches(Vector(a),Vector(b));}
  /// <summary>
  /// Displays containing FixedScale are never moved. Displays containing LimbMatcher are moved only
  /// by razorwire rules.
  /// </summary>
  private static bool Eligible(Transform t,SkinItemAttachmentRule r){return !t.GetComponentInChildren<FixedScale>(true)&&(r.razorwireBones!=null||!t.GetComponentInChildren<LimbMatcher>(true));}
  private bool Matches(Transform t,SkinItemAttachmentRule r){
    if(!t||!Owns(t)||!Eligible(t,r))return false;
    NativeItemDisplayOrigins.Origin origin;
    // The display must still sit on the parent it was recorded with, and that parent must be the
    // locator child named by the rule.
    if(!NativeItemDisplayOrigins.TryGet(t,out origin)||!origin.Parent||t.parent!=origin.Parent||origin.Parent!=nativeLocator.FindChild(r.nativeChild))return false;
    if(t.name!=r.prefabName&&t.name!=r.prefabName+"(Clone)")return false;return Near(origin.Position,r.nativePosition)&&NearScale(origin.Scale,r.nativeScale)&&Quaternion.Angle(origin.Rotation,Quaternion.Euler(r.nativeAngles))<.1f;
  }
  private static Transform Node(string name,Transform parent){Transform t=new GameObject(name).transform;try{t.SetParent(parent,false);return t;}catch{UnityEngine.Object.Destroy(t.gameObject);throw;}}
  private void Bind(Transform display,SkinItemAttachmentRule r){
    // Razorwire displays are not reparented. A NativeRazorwireBinding drives them instead, and
    // Restore only disposes that binding.
    if(r.razorwireBones!=null){NativeRazorwireBinding limb=NativeRazorwireBinding.TryCreate(display,model.transform,anchor,r);if(limb==null){Report(r.id,"Razorwire instance contract unavailable");return;}bindings.Add(display,new Bound{Display=display,OriginalParent=display.parent,Rule=r,Limb=limb});limb.Install();return;}
    GlassesSize size=display.GetComponent<GlassesSize>();
    if(r.glassesWidth!=1f&&(!size||!size.enabled||!size.glassesModelBase||!size.glassesBridgeLeft||!size.glassesBridgeRight)){Report(r.id,"GlassesSize contract unavailable");return;}
    Transform anchorTransform=anchor(r.bone);if(!anchorTransform||!Owns(anchorTransform)){Report(r.id,"missing owned custom bone");return;}
    Bound b=new Bound{Display=display,OriginalParent=display.parent,Sibling=display.GetSiblingIndex(),Rule=r};
    // A display with no recorded origin is left alone without a warning.
    NativeItemDisplayOrigins.Origin origin;if(!NativeItemDisplayOrigins.TryGet(display,out origin))return;
    Vector3 nativePosition=origin.Position,nativeScale=origin.Scale;Quaternion nativeRotation=origin.Rotation;
    Vector3 livePosition=display.localPosition,liveScale=display.localScale;Quaternion liveRotation=display.localRotation;
    if(!ValidLive(livePosition,liveRotation,liveScale)){Report(r.id,"invalid animated transform");return;}
    if(r.glassesWidth!=1f&&(liveScale.x<=0||liveScale.y<=0||liveScale.z<=0)){Report(r.id,"GlassesSize requires positive axes");return;}
    if(!ValidLive(nativePosition,nativeRotation,nativeScale)){Report(r.id,"invalid live transform");return;}
    try{
      // The chain runs Carrier, then inverse scale, then inverse rotation, then inverse position,
      // then the display. For a live pose equal to the native pose T·R·S, the product is
      // C·S⁻¹·R⁻¹·T⁻¹·T·R·S = C, so the display lands exactly on the carrier, and any animated
      // offset from native is kept relative to it.
      b.Carrier=Node("EclipseItem_"+r.id,anchorTransform);b.OwnedNodes.Add(b.Carrier);b.Carrier.localPosition=r.position;b.Carrier.localRotation=r.rotation;b.Carrier.localScale=r.scale;
      // For example, a native scale of (2,2,2) gives this node a scale of (0.5,0.5,0.5).
      Transform scaleParent=Node("InverseNativeScale",b.Carrier);b.OwnedNodes.Add(scaleParent);scaleParent.localScale=new Vector3(1/nativeScale.x,1/nativeScale.y,1/nativeScale.z);
      Transform rotationParent=Node("InverseNativeRotation",scaleParent);b.OwnedNodes.Add(rotationParent);rotationParent.localRotation=Quaternion.Inverse(nativeRotation);
      b.Compensation=Node("InverseNativePosition",rotationParent);b.OwnedNodes.Add(b.Compensation);b.Compensation.localPosition=-nativePosition;
      // SetParent with false keeps local values, and they are written again here so the live pose
      // survives the move.
      display.SetParent(b.Compensation,false);display.localPosition=livePosition;display.localRotation=liveRotation;display.localScale=liveScale;
      if(r.glassesWidth!=1f){
        b.OriginalScale=liveScale;
        // For example, a live scale of (1,1,1) with width 1.5 becomes (1.5,1,1).
        b.InstalledScale=new Vector3(liveScale.x*r.glassesWidth,liveScale.y,liveScale.z);
        display.localScale=b.InstalledScale;
        b.ResizedGlasses=true;
      }
      bindings.Add(display,b);
    }catch{if(!bindings.ContainsKey(display))bindings.Add(display,b);throw;}
  }
  private static bool ValidLive(Vector3 p,Quaternion q,Vector3 s){return AttachmentMatching.Valid(Vector(p),new Q4(q.x,q.y,q.z,q.w),Vector(s));}
  /// <summary>
  /// If the original parent is gone, the display falls back to the model root, or to no parent if
  /// the model is gone too.
  /// </summary>
  private void Restore(Bound b){
    if(b.Limb!=null){b.Limb.Dispose();return;}
    Transform parent=b.OriginalParent?b.OriginalParent:model?model.transform:null;
    // The original scale is put back only if the installed width is still in place, so a scale
    // changed elsewhere is not overwritten.
    if(b.Display&&b.ResizedGlasses){if(NearScale(b.Display.localScale,b.InstalledScale))b.Display.localScale=b.OriginalScale;b.ResizedGlasses=false;}
    // The sibling index is clamped to the new parent. For example, a stored index of 5 with 3
    // children becomes 2.
    if(b.Display&&b.Display.parent==b.Compensation){Vector3 p=b.Display.localPosition;Quaternion q=b.Display.localRotation;Vector3 s=b.Display.localScale;b.Display.SetParent(parent,false);b.Display.localPosition=p;b.Display.localRotation=q;b.Display.localScale=s;if(parent)b.Display.SetSiblingIndex(Math.Min(b.Sibling,Math.Max(0,parent.childCount-1)));}
    // Children added by other code are moved out first, deepest owned node first, keeping their
    // world pose. Destroying the carrier would otherwise destroy them with it.
    foreach(Transform o in b.OwnedNodes.AsEnumerable().Reverse())if(o){for(int i=o.childCount-1;i>=0;i--){Transform child=o.GetChild(i);if(!b.OwnedNodes.Contains(child))child.SetParent(parent,true);}}
    if(b.Carrier)UnityEngine.Object.Destroy(b.Carrier.gameObject);
  }
  public void Update(){
    if(disposed||disposing||!model)return;
    // Razorwire bindings update every frame, while the rest of the scan runs at most every 0.25
    // seconds of unscaled time.
    foreach(Bound b in bindings.Values)if(b.Limb!=null)b.Limb.Update();
    if(Time.unscaledTime<nextScan)return;nextScan=Time.unscaledTime+.25f;
    // A binding is undone once its display is destroyed, its limb is no longer alive, or its
    // display has been moved off the compensation node.
    foreach(KeyValuePair<Transform,Bound> kv in bindings.ToArray())if(!kv.Key||(kv.Value.Limb!=null?!kv.Value.Limb.Alive:(!kv.Value.Compensation||kv.Key.parent!=kv.Value.Compensation))){Restore(kv.Value);bindings.Remove(kv.Key);}
    foreach(Group g in groups){
      List<UnityEngine.GameObject> objects;
      if(g.Equipment){if(g.EquipmentIndex==EquipmentIndex.None)continue;objects=model.GetEquipmentDisplayObjects(g.EquipmentIndex);}
      else{if(g.Item==ItemIndex.None)continue;objects=model.GetItemDisplayObjects(g.Item);}
      if(objects==null||objects.Count==0)continue;
      // Each unbound display owned by the model is paired with every rule in its group whose
      // recorded source transform it matches.
      var candidates=objects.Where(obj=>obj&&!bindings.ContainsKey(obj.transform)&&Owns(obj.transform)).Select(obj=>new{Display=obj.transform,Rules=g.Rules.Where(r=>Matches(obj.transform,r)).ToArray()}).ToArray();
      // Each candidate is passed as an array of rule indices. A negative result for a candidate
      // means it cannot be assigned on its own.
      int[] unique=AttachmentMatching.Unique(candidates.Select(c=>c.Rules.Select(r=>Array.IndexOf(g.Rules,r)).ToArray()).ToArray());
      for(int i=0;i<candidates.Length;i++){
        var c=candidates[i];SkinItemAttachmentRule[] matches=c.Rules;
        // Exactly one rule must match. Zero matches or several matches leave the display in its
        // native place.
        if(matches.Length!=1){Report(g.Name,matches.Length==0?"source signature differs":"ambiguous source signature");continue;}
        if(unique[i]<0){Report(matches[0].id,"ambiguous live instances");continue;}
        // A rule id already bound refuses a second display, so each rule moves at most one
        // instance.
        if(bindings.Values.Any(b=>b.Rule.id==matches[0].id)){Report(matches[0].id,"duplicate occurrence");continue;}
        Bind(c.Display,matches[0]);
      }
    }
  }
  public void Dispose(){
    // Bindings that fail to restore stay in the dictionary. Because disposed stays false, the next
    // call retries only those bindings.
    if(disposed)return;disposing=true;Exception failure=null;
    foreach(KeyValuePair<Transform,Bound> kv in bindings.ToArray()){try{Restore(kv.Value);bindings.Remove(kv.Key);}catch(Exception e){failure=e;}}
    // Only the last failure is kept as the inner exception.
    if(failure!=null)throw new InvalidOperationException("Attachment cleanup retained for retry",failure);disposed=true;
  }
}
public sealed class SkinAttachmentCleanupPump:MonoBehaviour
{
  /// <summary>
  /// Shared across all skins, so failed disposals outlive the object that released them.
  /// </summary>
  private static readonly RetryDisposalQueue pending=new RetryDisposalQueue();
  private static SkinAttachmentCleanupPump instance;
  private static bool quitting;
  /// <summary>
  /// Tries the disposal at once. A persistent, hidden pump object is created only if something is
  /// still pending and the application is not quitting.
  /// </summary>
  public static void Release(IDisposable value){
    pending.Add(value);
    pending.Tick(Time.unscaledTime,ex=>Debug.LogError("ECLIPSE_ATTACHMENT_CLEANUP_RETAINED "+ex));
    if(pending.Count>0&&!instance&&!quitting){
      GameObject host=new GameObject("EclipseAttachmentCleanup");
      host.hideFlags=HideFlags.HideInHierarchy;UnityEngine.Object.DontDestroyOnLoad(host);
      instance=host.AddComponent<SkinAttachmentCleanupPump>();
    }
  }
  private void Update(){
    pending.Tick(Time.unscaledTime,ex=>Debug.LogError("ECLIPSE_ATTACHMENT_CLEANUP_RETRY "+ex));
    // The pump removes itself when the queue empties. Release creates it again if needed.
    if(pending.Count==0){instance=null;Destroy(gameObject);}
  }
  private void OnApplicationQuit(){quitting=true;}
}
public static class SkinMesh
{
  private static Vector3 V(System.IO.BinaryReader r){return new Vector3(Limits.ReadFloat(r),Limits.ReadFloat(r),Limits.ReadFloat(r));}
  public static Mesh Read(System.IO.Stream stream,MotionBank bank){
    // The stream must be seekable and no larger than 64 MiB. The reader is left open, so the
    // stream stays owned by the caller.
    if(!stream.CanSeek||stream.Length>(64L<<20))throw new System.IO.InvalidDataException("Mesh stream/size");using(var r=new System.IO.BinaryReader(stream,System.Text.Encoding.UTF8,true)){
    // The first word must equal the expected format constant.
    if(r.ReadUInt32()!=827151173u)throw new System.IO.InvalidDataException("Unsupported ESM version");
    // Reads the vertex, index and bone counts within the bounds passed to Limits.Count.
    int vertices=Limits.Count(r,3,200000),indices=Limits.Count(r,3,1200000),boneCount=Limits.Count(r,1,256);
    // The bone count must equal the bank's, because bind poses are taken index by index from
    // bank.Bones.
    if(indices%3!=0||boneCount!=bank.Bones.Length)throw new System.IO.InvalidDataException("Mesh topology/skeleton mismatch");
    // Each vertex takes 64 bytes: position, normal and UV as 8 floats, plus 4 bone ids and 4
    // weights. Each index takes 4 bytes. For example, 100 vertices and 300 indices need exactly
    // 7600 bytes after the header.
    if(stream.Length-stream.Position!=vertices*64L+indices*4L)throw new System.IO.InvalidDataException("Mesh length mismatch");
    Vector3[] pos=new Vector3[vertices],nor=new Vector3[vertices];Vector2[] uv=new Vector2[vertices];BoneWeight[] bw=new BoneWeight[vertices];Vector4[] tan=new Vector4[vertices];
    for(int i=0;i<vertices;i++){pos[i]=V(r);nor[i]=V(r);uv[i]=new Vector2(Limits.ReadFloat(r),Limits.ReadFloat(r));if(Math.Abs(nor[i].magnitude-1f)>.002f)throw new System.IO.InvalidDataException("Nonunit mesh normal");
      int[] ids=new int[4];float[] w=new float[4];float sum=0;for(int j=0;j<4;j++){ids[j]=r.ReadInt32();if(ids[j]<0||ids[j]>=boneCount)throw new System.IO.InvalidDataException("Bone index");}
      for(int j=0;j<4;j++){w[j]=Limits.ReadFloat(r);if(w[j]<0||w[j]>1)throw new System.IO.InvalidDataException("Bone weight");sum+=w[j];}
      // Weights must add up to 1 within 0.0001. For example, 0.5, 0.3, 0.2 and 0 pass.
      if(Math.Abs(sum-1)>.0001)throw new System.IO.InvalidDataException("Weight sum");
      bw[i]=new BoneWeight{boneIndex0=ids[0],boneIndex1=ids[1],boneIndex2=ids[2],boneIndex3=ids[3],weight0=w[0],weight1=w[1],weight2=w[2],weight3=w[3]};
      // The tangent is derived rather than read. For a normal of (0,1,0), the right axis is used,
      // giving a tangent of (0,0,1).
      Vector3 tangent=Vector3.Cross(Mathf.Abs(nor[i].y)>.99f?Vector3.right:Vector3.up,nor[i]).normalized;tan[i]=new Vector4(tangent.x,tangent.y,tangent.z,1);
    }
    int[] tri=new int[indices];for(int i=0;i<indices;i++){tri[i]=r.ReadInt32();if(tri[i]<0||tri[i]>=vertices)throw new System.IO.InvalidDataException("Triangle index");}
    Matrix4x4[] world=new Matrix4x4[boneCount],bind=new Matrix4x4[boneCount];
    // World matrices are built in array order, so a parent must come before its children. A later
    // parent reads a still-zero matrix and fails the determinant test.
    for(int i=0;i<boneCount;i++){Bone b=bank.Bones[i];Pose p=b.Rest;Matrix4x4 local=Matrix4x4.TRS(new Vector3(p.Position.X,p.Position.Y,p.Position.Z),new Quaternion(p.Rotation.X,p.Rotation.Y,p.Rotation.Z,p.Rotation.W),new Vector3(p.Scale.X,p.Scale.Y,p.Scale.Z));world[i]=b.Parent<0?local:world[b.Parent]*local;if(Mathf.Abs(world[i].determinant)<.00000001f)throw new System.IO.InvalidDataException("Singular bind pose");bind[i]=world[i].inverse;
    }
    // 32-bit indices allow more than 65535 vertices.
    Mesh m=new Mesh();m.name=bank.SkinId;m.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;m.vertices=pos;m.normals=nor;m.uv=uv;m.boneWeights=bw;m.bindposes=bind;m.tangents=tan;m.triangles=tri;m.RecalculateBounds();return m;
  }
  }
}
}
