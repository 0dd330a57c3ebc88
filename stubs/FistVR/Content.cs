// Stand-in for the game's item catalogue (FistVR.IM, FVRObject), its grenade (FistVR.PinnedGrenade)
// and the explosion parts a grenade spawns (FistVR.Explosion, GrenadeExplosion), which deal the damage.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public static class IM
    {
        // Keyed by ItemID; empty until the host loads content, as in the game before it boots.
        public static Dictionary<string, FVRObject> OD = new Dictionary<string, FVRObject>();
    }

    public class FVRObject
    {
        public string ItemID;
        public GameObject Prefab;

        public GameObject GetGameObject()
        {
            return Prefab;
        }
    }

    public class PinnedGrenade : FVRPhysicalObject
    {
        // Prefabs spawned where the grenade goes off.
        public List<GameObject> SpawnOnSplode = new List<GameObject>();
    }

    public class Explosion : MonoBehaviour
    {
        public float ExplosionRadius = 6f;
        public float ExplosionDamage = 2000f;

        // Start, not Awake: a spawner gets the chance to strip this before it goes off.
        void Start()
        {
            Vector3 pos = transform.position;
            var done = new List<IFVRDamageable>();
            foreach (Collider col in Physics.OverlapSphere(pos, ExplosionRadius, ~0, QueryTriggerInteraction.Ignore))
            {
                IFVRDamageable target = col.GetComponentInParent<IFVRDamageable>();
                if (target == null || done.Contains(target)) continue;
                done.Add(target);

                Vector3 p = col.ClosestPointOnBounds(pos);
                Vector3 dir = (p - pos).sqrMagnitude > 0.0001f ? (p - pos).normalized : Vector3.up;
                var d = new Damage();
                d.Class = Damage.DamageClass.Explosive;
                d.Dam_Blunt = ExplosionDamage;
                d.Dam_TotalKinetic = ExplosionDamage;
                d.point = p;
                d.hitNormal = -dir;
                d.strikeDir = dir;
                d.damageSize = ExplosionRadius;
                target.Damage(d);
            }
        }
    }

    public class GrenadeExplosion : MonoBehaviour
    {
        public float ExplosionRadius = 6f;
        public float ExplosionForce = 20f;

        void Start()
        {
            Vector3 pos = transform.position;
            var done = new List<Rigidbody>();
            foreach (Collider col in Physics.OverlapSphere(pos, ExplosionRadius, ~0, QueryTriggerInteraction.Ignore))
            {
                Rigidbody rb = col.attachedRigidbody;
                if (rb == null || rb.isKinematic || done.Contains(rb)) continue;
                done.Add(rb);
                rb.AddExplosionForce(ExplosionForce, pos, ExplosionRadius, 0.4f, ForceMode.Impulse);
            }
        }
    }
}
