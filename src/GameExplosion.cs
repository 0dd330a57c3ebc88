using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace BeamBMG
{
    /// <summary>
    /// Spawns a real grenade explosion. It takes the grenade's 'SpawnOnSplode'
    /// list: the exact effect the grenade spawns when it blows.
    /// </summary>
    public static class GameExplosion
    {
        public const string DefaultItemId = "PinnedGrenadeM67";

        private static List<GameObject> s_prefabs;
        private static int s_attempts;
        private const int MaxAttempts = 3;

        public static bool IsReady { get { return s_prefabs != null; } }

        /// <summary>Pull the effect out of the game's content early, so the first explosion is instant.</summary>
        public static void Preload(string itemId)
        {
            Resolve(itemId);
        }

        /// <summary>Spawns the grenade's own explosion prefabs at a point. Returns how many were spawned.</summary>
        public static int Spawn(Vector3 position, int iff, string itemId)
        {
            List<GameObject> prefabs = Resolve(itemId);
            // Nothing spawns until a grenade has been resolved.
            if (prefabs == null) return 0;

            int spawned = 0;
            for (int i = 0; i < prefabs.Count; i++)
            {
                if (prefabs[i] == null) continue;
                GameObject fx = Object.Instantiate(prefabs[i], position, Quaternion.identity);
                // Its damage components are removed - the effect is cosmetic here.
                StripDamage(fx);
                spawned++;
            }
            return spawned;
        }

        /// <summary>
        /// An instantiated explosion prefab still carries its damage components -
        /// the FVR 'Explosion' and 'GrenadeExplosion', and any shrapnel or damager
        /// scripts. They are disabled and destroyed so only the visual remains.
        /// </summary>
        private static void StripDamage(GameObject go)
        {
            // Inactive children are included, so damage parts that would switch on later are
            // removed too.
            MonoBehaviour[] parts = go.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] == null) continue;
                string type = parts[i].GetType().Name;
                // Also matches by type name, so any component whose name contains these words is
                // removed.
                if (parts[i] is Explosion || parts[i] is GrenadeExplosion
                    || type.Contains("Shrapnel") || type.Contains("Damager"))
                {
                    parts[i].enabled = false;
                    // Destroyed at once rather than at the end of the frame, so it is gone before
                    // its first Update.
                    Object.DestroyImmediate(parts[i]);
                }
            }
        }

        private static List<GameObject> Resolve(string itemId)
        {
            // The first successful lookup is cached for good. Later calls return that list
            // whatever itemId they pass.
            if (s_prefabs != null) return s_prefabs;
            if (s_attempts >= MaxAttempts) return null;
            s_attempts++;

            if (string.IsNullOrEmpty(itemId)) itemId = DefaultItemId;

            try
            {
                var catalog = IM.OD;
                // The attempt is handed back while the catalog is missing or empty, so calls made
                // before content loads retry later. Only real failures use up the three attempts,
                // and after them this returns null forever.
                if (catalog == null || catalog.Count == 0) { s_attempts--; return null; }

                FVRObject obj;
                GameObject prefab = catalog.TryGetValue(itemId, out obj) ? obj.GetGameObject() : null;
                PinnedGrenade grenade = prefab != null ? prefab.GetComponent<PinnedGrenade>() : null;

                if (grenade != null && grenade.SpawnOnSplode != null && grenade.SpawnOnSplode.Count > 0)
                {
                    // A new list, so the cache does not share the grenade prefab's own list.
                    s_prefabs = new List<GameObject>(grenade.SpawnOnSplode);
                    Debug.Log("[BeamBMG] Using the game explosion of '" + itemId + "' (" + s_prefabs.Count + " prefab(s))");
                    return s_prefabs;
                }

                Debug.LogWarning("[BeamBMG] No grenade explosion found for ItemID '" + itemId
                    + "'. Check 'Game Explosion Item Id' on VolatileRound.");
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[BeamBMG] Could not load the game explosion: " + ex.Message);
            }
            return null;
        }
    }
}
