// Stand-in for BONELAB's own Marrow classes (Il2CppSLZ.Marrow): only what the mod patches or reads.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class Projectile : MonoBehaviour
    {
        // Not inlined, so that a Harmony patch on it is always reached
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBulletObject(Transform startTransform, Rigidbody EmittingRigidbody, AI.TriggerRefProxy proxy)
        {
            transform.position = startTransform.position;
            transform.forward = startTransform.forward;
        }
    }

    public class Player_Health : MonoBehaviour
    {
        public float health = 100f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float damage) { health -= damage; }
    }

    public class RigManager : MonoBehaviour { }

    public class Hand : MonoBehaviour
    {
        public GameObject attachedObject;
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class TriggerRefProxy : MonoBehaviour { }
}
