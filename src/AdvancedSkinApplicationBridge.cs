/*
 * Hooks SkinDef.ApplyAsync and the global body-awake event so that registered advanced skins can
 * only be applied to models carrying an AdvancedSkinModel. For those models, the model's
 * SkinRigDriver is prepared before the original apply runs and resynchronized through
 * SkinApplyObservation afterwards. BodyAwake binds each awakening body to its model so
 * AssociatedBody can resolve. Only one bridge can be installed at a time: the static flag is set
 * by the constructor and cleared by Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
namespace Eclipse.AdvancedSkins
{
    public sealed class AdvancedSkinApplicationBridge:IDisposable
    {
        /// <summary>
        /// Shared across instances, so a second constructor call throws until the first bridge is
        /// disposed.
        /// </summary>
        private static bool installed;
        private bool disposed;
        private readonly HashSet<SkinDef>ownedSkins=new HashSet<SkinDef>();
        public AdvancedSkinApplicationBridge()
        {
            if(installed)throw new InvalidOperationException("Advanced skin bridge already installed");
            On.RoR2.SkinDef.ApplyAsync+=Apply;CharacterBody.onBodyAwakeGlobal+=BodyAwake;installed=true;
        }
        private void BodyAwake(CharacterBody body)
        {
            if(!body||!body.modelLocator||!body.modelLocator.modelTransform)return;
            var model=body.modelLocator.modelTransform.GetComponent<AdvancedSkinModel>();
            if(model)model.BindBody(body);
        }
        public void Register(SkinDef skin,Mesh mesh)
        {
            AdvancedSkinDefinition ignored;
            // Add is the last check, so a skin is recorded only after it passes the other checks;
            // a repeated skin fails because Add returns false.
            if(disposed||!skin||!AdvancedSkinRegistry.TryGet(mesh,out ignored)||!ownedSkins.Add(skin))throw new ArgumentException("Register a unique skin with a registered custom mesh");
        }
        private IEnumerator Apply(On.RoR2.SkinDef.orig_ApplyAsync orig,SkinDef skin,GameObject model,List<AssetReferenceT<Material>>materials,List<AssetReferenceT<Mesh>>meshes,AsyncReferenceHandleUnloadType unload)
        {
            var advanced=model?model.GetComponent<AdvancedSkinModel>():null;
            // Throws before orig runs, so an owned skin never reaches the native apply on a model
            // without a snapshot.
            if(ownedSkins.Contains(skin)&&!advanced)throw new InvalidOperationException("Advanced skin requires its own validated body/display template");
            SkinRigDriver driver=null;
            if(advanced)
            {
                try{driver=advanced.Prepare();}
                catch(Exception ex)
                {
                    // A failed snapshot is fatal only for owned skins; for any other skin it is
                    // logged and the native apply proceeds without a driver.
                    if(ownedSkins.Contains(skin))throw;
                    Debug.LogError("ECLIPSE_NATIVE_SNAPSHOT_FAILED "+ex);
                }
            }
            var source=orig(skin,model,materials,meshes,unload);
            // With no driver or no enumerator, the native coroutine is returned untouched.
            if(!driver||source==null)return source;
            return SkinApplyObservation.Observe(source,
                ()=>{if(driver)driver.SynchronizeSkin();},
                ex=>Debug.LogError("ECLIPSE_SKIN_RECONCILE_FAILED "+ex));
        }
        internal void Remove(SkinDef skin)
        {
            ownedSkins.Remove(skin);
        }
        public void Dispose()
        {
            if(disposed)return;
            On.RoR2.SkinDef.ApplyAsync-=Apply;CharacterBody.onBodyAwakeGlobal-=BodyAwake;
            // Clearing the flag lets a later bridge install the hooks again.
            ownedSkins.Clear();installed=false;disposed=true;
        }
    }
}
