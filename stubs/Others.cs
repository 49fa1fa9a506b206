/*
 * Stand-ins for the rest of the host that the library names: the game's entity states
 * (EntityStates, EntityStates.Croco), the character controller's motor
 * (KinematicCharacterController) and the asset references of UnityEngine.AddressableAssets.
 */
using UnityEngine;

namespace EntityStates {
    public class EntityState { public float fixedAge; }
}

namespace EntityStates.Croco {
    public class BaseLeap : EntityState { public GameObject leftFistEffectInstance, rightFistEffectInstance; }
}

namespace KinematicCharacterController {
    public sealed class KinematicCharacterMotor : MonoBehaviour {
        public Vector3 BaseVelocity;
        public Rigidbody AttachedRigidbody;
    }
}

namespace UnityEngine.AddressableAssets {
    public class AssetReferenceT<TObject> where TObject : Object { }
}
