/*
 * Keeps one shared bridge alive while any registration handle exists: the first Register creates
 * it, each handle's Dispose removes its skin, and the last handle disposes the bridge.
 * AdvancedSkinModel holds a snapshot of a model's native renderer state (mesh, materials, bones,
 * root, bounds, offscreen flag and animator). It checks that every referenced transform lies under
 * the model and hands the snapshot to a SkinRigDriver through Prepare. Prepare runs on Awake and
 * again when the bridge applies a skin.
 */
using System;
using RoR2;
using UnityEngine;

namespace Eclipse.AdvancedSkins
{
    public static class AdvancedSkinApplications
    {
        private static AdvancedSkinApplicationBridge bridge;
        private static int registrations;
        public static IDisposable Register(SkinDef skin,Mesh mesh)
        {
            if(bridge==null)bridge=new AdvancedSkinApplicationBridge();
            try{bridge.Register(skin,mesh);}
            catch{if(registrations==0){bridge.Dispose();bridge=null;}throw;}
            registrations++;
            return new Registration(skin);
        }
        private sealed class Registration:IDisposable
        {
            private SkinDef skin;
            private bool disposed;
            public Registration(SkinDef skin){this.skin=skin;}
            public void Dispose()
            {
                // Repeat calls return here, so each handle decrements the count once.
                if(disposed)return;
                bridge.Remove(skin);
                registrations--;
                // The last handle removes the hooks; the next Register builds a fresh bridge.
                if(registrations==0){bridge.Dispose();bridge=null;}
                skin=null;disposed=true;
            }
        }
    }
    public sealed class AdvancedSkinModel:MonoBehaviour
    {
        [SerializeField]private SkinnedMeshRenderer target;
        [SerializeField]private Animator source;
        [SerializeField]private Mesh nativeMesh;
        [SerializeField]private Material[]nativeMaterials;
        [SerializeField]private Transform[]nativeBones;
        [SerializeField]private Transform nativeRoot;
        [SerializeField]private Bounds nativeBounds;
        [SerializeField]private bool nativeOffscreen;
        [SerializeField]private bool captured;
        [NonSerialized]private CharacterBody associatedBody;
        /// <summary>
        /// Yields the body only while its ModelLocator still points at this transform, so a binding
        /// that has gone stale reads as null.
        /// </summary>
        public CharacterBody AssociatedBody{get{return associatedBody&&associatedBody.modelLocator&&associatedBody.modelLocator.modelTransform==transform?associatedBody:null;}}
        internal void BindBody(CharacterBody body)
        {
            if(!body||!body.modelLocator||body.modelLocator.modelTransform!=transform)throw new ArgumentException("Body does not own this model");
            associatedBody=body;
        }
        private bool Owns(Transform value)
        {
            // True for this model's own transform or any descendant; false for null.
            return value&&(value==transform||value.IsChildOf(transform));
        }
        private void Validate()
        {
            // Bone count must equal the native mesh's bindpose count (a mesh with 40 bindposes
            // needs 40 bones), and every bone must be under this model. The root is optional but
            // must also be owned, and there must be at least one material with none missing. These
            // checks reject a snapshot that points into another instance's hierarchy.
            if(!captured||!target||!source||!nativeMesh||!Owns(target.transform)||!Owns(source.transform)||
                nativeBones==null||nativeBones.Length!=nativeMesh.bindposes.Length||
                Array.Exists(nativeBones,b=>!Owns(b))||
                (nativeRoot&&!Owns(nativeRoot))||
                nativeMaterials==null||nativeMaterials.Length==0||Array.Exists(nativeMaterials,m=>!m))
                throw new InvalidOperationException("Invalid or cross-instance native skin snapshot");
        }
        public bool HasNativeSnapshot{get{return captured;}}
        public void CaptureNativeTemplate(SkinnedMeshRenderer renderer,Animator animator,Mesh fallback=null,Material[]fallbackMaterials=null)
        {
            if(captured)throw new InvalidOperationException("Native template already captured");
            AdvancedSkinDefinition ignored;
            // Refuses a renderer that already shows a registered advanced mesh, because the
            // capture must see the native state.
            if(!renderer||!animator||(!renderer.sharedMesh&&!fallback)||AdvancedSkinRegistry.TryGet(renderer.sharedMesh,out ignored))
                throw new ArgumentException("Capture the native template before advanced skin application");
            // A fallback mesh or material array takes priority over what the renderer currently
            // holds.
            target=renderer;source=animator;nativeMesh=fallback?fallback:renderer.sharedMesh;
            nativeMaterials=fallbackMaterials??renderer.sharedMaterials;nativeBones=renderer.bones;
            nativeRoot=renderer.rootBone;nativeBounds=renderer.localBounds;nativeOffscreen=renderer.updateWhenOffscreen;
            captured=true;
            // captured is set first because Validate requires it, and it is reset on failure so
            // the capture can be retried.
            try{Validate();}catch{captured=false;throw;}
        }
        public SkinRigDriver Prepare()
        {
            Validate();
            var driver=GetComponent<SkinRigDriver>();
            if(!driver)driver=gameObject.AddComponent<SkinRigDriver>();
            // An existing driver is reused and configured only once, so later Prepare calls never
            // overwrite its snapshot.
            if(!driver.IsConfigured)driver.ConfigureSnapshot(target,nativeMesh,source,nativeBones,nativeRoot,nativeBounds,nativeOffscreen,nativeMaterials);
            return driver;
        }
        private void Awake()
        {
            // Models without a snapshot are skipped; failures during Awake are logged rather than
            // thrown.
            if(!captured)return;
            try{Prepare();}
            catch(Exception ex){Debug.LogError("ECLIPSE_NATIVE_SNAPSHOT_FAILED "+ex);}
        }
    }
}
