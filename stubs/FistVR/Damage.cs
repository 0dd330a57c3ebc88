// Stand-in for the game's damage model (FistVR.IFVRDamageable, FistVR.Damage): the hit record
// passed to anything that can be hurt.
using UnityEngine;

namespace FistVR
{
    public interface IFVRDamageable
    {
        void Damage(Damage dam);
    }

    public class Damage
    {
        public enum DamageClass { Abstract, Projectile, Explosive, Melee, Environment }

        public DamageClass Class;
        public float Dam_Blunt;
        public float Dam_Piercing;
        public float Dam_Cutting;
        public float Dam_TotalKinetic;
        public float Dam_Thermal;
        public float Dam_TotalEnergetic;
        public Vector3 point;
        public Vector3 hitNormal;
        public Vector3 strikeDir;
        public float damageSize;
        public int Source_IFF;
    }
}
