// Not a game class: a plain damageable scene prop (a target, a crate) for the example and tests,
// standing in for the game's many damageable props. It counts hits and breaks when out of life.
using UnityEngine;

namespace FistVR
{
    public class DamageableProp : MonoBehaviour, IFVRDamageable
    {
        public float Life = 100000f;
        public int HitCount;
        public float DamageTaken;
        public bool IsBroken;

        public void Damage(Damage d)
        {
            if (IsBroken) return;
            float amount = Mathf.Max(d.Dam_TotalKinetic, d.Dam_TotalEnergetic);
            HitCount++;
            DamageTaken += amount;
            Life -= amount;
            if (Life <= 0f) { Life = 0f; IsBroken = true; }
        }
    }
}
