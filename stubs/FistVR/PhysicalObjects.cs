// Stand-in for the game's physical items (FistVR.FVRPhysicalObject, FVRFireArm, FVRFireArmRound)
// and its bullet (FistVR.BallisticProjectile): state the host sets, and a bullet that flies.
using UnityEngine;

namespace FistVR
{
    public class FVRPhysicalObject : MonoBehaviour
    {
        // Set by the host while a hand holds the object.
        public bool IsHeld;
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public Transform MuzzlePos;
    }

    public class FVRFireArmRound : FVRPhysicalObject
    {
        // The game hides it when the round is fired; an enabled one means a live round.
        public Renderer UnfiredRenderer;
    }

    public class BallisticProjectile : MonoBehaviour
    {
        public int Source_IFF;
        public float Dam_Blunt = 150f;
        public float Dam_Piercing = 600f;
        public float Dam_Cutting = 50f;
        public float Dam_TotalKinetic = 800f;
        public float Dam_Thermal = 20f;
        public float Dam_TotalEnergetic = 20f;
        public LayerMask LM_Hit = -1;
        public LayerMask LM_Damage = -1;

        private Vector3 m_forward;
        private Vector3 m_velocity;

        // Called by the firing gun right after it spawns the bullet at the muzzle.
        public void Fire(float muzzleVelocity, Vector3 direction, FVRFireArm firearm)
        {
            m_forward = direction.normalized;
            m_velocity = m_forward * muzzleVelocity;
        }

        void Update()
        {
            transform.position += m_velocity * Time.deltaTime;
        }
    }
}
