using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace BeamBMG
{
    /// <summary>
    /// Damage for the player, for a BeamProjectile set to harm friends.
    /// Only the player's own hitboxes (FVRPlayerHitbox) are scanned.
    /// </summary>
    public static class PlayerHarm
    {
        /// <summary>
        /// Sent as Source_IFF on every hit from Hurt.
        /// </summary>
        private const int HarmIFF = 1;

        private static FVRPlayerHitbox[] s_boxes;
        private static float s_refreshAt;

        private static FVRPlayerHitbox[] Boxes()
        {
            // Stale when never filled or when the five-second window has run out.
            bool stale = s_boxes == null || Time.time >= s_refreshAt;
            if (!stale)
            {
                // A scene change destroys them - never hand back destroyed ones
                for (int i = 0; i < s_boxes.Length; i++)
                {
                    if (s_boxes[i] == null) { stale = true; break; }
                }
            }
            if (stale)
            {
                // The refresh is a whole-scene search, so it is not done per frame - only
                // every five seconds or when one was destroyed, and only when a beam asks.
                s_boxes = Object.FindObjectsOfType<FVRPlayerHitbox>();
                s_refreshAt = Time.time + 5f;
            }
            return s_boxes;
        }

        /// <summary>The player hitbox nearest a point, and how far away it is.</summary>
        public static FVRPlayerHitbox Nearest(Vector3 point, out float distance)
        {
            FVRPlayerHitbox[] boxes = Boxes();
            FVRPlayerHitbox best = null;
            float bestSq = float.MaxValue;

            for (int i = 0; i < boxes.Length; i++)
            {
                if (boxes[i] == null) continue;
                float sq = (boxes[i].transform.position - point).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = boxes[i]; }
            }

            // Squared distances are compared so only the winner needs a root. With no hitboxes,
            // this returns null and float.MaxValue.
            distance = best != null ? Mathf.Sqrt(bestSq) : float.MaxValue;
            return best;
        }

        /// <summary>Every player hitbox within a radius of a point - for explosions.</summary>
        public static List<FVRPlayerHitbox> AllWithin(Vector3 point, float radius)
        {
            List<FVRPlayerHitbox> result = new List<FVRPlayerHitbox>();
            FVRPlayerHitbox[] boxes = Boxes();
            float rSq = radius * radius;
            for (int i = 0; i < boxes.Length; i++)
            {
                if (boxes[i] != null && (boxes[i].transform.position - point).sqrMagnitude <= rSq)
                    result.Add(boxes[i]);
            }
            return result;
        }

        /// <summary>The player hitbox nearest a segment, within a radius - for a beam.</summary>
        public static FVRPlayerHitbox NearestToSegment(Vector3 a, Vector3 b, float radius)
        {
            FVRPlayerHitbox[] boxes = Boxes();
            Vector3 ab = b - a;
            float abSq = ab.sqrMagnitude;
            FVRPlayerHitbox best = null;
            // Starting at radius squared means only hitboxes strictly inside the radius can win.
            // Returns null when none are.
            float bestSq = radius * radius;

            for (int i = 0; i < boxes.Length; i++)
            {
                if (boxes[i] == null) continue;
                Vector3 p = boxes[i].transform.position;
                // Projects the hitbox onto the segment, clamped so the closest point never lies
                // past either end. A segment under 0.01 long counts as the point a. Example:
                // a=(0,0,0), b=(10,0,0), p=(4,1,0) gives t=0.4, closest (4,0,0), squared distance
                // 1.
                float t = abSq > 0.0001f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / abSq) : 0f;
                float sq = (a + ab * t - p).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = boxes[i]; }
            }
            return best;
        }

        public static void Hurt(FVRPlayerHitbox box, float amount, Vector3 point, Vector3 dir)
        {
            // A zero or negative amount does nothing.
            if (box == null || amount <= 0f) return;

            Damage d = new Damage();
            d.Class = Damage.DamageClass.Projectile;
            // The same amount goes into every kinetic and thermal channel.
            d.Dam_Blunt = amount; d.Dam_Piercing = amount; d.Dam_Cutting = amount;
            d.Dam_TotalKinetic = amount;
            d.Dam_Thermal = amount; d.Dam_TotalEnergetic = amount;
            d.point = point;
            // The normal points back along the strike direction.
            d.hitNormal = -dir;
            d.strikeDir = dir;
            d.damageSize = 0.05f;
            d.Source_IFF = HarmIFF;

            // FVRPlayerHitbox implements IFVRDamageable, like the enemy hitboxes do
            if (box is IFVRDamageable x) x.Damage(d);
            else box.SendMessage("Damage", d, SendMessageOptions.DontRequireReceiver);
        }
    }
}
