// Stand-in for the game's player hitboxes (FistVR.FVRPlayerHitbox): damage drains one health pool
// shared by all of the player's hitboxes.
using UnityEngine;

namespace FistVR
{
    public class FVRPlayerHitbox : MonoBehaviour, IFVRDamageable
    {
        public const float MaxPlayerHealth = 5000f;
        // Static because the player has one body, however many hitboxes it has; the host resets it.
        public static float PlayerHealth = MaxPlayerHealth;

        public float DamageTaken;

        public void Damage(Damage d)
        {
            float amount = d.Dam_TotalKinetic;
            DamageTaken += amount;
            PlayerHealth = Mathf.Max(0f, PlayerHealth - amount);
        }
    }
}
