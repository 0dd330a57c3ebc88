/*
 * Turns a fired bullet into an instant hitscan beam that damages what it passes through and then
 * hands the beam's endpoints to BeamVisual for drawing. Awake records the spawn pose, looks for a
 * nearby gun muzzle to follow, disables the BallisticProjectile and zeroes its damage and masks
 * through reflection. On its first Update the component casts the beam once, spawns the visual,
 * plays a blaster clip and schedules its own destruction; if no gun is found it makes a
 * VolatileRound explode instead. ConfigureBurst turns an instance into one beam of that explosion
 * and must run before that first Update. The hit lists are kept for the instance's whole life, so
 * SweepBeam calls damage each target only once.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using FistVR;

namespace BeamBMG
{
    /// <summary>
    /// Needs a BallisticProjectile on the same object: its IFF, forward and velocity are read, and
    /// it is disabled so only the beam's own raycasts deal damage.
    /// </summary>
    [RequireComponent(typeof(BallisticProjectile))]
    public class BeamProjectile : MonoBehaviour
    {
        // --- follow-the-barrel suppression flag ---
        // True while VolatileRound.Explode is spawning a burst of beams.
        // The burst's beams already have their own directions; letting them also search for a
        // gun transform would let them latch onto a gun that happens to be near and sweep off
        // the intended direction. Suppressing the follow search keeps each burst beam where
        // VolatileRound put it.
        public static bool SuppressFollowSearch = false;

        [Tooltip("The volatile round that supplies the explosion (blast, beams, flash, boom). Drag the VolatileRound component of Ammo_Beam50BMG here")]
        public VolatileRound ExplosionSource;
        public Material GlowMaterial;
        public Material BodyMaterial;
        public Material CoreMaterial;

        [Header("Blaster sound (plays on top of the gun's own firing sound)")]
        [Tooltip("One of these is picked at random every time the beam fires. Leave the list empty for no extra sound")]
        public AudioClip[] BlasterShots;
        /// <summary>
        /// Index of the last clip played, shared by every beam instance, so two shots in a row
        /// never reuse the same clip when more than one clip is set.
        /// </summary>
        static int s_lastShot = -1;

        // ===== TUNING: Beam =====
        [Header("Beam")]
        [Tooltip("How far the beam reaches (metres)")]
        public float MaxRange = 1500f;
        /// <summary>
        /// When off, the beam ends at the first solid hit that is not skipped; when on, end stays
        /// at the full MaxRange.
        /// </summary>
        [Tooltip("If on, the beam goes straight through walls and floors too")]
        public bool PierceWorld = false;
        /// <summary>
        /// Applied to raycast hit distances only after Sosigs and AutoMeaters are checked, so
        /// living targets right at the muzzle are still hit.
        /// </summary>
        [Tooltip("Anything this close to the muzzle is the gun / shooter and is ignored (metres)")]
        public float IgnoreNearDistance = 0.35f;
        /// <summary>
        /// Only non-kinematic rigidbodies with no IFVRDamageable are checked against this; anything
        /// lighter is passed through, anything heavier stops the beam.
        /// </summary>
        [Tooltip("Loose rigidbodies lighter than this do not stop the beam (kg)")]
        public float LooseClutterMass = 2f;

        // ===== TUNING: Damage =====
        [Header("Damage")]
        [Tooltip("Sosigs hit by the beam are vaporised")]
        public bool VaporizeSosigs = true;
        /// <summary>
        /// Sent as piercing, kinetic, thermal and energetic damage, to the struck hit zone and to
        /// the terminal hit zone.
        /// </summary>
        [Tooltip("Damage dealt to every hit AutoMeater hit zone (it is plenty to destroy one)")]
        public float AutoMeaterDamage = 1000000f;
        [Tooltip("Damage dealt to everything else that can be damaged (targets, watermelons, props, glass...). The game's own bullet damage is not used because this projectile type carries none")]
        public float ObjectDamage = 1000000f;
        [Tooltip("If on, the beam keeps going after damaging a target / prop (like it does for Sosigs). Off = it stops at the first damageable thing")]
        public bool PierceDamageables = true;
        // Whether the beam keeps damaging for as long as it exists.
        // On  : sweeping the gun across a group cuts through every one of them.
        // Off : only what the beam hit at the moment of firing.
        [Tooltip("The beam keeps vaporising everything it touches for as long as it exists, so sweeping the gun cuts through enemies. Off = only what the beam hit at the moment of firing")]
        public bool SweepDamage = true;

        // When the beam moves between checks, SweepBeam casts extra rays through the swept arc,
        // one per SweepStepDegrees, so anything the path crossed is hit rather than skipped.
        [Tooltip("When the beam moves fast, extra rays are cast through the arc it swept so enemies in between are not skipped. One ray per this many degrees")]
        public float SweepStepDegrees = 0.5f;
        /// <summary>
        /// Caps the ray count: a 90 degree swing at 0.5 degrees per step would need 180 rays, but
        /// only 32 are cast.
        /// </summary>
        [Tooltip("Most rays cast in a single frame for a sweep (limits the cost of very fast swings)")]
        public int MaxSweepSteps = 32;

        // ===== TUNING: Hurts everyone (volatile explosion beams) =====
        [Header("Hurts everyone (used by the volatile explosion beams)")]
        [Tooltip("Ignore the IFF check, so the beam vaporises friendly Sosigs too")]
        public bool HurtEveryone = false;
        /// <summary>
        /// Checked once per beam: after the first player hit, m_playerHurt stops any further player
        /// damage from this beam, including from sweep rays.
        /// </summary>
        [Tooltip("The beam damages the player if it passes through their hitboxes")]
        public bool HurtPlayer = false;
        [Tooltip("Damage dealt to the player by one beam (once per beam)")]
        public float PlayerDamage = 25000f;
        [Tooltip("A player hitbox this close to the beam's line counts as hit (metres)")]
        public float PlayerHitRadius = 0.3f;
        [Tooltip("Set off for the extra beams of an explosion so the volley is not a wall of blaster noise")]
        public bool PlayBlasterSound = true;

        // ===== TUNING: Look =====
        [Header("Look")]
        [Tooltip("The beam stays attached to the gun's muzzle (moving and turning with it) for as long as it exists, instead of hanging in space where it was fired")]
        public bool FollowBarrel = true;
        /// <summary>
        /// Only applies when FollowBarrel is on, the burst suppression flag is off and
        /// ExplosionSource is set.
        /// </summary>
        [Tooltip("If this bullet is fired and there is no gun at its spawn point (nothing within 1.5 m to follow), it explodes on the spot instead of firing a beam")]
        public bool ExplodeWhenNotInGun = true;

        // ===== TUNING: Beam look =====
        [Tooltip("Multiplies all the beam widths below (1 = as set, 2 = twice as big). Was 2; now 1, which is half the old width")]
        public float BeamScale = 1f;
        [Tooltip("Real bloom: multiplies the brightness of the layers' material colours above 1 so the game's bloom effect picks the beam up. Raise for more bloom, lower if it washes out to white")]
        public float HDRIntensity = 3f;
        // Legacy / unused knobs left over from the flat halo layer that was removed when the beam became 3D.
        [Tooltip("No longer used: the flat bloom halo layer was removed when the beam became 3D tubes")]
        public float BloomWidthMultiplier = 3F;
        // Tapered from the muzzle: starts as a fine line and widens as it leaves the barrel.
        [Tooltip("The beam starts this thin at the muzzle, as a fraction of full width (0 = a point), and widens to full size as it leaves the barrel")]
        [Range(0.0f, 1.0f)] public float MuzzleStartWidth = 0.1f;
        [Tooltip("Distance from the muzzle (metres) at which the beam reaches full width. Fixed in metres: it does not depend on how long the beam is. Larger = a longer, gentler flare")]
        public float MuzzleTaperDistance = 1.5f;
        [Tooltip("How steeply the beam widens just after the muzzle. 1 = straight line, 3 = most of the width within the first third of the taper distance, higher = even quicker")]
        public float MuzzleTaperSharpness = 3F;
        [Tooltip("Seconds the beam takes to shrink away")]
        public float BeamLifetime = 0.55f;

        [Tooltip("Full width of the red glow / the red beam / the white-hot core (metres)")]
        public float GlowWidth = 0.2F;   // red glow
        public float BodyWidth = 0.085f;   // red beam
        public float CoreWidth = 0.024f;   // white-hot core

        [Tooltip("Tint of each layer. Applied as line vertex colour and to the material's colour property (_Color, _TintColor, _BaseColor, _EmissionColor) when it has one. Lower the alpha / brightness if the beam still washes out to white")]
        public Color BloomColor = new Color(1f, 0.05f, 0.03f, 0.12f);
        public Color GlowColor = new Color(1f, 0.0f, 0.0f, 0.30f);
        public Color BodyColor = new Color(1f, 0.02f, 0.02f, 0.85f);
        public Color CoreColor = new Color(1f, 1f, 1f, 1f);
        public Color LightColor = new Color(1f, 0.08f, 0.05f, 1f);
        public float LightIntensity = 6f;
        public float LightRange = 20f;

        [Header("Red light along the whole beam")]
        [Tooltip("Most point lights spread along the beam's length. They light everything the beam passes in bright red, not just the muzzle. 0 = off")]
        public int PathLightCount = 32;
        [Tooltip("Closest the lights sit to each other (metres), right next to the viewer")]
        public float PathLightSpacing = 1f;
        [Tooltip("Spacing grows with distance from the viewer: gap = distance x this. Smaller = tighter, no visible gaps, but more lights. It is raised automatically when the light count would run out")]
        public float PathLightAngularSpacing = 0.3f;
        [Tooltip("Smallest reach of each light (metres). Lights further from the viewer reach further, up to the max")]
        public float PathLightRange = 12f;
        [Tooltip("Largest reach of a light (metres), used for the far parts of a long beam")]
        public float PathLightMaxRange = 400f;
        [Tooltip("How many gaps each light reaches over. Higher = smoother blending between lights")]
        public float PathLightOverlap = 4f;
        [Tooltip("Brightness of each light")]
        public float PathLightIntensity = 6f;
        [Tooltip("Only lights this close to the viewer (metres) are forced to pixel quality, the rest are left to the engine")]
        public float PathLightImportantDistance = 40f;
        public Color PathLightColor = new Color(1f, 0.02f, 0.02f, 1f);
        [Tooltip("The lights always draw as pixel lights, so they win over the game's other lights. Costs more on a busy scene, so it is off for the explosion beams")]
        public bool PathLightsImportant = true;
        [Tooltip("Path lights on each of the explosion's beams (there are many of those beams, so keep this low)")]
        public int BurstPathLightCount = 4;

        // ===== TUNING: Blaster sound =====
        [Range(0.0f, 1.0f)] public float BlasterVolume = 0.9f;
        [Tooltip("Each shot's pitch is randomised between 1 - this and 1 + this, so repeats do not sound identical")]
        public float BlasterPitchVariation = 0.04f;
        [Tooltip("Distance where the blaster is at full volume, metres")]
        public float BlasterMinDistance = 4f;
        [Tooltip("Distance where it can no longer be heard, metres")]
        public float BlasterMaxDistance = 250f;

        BallisticProjectile m_projectile;
        /// <summary>
        /// Set on the first Update so the beam is cast and spawned once; later Updates return at
        /// once while the object waits to be destroyed.
        /// </summary>
        bool m_done;
        /// <summary>
        /// Latched after the first player hit so PlayerDamage is dealt at most once per beam.
        /// </summary>
        bool m_playerHurt;

        // Beam geometry / follow state.
        Vector3 m_spawnPos;
        /// <summary>
        /// Fallback direction when the projectile's own forward or velocity cannot be read or
        /// disagrees with it.
        /// </summary>
        Vector3 m_spawnForward;

        // Things already hit by this beam, so each is damaged only once.
        readonly List<IFVRDamageable> m_hitDamageables = new List<IFVRDamageable>();
        /// <summary>
        /// Each Sosig is listed here after its first hit, friendly or not, so it is never checked
        /// again by this beam.
        /// </summary>
        readonly List<Sosig> m_hitSosigs = new List<Sosig>();
        readonly List<AutoMeater> m_hitMeaters = new List<AutoMeater>();
        // Muzzle-follow state.
        // Transform the beam follows for its whole lifetime (the gun's MuzzlePos, or the gun itself).
        Transform m_followAnchor;
        // Anchor-local position of the beam's origin (the bullet's spawn position at fire time),
        // stored once at spawn.
        Vector3 m_anchorLocalPos;
        // Anchor world rotation captured at spawn time; the beam direction is expressed relative to it.
        Quaternion m_anchorRotAtSpawn;
        // How far the muzzle/gun can be from where this projectile spawns and still count as the
        // gun that fired it. Only actual FVRFireArms are considered.
        const float FollowSearchRadius = 1.5f;

        /// <summary>
        /// Set on the first call so the reflection lookups run once for all instances; the arrays
        /// start empty so they are never null.
        /// </summary>
        static bool s_resolved;
        static FieldInfo[] s_damFields = new FieldInfo[0];
        static FieldInfo[] s_maskFields = new FieldInfo[0];
        static FieldInfo s_forwardField;
        /// <summary>
        /// Read in GetShotDirection only when the forward field is missing or too short.
        /// </summary>
        static FieldInfo s_velocityField;

        // Reused buffers, so the per-shot / per-burst-beam search does not allocate every frame.
        static readonly Collider[] s_gunBuffer = new Collider[128];
        /// <summary>
        /// RaycastAll gives hits in no set order; sorting by distance lets the hit loop stop at the
        /// nearest blocking surface.
        /// </summary>
        static readonly System.Comparison<RaycastHit> s_hitCompare = (a, b) => a.distance.CompareTo(b.distance);

        /// <summary>
        /// Runs at instantiation, before ConfigureBurst can change anything, so the spawn pose is
        /// taken from the transform as the gun placed it.
        /// </summary>
        void Awake()
        {
            // The BallisticProjectile must be read before it is disabled and zeroed, because later
            // steps use its fields.
            m_projectile = GetComponent<BallisticProjectile>();
            m_spawnPos = transform.position;
            m_spawnForward = transform.forward;
            if (FollowBarrel && !SuppressFollowSearch)
                FindFollowAnchor();

            // Disabled so the bullet never flies or hits on its own; Update disables it again in
            // case it was turned back on.
            if (m_projectile != null) m_projectile.enabled = false;
            // ResolveFields must run before ZeroBulletDamage, or the field arrays are still empty
            // and nothing is zeroed.
            ResolveFields();
            ZeroBulletDamage();
        }

        // Zeroes the bullet's own Dam_* fields and clears its layer masks, so the disabled
        // bullet cannot deal damage or hit anything by itself.
        void ZeroBulletDamage()
        {
            if (m_projectile == null) return;

            // Every float field whose name starts with Dam_ is set to 0.
            for (int i = 0; i < s_damFields.Length; i++)
                s_damFields[i].SetValue(m_projectile, 0f);

            for (int i = 0; i < s_maskFields.Length; i++)
                s_maskFields[i].SetValue(m_projectile, (LayerMask)0);
        }

        /// <summary>
        /// Collects by reflection the BallisticProjectile fields this class reads or overwrites,
        /// plus the AutoMeater state field; any of them can be null if the field name does not
        /// exist.
        /// </summary>
        static void ResolveFields()
        {
            if (s_resolved) return;
            s_resolved = true;

            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var dams = new List<FieldInfo>();
            var masks = new List<FieldInfo>();
            foreach (var f in typeof(BallisticProjectile).GetFields(flags))
            {
                // A float named Dam_ goes to the damage list; every LayerMask field of any name
                // goes to the mask list.
                if (f.FieldType == typeof(float) && f.Name.StartsWith("Dam_"))
                    dams.Add(f);
                else if (f.FieldType == typeof(LayerMask))
                    masks.Add(f);
            }
            s_damFields = dams.ToArray();
            s_maskFields = masks.ToArray();

            s_forwardField = typeof(BallisticProjectile).GetField("m_forward", flags);
            s_velocityField = typeof(BallisticProjectile).GetField("m_velocity", flags);
            // Assigned here with the other reflection lookups, though it is declared lower down
            // near IsMeaterAlive, which reads it.
            s_meaterState = typeof(AutoMeater).GetField("m_state", flags);
        }

        void Update()
        {
            if (m_done) return;
            m_done = true;

            if (m_projectile != null) m_projectile.enabled = false;
            // The bullet's own meshes and trails are hidden; only the BeamVisual is seen from here
            // on.
            foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = false;

            var origin = m_spawnPos;
            var dir = GetShotDirection();

            // With no follow anchor there is no gun at the spawn point, so the round explodes.
            // Burst beams are left out, since they run with the suppression flag set or with
            // FollowBarrel off after ConfigureBurst.
            if (FollowBarrel && ExplodeWhenNotInGun && !SuppressFollowSearch
                && m_followAnchor == null && ExplosionSource != null)
            {
                ExplodeInPlace(origin, dir);
                return;
            }

            Vector3 end;
            // The first cast does all the damage for a fixed beam; end is where the beam stops,
            // used to size the visual.
            RaycastBeam(origin, dir, out end);

            if (m_followAnchor != null)
            {
                // Gun emitted the shot: keep the beam's origin attached to the gun's muzzle.
                // Pre-compute dir expressed in the anchor's spawn-time local frame.
                Vector3 dirInStartLocal = Quaternion.Inverse(m_anchorRotAtSpawn) * dir;
                BeamVisual.Spawn(origin, end, this, m_followAnchor, m_anchorLocalPos, dirInStartLocal);
            }
            else
            {
                // No gun to follow: the beam stays where it was fired.
                BeamVisual.Spawn(origin, end, this);
            }

            // The sound plays at the spawn point, not at the beam's end.
            PlayBlasterShot(origin);
            // The object outlives the visual by one second; with the default 0.55 s lifetime it is
            // destroyed after 1.55 s, and a zero lifetime still gives 1.02 s.
            Destroy(gameObject, Mathf.Max(BeamLifetime, 0.02f) + 1f);
        }

        /// <summary>
        /// Instantiates the VolatileRound facing the shot and explodes it with the reversed
        /// direction, then removes this bullet at once without casting a beam or playing the
        /// blaster.
        /// </summary>
        void ExplodeInPlace(Vector3 origin, Vector3 dir)
        {
            var burst = Instantiate(ExplosionSource, origin, Quaternion.LookRotation(dir));
            burst.Explode(origin, -dir);
            Destroy(gameObject);
        }

        // ---------- Explosion burst ----------

        public void ConfigureBurst(Vector3 origin, Vector3 dir, float widthScale, float lifetime,
            float range, float playerDamage, bool playSound, float soundVolumeScale)
        {
            m_spawnPos = origin;
            m_spawnForward = dir;
            m_followAnchor = null;
            FollowBarrel = false;
            SweepDamage = false;
            IgnoreNearDistance = 0.02f;
            MaxRange = range;
            // This multiplies rather than sets, so a widthScale of 0.5 halves whatever width the
            // prefab already had.
            BeamScale *= widthScale;
            BeamLifetime = lifetime;
            LightIntensity = 0f;
            PathLightCount = BurstPathLightCount;
            PathLightsImportant = false;

            HurtEveryone = true;
            HurtPlayer = true;
            PlayerDamage = playerDamage;
            PlayBlasterSound = playSound;
            // For example a prefab volume of 0.9 with a scale of 0.5 gives 0.45; the result is
            // clamped to 0 to 1.
            BlasterVolume = Mathf.Clamp01(BlasterVolume * soundVolumeScale);
        }

        /// <summary>
        /// Casts the beam through the arc between two poses, moving the origin and turning the
        /// direction in even steps, and returns the end of the last ray. Example: a 3 degree turn
        /// at 0.5 degrees per step gives 6 rays; a turn of 0 still casts one ray at the new pose.
        /// </summary>
        public Vector3 SweepBeam(Vector3 prevOrigin, Vector3 prevDir, Vector3 origin, Vector3 dir)
        {
            float angle = Vector3.Angle(prevDir, dir);
            // The 0.05 degree floor stops a zero or negative step from causing a divide by zero or
            // an endless count.
            float stepAngle = Mathf.Max(SweepStepDegrees, 0.05f);
            int steps = Mathf.Clamp(Mathf.CeilToInt(angle / stepAngle), 1, Mathf.Max(MaxSweepSteps, 1));
            // Only used if no ray is cast; the loop always casts at least one ray and its last ray
            // replaces this value.
            Vector3 lastEnd = origin + dir * MaxRange;

            for (int i = 1; i <= steps; i++)
            {
                float t = i / (float)steps;
                Vector3 stepOrigin = Vector3.Lerp(prevOrigin, origin, t);
                // Slerp turns the direction along the arc at an even angle rate; linear blending
                // of two directions would bunch the rays and shorten the vectors.
                Vector3 stepDir = Vector3.Slerp(prevDir, dir, t);
                Vector3 stepEnd;
                RaycastBeam(stepOrigin, stepDir, out stepEnd);
                // Earlier steps are cast only for the damage they deal; only the final pose
                // decides the end that is returned.
                if (i == steps) lastEnd = stepEnd;
            }

            return lastEnd;
        }

        /// <summary>
        /// Picks the firearm anchor nearest to the spawn point within FollowSearchRadius and stores
        /// the spawn point and rotation relative to it. If none is in range the anchor stays null.
        /// </summary>
        void FindFollowAnchor()
        {
            Transform best = null;
            // Starts at the radius squared, so only an anchor closer than 1.5 m can win, in both
            // the overlap pass and the fallback pass.
            float bestSqr = FollowSearchRadius * FollowSearchRadius;

            // Trigger colliders are included because a gun may only have triggers near its muzzle.
            // Only the first 128 overlaps fit in the buffer.
            int nearby = Physics.OverlapSphereNonAlloc(m_spawnPos, FollowSearchRadius, s_gunBuffer,
                ~0, QueryTriggerInteraction.Collide);
            FVRFireArm lastGun = null;
            for (int i = 0; i < nearby; i++)
            {
                var col = s_gunBuffer[i];
                if (col == null) continue;
                var gun = col.GetComponentInParent<FVRFireArm>();
                // Only back-to-back colliders of the same gun are skipped; a gun seen twice apart
                // is checked twice, which gives the same result.
                if (gun == null || gun == lastGun) continue;
                lastGun = gun;
                ConsiderGun(gun, ref best, ref bestSqr);
            }

            // If no gun collider overlapped, every loaded firearm is checked by muzzle position,
            // still limited to the same 1.5 m, so a gun with no collider near the bullet can still
            // be found.
            if (best == null)
            {
                var guns = Object.FindObjectsOfType<FVRFireArm>();
                for (int i = 0; i < guns.Length; i++)
                {
                    if (guns[i] == null) continue;
                    ConsiderGun(guns[i], ref best, ref bestSqr);
                }
            }

            if (best == null) return;

            m_followAnchor = best;
            // Stored in the anchor's local space so the beam's origin can be placed back at the
            // same spot on the gun as it moves.
            m_anchorLocalPos = best.InverseTransformPoint(m_spawnPos);
            m_anchorRotAtSpawn = best.rotation;
        }

        void ConsiderGun(FVRFireArm gun, ref Transform best, ref float bestSqr)
        {
            // Distance is measured to the muzzle transform when the gun has one, otherwise to the
            // gun's root transform.
            Transform anchor = gun.MuzzlePos != null ? gun.MuzzlePos : gun.transform;
            float d = (anchor.position - m_spawnPos).sqrMagnitude;
            if (d < bestSqr)
            {
                bestSqr = d;
                best = anchor;
            }
        }

        /// <summary>
        /// Plays one random clip as a one-shot 3D source at the given point, with linear rolloff
        /// between the min and max distances, and removes the source when the clip ends.
        /// </summary>
        void PlayBlasterShot(Vector3 position)
        {
            if (!PlayBlasterSound) return;
            if (BlasterShots == null || BlasterShots.Length == 0) return;

            int pick = Random.Range(0, BlasterShots.Length);
            // If the random pick repeats the last clip, the next index is used instead, wrapping
            // from the last clip to the first.
            if (BlasterShots.Length > 1 && pick == s_lastShot)
                pick = (pick + 1) % BlasterShots.Length;
            s_lastShot = pick;

            var clip = BlasterShots[pick];
            // A null slot in the list gives silence for this shot but still counts as the last
            // clip played.
            if (clip == null) return;

            float pitch = 1f + Random.Range(-BlasterPitchVariation, BlasterPitchVariation);

            var go = new GameObject("BeamBlasterShot");
            go.transform.position = position;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = BlasterVolume;
            src.pitch = pitch;
            src.spatialBlend = 1f;
            src.dopplerLevel = 0f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = BlasterMinDistance;
            src.maxDistance = BlasterMaxDistance;
            src.playOnAwake = false;
            src.Play();
            // The lifetime is scaled by pitch because higher pitch plays faster: a 2 s clip at
            // pitch 1.04 lasts about 1.92 s, plus 0.25 s of margin.
            Object.Destroy(go, clip.length / pitch + 0.25f);
        }

        /// <summary>
        /// Returns the projectile's own forward, or its velocity, only if it lies within 10 degrees
        /// of the spawn forward; otherwise the spawn forward is used.
        /// </summary>
        Vector3 GetShotDirection()
        {
            // A near-zero spawn forward falls back to the transform's current forward.
            Vector3 fwd = m_spawnForward.sqrMagnitude > 0.01f ? m_spawnForward.normalized : transform.forward;
            Vector3 shot = Vector3.zero;
            if (m_projectile != null)
            {
                if (s_forwardField != null)
                    shot = (Vector3)s_forwardField.GetValue(m_projectile);
                // A forward shorter than about 0.7 is treated as not yet set, and the velocity is
                // tried instead.
                if (shot.sqrMagnitude < 0.5f && s_velocityField != null)
                    shot = (Vector3)s_velocityField.GetValue(m_projectile);
            }
            // The 10 degree check rejects stale or unset projectile values, such as a forward left
            // at the prefab's default.
            if (shot.sqrMagnitude > 0.01f && Vector3.Angle(fwd, shot) < 10f)
                return shot.normalized;
            return fwd;
        }

        /// <summary>
        /// Does the world cast, then checks the player along the segment the world cast actually
        /// produced, so a wall that stops the beam also shields the player.
        /// </summary>
        void RaycastBeam(Vector3 origin, Vector3 dir, out Vector3 end)
        {
            RaycastBeamWorld(origin, dir, out end);

            if (HurtPlayer && !m_playerHurt)
            {
                var hit = PlayerHarm.NearestToSegment(origin, end, PlayerHitRadius);
                if (hit != null)
                {
                    m_playerHurt = true;
                    // Damage is applied at the hitbox's own position, not at the nearest point on
                    // the beam.
                    PlayerHarm.Hurt(hit, PlayerDamage, hit.transform.position, dir);
                }
            }
        }

        /// <summary>
        /// Damages everything along one ray and sets end to where the beam stops: MaxRange ahead
        /// unless a blocking surface is hit first and PierceWorld is off.
        /// </summary>
        void RaycastBeamWorld(Vector3 origin, Vector3 dir, out Vector3 end)
        {
            end = origin + dir * MaxRange;
            // With no projectile the IFF is 0, which decides which Sosigs count as friendly.
            int sourceIFF = m_projectile != null ? m_projectile.Source_IFF : 0;

            // Runs before the raycast because a ray that starts inside a collider does not report
            // it, so targets touching the muzzle would be missed.
            HitNearMuzzle(origin, dir, sourceIFF);

            RaycastHit[] hits = Physics.RaycastAll(origin, dir, MaxRange, ~0,
                QueryTriggerInteraction.Ignore);
            if (hits.Length == 0) return;

            System.Array.Sort(hits, s_hitCompare);

            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i].collider;
                if (col == null) continue;

                // Sosigs and AutoMeaters never stop the beam, whether they are damaged or not.
                if (HitLivingTarget(col, hits[i].point, dir, sourceIFF))
                    continue;

                if (hits[i].distance < IgnoreNearDistance) continue;

                // The shooter's gun and any held item are skipped so the beam cannot end on the
                // weapon or the hands holding things.
                var owner = col.GetComponentInParent<FVRPhysicalObject>();
                if (owner != null && (owner is FVRFireArm || owner.IsHeld))
                    continue;

                if (col.GetComponentInParent<FVRPlayerHitbox>() != null) continue;

                var damageable = FindDamageable(col);
                if (damageable != null)
                {
                    // Each damageable is hit once per beam, even if several of its colliders are
                    // struck or sweep rays cross it again.
                    if (!m_hitDamageables.Contains(damageable))
                    {
                        m_hitDamageables.Add(damageable);
                        damageable.Damage(MakeObjectDamage(hits[i].point, hits[i].normal, dir, sourceIFF));
                    }
                    if (PierceDamageables) continue;
                }
                else if (col.attachedRigidbody != null && !col.attachedRigidbody.isKinematic
                         && col.attachedRigidbody.mass < LooseClutterMass)
                {
                    continue;
                }

                if (!PierceWorld)
                {
                    // Example: hits at 5 m on a Sosig and 20 m on a wall end the beam at the
                    // wall's hit point, with the Sosig already handled.
                    end = hits[i].point;
                    break;
                }
            }
        }

        /// <summary>
        /// Probes a capsule of radius 0.1 from 0.1 m behind the origin to at least 0.15 m ahead,
        /// and applies only the living-target check to each overlap.
        /// </summary>
        void HitNearMuzzle(Vector3 origin, Vector3 dir, int sourceIFF)
        {
            Vector3 p0 = origin - dir * 0.1f;
            Vector3 p1 = origin + dir * Mathf.Max(IgnoreNearDistance, 0.15f);
            // Triggers are ignored; only the first 48 overlaps fit in the buffer.
            int n = Physics.OverlapCapsuleNonAlloc(p0, p1, 0.1f, s_nearBuffer, ~0,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var c = s_nearBuffer[i];
                if (c == null) continue;
                // The closest point on the collider's bounds stands in for a hit point, since an
                // overlap gives no contact point.
                HitLivingTarget(c, c.ClosestPointOnBounds(origin), dir, sourceIFF);
            }
        }

        /// <summary>
        /// Returns true when the collider belongs to a Sosig or an AutoMeater, even if that target
        /// was already hit or is friendly, so callers treat it as handled.
        /// </summary>
        bool HitLivingTarget(Collider col, Vector3 point, Vector3 dir, int sourceIFF)
        {
            var link = col.GetComponentInParent<SosigLink>();
            if (link != null)
            {
                var sosig = link.S;
                if (sosig != null && !m_hitSosigs.Contains(sosig))
                {
                    m_hitSosigs.Add(sosig);
                    // A Sosig with the shooter's IFF is spared unless HurtEveryone is on; nothing
                    // is vaporised when VaporizeSosigs is off.
                    if ((HurtEveryone || sosig.GetIFF() != sourceIFF) && VaporizeSosigs)
                        link.Vaporize(sourceIFF);
                }
                return true;
            }

            var meater = col.GetComponentInParent<AutoMeater>();
            if (meater != null)
            {
                if (!m_hitMeaters.Contains(meater))
                {
                    m_hitMeaters.Add(meater);
                    // An AutoMeater already in the MeaterDead state is recorded but not damaged
                    // again.
                    if (IsMeaterAlive(meater))
                        DestroyMeater(meater, col, point, dir, sourceIFF);
                }
                return true;
            }
            return false;
        }

        static FieldInfo s_meaterState;
        const int SosigDead = 3;
        const int MeaterDead = 4;
        static bool IsMeaterAlive(AutoMeater meater)
        {
            // If the state field could not be found, every AutoMeater counts as alive.
            if (s_meaterState == null) return true;
            object st = s_meaterState.GetValue(meater);
            return st == null || (int)st != MeaterDead;
        }

        /// <summary>
        /// Damages the hit zone that owns the struck collider and then the terminal hit zone,
        /// skipping the second when they are the same, so a single hit on any zone can reach the
        /// terminal one.
        /// </summary>
        void DestroyMeater(AutoMeater meater, Collider struck, Vector3 point, Vector3 dir, int iff)
        {
            var hz = struck.GetComponentInParent<AutoMeaterHitZone>();
            if (hz != null) hz.Damage(MakeMeaterDamage(point, dir, iff));
            if (meater.TerminalHitZone != null && meater.TerminalHitZone != hz)
                meater.TerminalHitZone.Damage(MakeMeaterDamage(point, dir, iff));
        }

        /// <summary>
        /// Looks for a damageable on the rigidbody's object first, then on the collider, then on
        /// its parents; the first one found is used.
        /// </summary>
        static IFVRDamageable FindDamageable(Collider col)
        {
            IFVRDamageable d = null;
            if (col.attachedRigidbody != null)
                d = col.attachedRigidbody.gameObject.GetComponent<IFVRDamageable>();
            if (d == null) d = col.GetComponent<IFVRDamageable>();
            if (d == null) d = col.GetComponentInParent<IFVRDamageable>();
            return d;
        }

        /// <summary>
        /// Sets every damage kind to ObjectDamage so the target reacts whichever kinds it checks;
        /// the raycast's surface normal is passed on.
        /// </summary>
        Damage MakeObjectDamage(Vector3 point, Vector3 normal, Vector3 dir, int iff)
        {
            var d = new Damage();
            d.Class = Damage.DamageClass.Projectile;
            d.Dam_Blunt = ObjectDamage;
            d.Dam_Piercing = ObjectDamage;
            d.Dam_Cutting = ObjectDamage;
            d.Dam_TotalKinetic = ObjectDamage;
            d.Dam_Thermal = ObjectDamage;
            d.Dam_TotalEnergetic = ObjectDamage;
            d.point = point;
            d.hitNormal = normal;
            d.strikeDir = dir;
            d.damageSize = 0.2f;
            d.Source_IFF = iff;
            return d;
        }

        /// <summary>
        /// Leaves blunt and cutting at zero. The hit normal is the reversed beam direction because
        /// points from HitNearMuzzle come from bounds and carry no surface normal.
        /// </summary>
        Damage MakeMeaterDamage(Vector3 point, Vector3 dir, int iff)
        {
            var d = new Damage();
            d.Class = Damage.DamageClass.Projectile;
            d.Dam_Piercing = AutoMeaterDamage;
            d.Dam_TotalKinetic = AutoMeaterDamage;
            d.Dam_Thermal = AutoMeaterDamage;
            d.Dam_TotalEnergetic = AutoMeaterDamage;
            d.point = point;
            d.hitNormal = -dir;
            d.strikeDir = dir;
            d.damageSize = 0.05f;
            d.Source_IFF = iff;
            return d;
        }

        // Reused buffer for the near-muzzle probe, allocated once.
        static readonly Collider[] s_nearBuffer = new Collider[48];
    }
}
