// Stand-in for the game's turret (FistVR.AutoMeater) and its hit zones (FistVR.AutoMeaterHitZone):
// zones lose life to damage, and losing the terminal zone kills the turret.
using UnityEngine;

namespace FistVR
{
    public class AutoMeater : MonoBehaviour
    {
        // Dead must stay 4: BeamProjectile reads m_state by reflection and compares it to 4.
        public enum AutoMeaterState { Idle, Searching, Engaging, Firing, Dead }

        public AutoMeaterHitZone TerminalHitZone;

        private AutoMeaterState m_state = AutoMeaterState.Idle;

        public bool IsDead { get { return m_state == AutoMeaterState.Dead; } }

        internal void Die()
        {
            m_state = AutoMeaterState.Dead;
        }
    }

    public class AutoMeaterHitZone : MonoBehaviour, IFVRDamageable
    {
        public AutoMeater M;
        public float Life = 1000f;
        public bool IsDestroyed;

        public void Damage(Damage d)
        {
            if (IsDestroyed) return;
            Life -= Mathf.Max(d.Dam_TotalKinetic, d.Dam_TotalEnergetic);
            if (Life > 0f) return;
            Life = 0f;
            IsDestroyed = true;
            if (M != null && M.TerminalHitZone == this) M.Die();
        }
    }
}
