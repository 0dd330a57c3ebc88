/*
 * Turns a cartridge into a bomb that may go off when the intact round, lying loose, strikes
 * something. OnCollisionEnter turns impact speed into a probability and rolls for it, after a
 * grace period and at most once per tenth of a second. Explode then hides the round, damages and
 * pushes what lies in the blast sphere with line-of-sight checks, hurts the player through
 * PlayerHarm, clones a random number of beam projectiles outward from the surface, hands off to
 * BeamExplosionFx and destroys the object. The m_exploded flag stops any later collision from
 * rolling again.
 */
using System.Collections.Generic;
using UnityEngine;
using FistVR;

namespace BeamBMG
{
    // Lives on the cartridge prefab. Explodes only when the intact round is loose
    // and hits something hard enough.
    [RequireComponent(typeof(FVRFireArmRound))]
    public class VolatileRound : MonoBehaviour
    {
        [Header("Beams (the Proj_Beam50BMG prefab is cloned for each one)")]
        public GameObject BeamPrefab;

        [Header("Look and sound")]
        [Tooltip("Transparent material for the fireball and sparks (BeamGlow)")]
        public Material FxMaterial;

        [Header("Chance to go off (depends on the impact speed, m/s)")]
        [Tooltip("Impacts slower than this never set it off")]
        public float MinImpactSpeed = 2f;
        [Tooltip("Impact speed that gives a 50% chance (a normal throw)")]
        public float HalfChanceSpeed = 7f;
        [Tooltip("Impact speed that makes it certain")]
        public float FullChanceSpeed = 14f;
        [Tooltip("Upper limit of the chance. 0.5 = never more than 50% however hard it hits")]
        [Range(0f, 1f)]
        public float MaxChance = 1f;
        [Tooltip("Seconds after spawning in which it cannot go off")]
        public float GraceTime = 0.3f;

        /// <summary>
        /// Inclusive range for the beam count; SpawnBeams adds 1 to the upper bound because the
        /// integer Random.Range excludes it.
        /// </summary>
        public int MinBeams = 10;
        public int MaxBeams = 18;
        [Tooltip("How far the beams reach (metres)")]
        public float BeamRange = 60f;
        [Tooltip("Each beam's width is the projectile's width times a random number between these")]
        public float BeamWidthMin = 0.4f;
        public float BeamWidthMax = 0.8f;
        public float BeamLifetimeMin = 0.25f;
        public float BeamLifetimeMax = 0.7f;
        [Tooltip("Only this many of the beams play a blaster sound")]
        public int BeamSounds = 3;
        [Range(0f, 1f)]
        public float BeamSoundVolumeScale = 0.7f;
        [Tooltip("Damage one beam does to the player if it passes through them")]
        public float PlayerBeamDamage = 25000f;

        [Header("Blast")]
        [Tooltip("Everything damageable / movable inside this radius is affected (metres)")]
        public float BlastRadius = 9f;
        [Tooltip("Sosigs and AutoMeaters inside this radius are vaporised / destroyed, friend or foe (metres)")]
        public float VaporizeRadius = 5f;
        [Tooltip("Damage to props and other damageable things at the centre, fading to nothing at BlastRadius")]
        public float PropDamage = 500000f;
        /// <summary>
        /// Applied in full to an AutoMeater's hit zones within VaporizeRadius, with no falloff.
        /// </summary>
        public float MeaterDamage = 1000000f;
        [Tooltip("Push on loose rigidbodies at the centre (impulse)")]
        public float BlastForce = 12f;

        [Tooltip("Damage to the player at the centre of the blast, fading to nothing at PlayerBlastRadius")]
        public float PlayerBlastDamage = 100000f;
        public float PlayerBlastRadius = 8f;

        [Tooltip("Kills credited to this IFF (0 = the player's team)")]
        public int SourceIFF = 0;

        public float FireballSize = 5f;
        public float BoomVolume = 1f;
        public float BoomMinDistance = 10f;
        public float BoomMaxDistance = 400f;

        [Header("Explosion light (lights the surroundings for hundreds of metres)")]
        [Tooltip("How far the widest explosion light reaches (metres)")]
        public float ExplosionLightRange = 450f;
        [Tooltip("Peak brightness of the widest explosion light. The closer, tighter lights are scaled from this")]
        public float ExplosionLightIntensity = 12f;

        [Header("Game explosion (the game's own grenade explosion, played on top of the effects above)")]
        [Tooltip("Also play the game's grenade explosion for its light, sound and particles only (its damage is removed, so it never hurts Sosigs; Sosigs are only vaporised)")]
        public bool UseGameExplosion = true;
        [Tooltip("ItemID of a grenade whose explosion to use. Default is the M67 (PinnedGrenadeM67). Empty = the default")]
        public string GameExplosionItemId = GameExplosion.DefaultItemId;
        [Tooltip("Keep the generated boom as well as the game's explosion sound. Off = it is muted when the game explosion has loaded (it still plays if none was found)")]
        public bool KeepGeneratedBoom = true;

        FVRFireArmRound m_round;
        Rigidbody m_body;
        /// <summary>
        /// Time.time at Awake, the start of the GraceTime window.
        /// </summary>
        float m_birth;
        /// <summary>
        /// Earliest Time.time at which another chance roll is allowed.
        /// </summary>
        float m_nextRoll;
        /// <summary>
        /// Set by Explode; blocks further rolls from collisions that arrive before Destroy takes
        /// effect.
        /// </summary>
        bool m_exploded;

        void Awake()
        {
            m_round = GetComponent<FVRFireArmRound>();
            m_body = GetComponent<Rigidbody>();
            m_birth = Time.time;
        }

        void Start()
        {
            // Invoke calls by method name, so renaming PreloadGameExplosion stops the preload
            // without any error; the one-second delay keeps it out of the spawn frame.
            if (UseGameExplosion) Invoke("PreloadGameExplosion", 1.0f);
        }

        void PreloadGameExplosion()
        {
            GameExplosion.Preload(GameExplosionItemId);
        }

        void OnCollisionEnter(Collision c)
        {
            if (m_exploded) return;
            // Collisions within GraceTime of Awake are ignored entirely.
            if (Time.time - m_birth < GraceTime) return;
            if (Time.time < m_nextRoll) return;

            // relativeVelocity includes the other body's motion, so a round struck by a moving
            // object counts the same as one thrown at it.
            float speed = c.relativeVelocity.magnitude;
            float chance = ChanceForSpeed(speed);
            if (chance <= 0f) return;                   // tapped short of going off

            // Intact and loose, not held or still in the gun.
            if (!IsLooseAndUnfired()) return;

            // The cooldown is only set once an impact was fast enough and the round loose, so slow
            // taps never delay a later hard hit.
            m_nextRoll = Time.time + 0.1f;              // several contact points in one bounce
            if (Random.value > chance) return;          // 50% on a firm throw, more on a slam

            Vector3 at = transform.position;
            Vector3 normal = Vector3.up;
            ContactPoint[] cps = c.contacts;
            // The first contact gives the burst point and surface normal; with no contacts it uses
            // the round's position and straight up.
            if (cps.Length > 0) { at = cps[0].point; normal = cps[0].normal; }

            Explode(at, normal);
        }

        bool IsLooseAndUnfired()
        {
            // Only the intact round counts, and only while it is loose: not held,
            // not kinematic and not seated in a gun.
            if (m_round == null || m_round.UnfiredRenderer == null || !m_round.UnfiredRenderer.enabled) return false;
            if (m_round.IsHeld) return false;
            if (m_body != null && m_body.isKinematic) return false;
            // Inside a magazine or weapon the game parents the round to the firearm
            if (transform.parent != null && GetComponentInParent<FVRFireArm>() != null) return false;
            return true;
        }

        /// <summary>
        /// Example with the defaults 2, 7 and 14: 4.5 m/s gives 0.5 * InverseLerp(2, 7, 4.5) =
        /// 0.25, 10.5 m/s gives 0.5 + 0.5 * 0.5 = 0.75, and 14 or more gives 1 before MaxChance
        /// caps it.
        /// </summary>
        float ChanceForSpeed(float v)
        {
            if (v <= MinImpactSpeed) return 0f;

            // The nudges keep the thresholds rising, so misordered settings still give an
            // increasing curve and InverseLerp never gets an empty range.
            float a = Mathf.Max(HalfChanceSpeed, MinImpactSpeed + 0.01f);
            float b = Mathf.Max(FullChanceSpeed, a + 0.01f);

            // 50% at HalfChanceSpeed, then up to 100% at FullChanceSpeed and beyond
            float chance = (v < a)
                ? 0.5f * Mathf.InverseLerp(MinImpactSpeed, a, v)
                : 0.5f + 0.5f * Mathf.InverseLerp(a, b, v);

            return Mathf.Min(chance, MaxChance);
        }

        public void Explode(Vector3 point, Vector3 normal)
        {
            // Set before anything else so collisions still arriving this frame skip the roll.
            m_exploded = true;

            // Blast faces out from the surface it was on
            normal = (normal.sqrMagnitude < 0.01f) ? Vector3.up : normal.normalized;
            // A normal pointing away from the round's side of the contact is flipped, so the blast
            // faces the side the round was on.
            if (Vector3.Dot(normal, transform.position - point) < -0.001f) normal = -normal;

            // Vanish now, the generated effects carry it from here
            foreach (Collider col in GetComponentsInChildren<Collider>()) col.enabled = false;
            foreach (Renderer r in GetComponentsInChildren<Renderer>()) r.enabled = false;

            // Raised off the surface so the flash and fireball sit in the air above it,
            // where they can be seen, not buried flat against the stone.
            Vector3 centre = point + normal * 0.05f;

            // Destroy below is deferred to the end of the frame, so BeamExplosionFx still receives
            // a live component through this.
            Blast(centre);
            HurtPlayer(centre);
            SpawnBeams(centre, normal);
            BeamExplosionFx.Spawn(centre, normal, this);

            Destroy(gameObject);
        }

        void SpawnBeams(Vector3 centre, Vector3 normal)
        {
            if (BeamPrefab == null) return;

            // Example: MinBeams 10 and MaxBeams 18 give Random.Range(10, 19), so 10 to 18 beams; a
            // MaxBeams below MinBeams gives exactly MinBeams.
            int count = Random.Range(MinBeams, Mathf.Max(MaxBeams, MinBeams) + 1);

            // Mass clone from one centre, so skip the per-clone player search
            BeamProjectile.SuppressFollowSearch = true;

            for (int i = 0; i < count; i++)
            {
                // Random direction, kept at or above the surface it burst from
                Vector3 dir = Random.onUnitSphere;
                // Directions below the surface are mirrored across it, then tilted 0.15 toward the
                // normal, so no beam runs flat along or into the surface.
                if (Vector3.Dot(dir, normal) < 0f) dir = Vector3.Reflect(dir, normal);
                dir = (dir + normal * 0.15f).normalized;

                GameObject go = Instantiate(BeamPrefab, centre, Quaternion.LookRotation(dir));
                BeamProjectile beam = go.GetComponent<BeamProjectile>();
                // A clone without BeamProjectile is removed and skipped, so fewer beams than count
                // can appear.
                if (beam == null) { Destroy(go); continue; }

                // Only clones with index below BeamSounds get sound; with the default 3, beams 0,
                // 1 and 2.
                beam.ConfigureBurst(centre, dir,
                                    Random.Range(BeamWidthMin, BeamWidthMax),
                                    Random.Range(BeamLifetimeMin, BeamLifetimeMax),
                                    BeamRange, PlayerBeamDamage,
                                    i < BeamSounds, BeamSoundVolumeScale);
            }

            // The flag is static and shared, so it is switched back as soon as the loop ends.
            BeamProjectile.SuppressFollowSearch = false;
        }

        void Blast(Vector3 centre)
        {
            // ~0 queries every layer; trigger colliders are left out.
            Collider[] cols = Physics.OverlapSphere(centre, BlastRadius, ~0, QueryTriggerInteraction.Ignore);

            // Several colliders of one Sosig, AutoMeater, damageable or rigidbody can overlap the
            // sphere, so each is handled once through these lists.
            List<Sosig> doneSosigs = new List<Sosig>();
            List<AutoMeater> doneMeaters = new List<AutoMeater>();
            List<IFVRDamageable> doneDamage = new List<IFVRDamageable>();
            List<Rigidbody> donePhysics = new List<Rigidbody>();

            for (int i = 0; i < cols.Length; i++)
            {
                Collider col = cols[i];
                if (col == null) continue;

                // Never the player's own hitboxes
                if (col.GetComponentInParent<FVRPlayerHitbox>() != null) continue;

                // Distance is to the nearest point of the collider's bounding box, so a large
                // object counts as close when any part of its box is near.
                Vector3 p = col.ClosestPointOnBounds(centre);
                float d = Vector3.Distance(centre, p);
                Vector3 dir = ((p - centre).sqrMagnitude > 0.0001f) ? (p - centre).normalized : Vector3.up;

                FVRPhysicalObject owner = col.GetComponentInParent<FVRPhysicalObject>();
                // Any firearm counts here whether or not a hand has it, so firearms are neither
                // damaged as props nor pushed.
                bool heldOrHolster = (owner != null) && (owner is FVRFireArm || owner.IsHeld);

                SosigLink link = col.GetComponentInParent<SosigLink>();
                AutoMeater meater = col.GetComponentInParent<AutoMeater>();

                if (link != null)                                       // Sosigs, either side
                {
                    Sosig s = link.S;
                    // Sosigs use VaporizeRadius rather than BlastRadius: with the defaults one 6 m
                    // away is skipped although it lies inside the 9 m sphere.
                    if (s != null && !doneSosigs.Contains(s) && d <= VaporizeRadius
                        && HasLineOfSight(centre, p, col))              // clear line of sight
                    {
                        doneSosigs.Add(s);
                        link.Vaporize(SourceIFF);                       // dies and vaporises
                    }
                }
                else if (meater != null)                                // AutoMeaters, either side
                {
                    if (!doneMeaters.Contains(meater) && d <= VaporizeRadius
                        && HasLineOfSight(centre, p, col))
                    {
                        doneMeaters.Add(meater);
                        DestroyMeater(meater, col, p, dir);
                    }
                }
                else if (!heldOrHolster)                                // props and other damageables
                {
                    IFVRDamageable damageable = FindDamageable(col);
                    if (damageable != null && !doneDamage.Contains(damageable) && HasLineOfSight(centre, p, col))
                    {
                        doneDamage.Add(damageable);
                        // Damage fades to nothing at the edge. With radius 9, d 4.5 gives half
                        // of PropDamage and d 9 gives none.
                        float amount = PropDamage * (1f - Mathf.Clamp01(d / BlastRadius));
                        if (amount > 0f) damageable.Damage(MakeDamage(amount, p, dir));
                    }
                }

                // Kick loose stuff
                Rigidbody rb = col.attachedRigidbody;
                // A rigidbody reached through several colliders is pushed once.
                if (rb != null && !rb.isKinematic && !heldOrHolster && !donePhysics.Contains(rb))
                {
                    FVRPhysicalObject fo = rb.GetComponent<FVRPhysicalObject>();
                    // continue only skips the push; any damage for this collider was already
                    // applied above.
                    if (fo != null && fo.IsHeld) continue;               // never yank a held weapon
                    donePhysics.Add(rb);
                    // The impulse falls off with distance to zero at BlastRadius, and the 0.4
                    // upwards modifier adds lift.
                    rb.AddExplosionForce(BlastForce, centre, BlastRadius, 0.4f, ForceMode.Impulse);
                }
            }
        }

        void HurtPlayer(Vector3 centre)
        {
            List<FVRPlayerHitbox> targets = PlayerHarm.AllWithin(centre, PlayerBlastRadius);
            for (int i = 0; i < targets.Count; i++)
            {
                FVRPlayerHitbox hb = targets[i];
                Vector3 tp = hb.transform.position;
                float d = Vector3.Distance(centre, tp);
                // Hitboxes within 1.5 m are hurt without a line-of-sight check; null as target
                // means no collider is exempt from blocking.
                if (d > 1.5f && !HasLineOfSight(centre, tp, null)) continue;

                // Fades to nothing at the edge. With radius 8, d 4 gives 50000 of the 100000.
                float dmg = PlayerBlastDamage * (1f - Mathf.Clamp01(d / PlayerBlastRadius));
                Vector3 hitDir = (d > 0.001f) ? (tp - centre) / d : Vector3.up;
                PlayerHarm.Hurt(hb, dmg, tp, hitDir);
            }
        }

        // True when nothing solid stands between the two points. Anything that is not
        // a solid static blocker (Sosigs, AutoMeaters, the player, and loose / carried
        // props that can move) is ignored, so the player still counts when one of their
        // own held items is closer to the burst than they are.
        static bool HasLineOfSight(Vector3 from, Vector3 to, Collider target)
        {
            Vector3 delta = to - from;
            float dist = delta.magnitude;
            // Points under 0.1 m apart always count as visible.
            if (dist < 0.1f) return true;

            // The ray stops 5 cm short of the end point, so a surface lying right at that point is
            // not reported as a blocker.
            RaycastHit[] hits = Physics.RaycastAll(from, delta / dist, dist - 0.05f, ~0,
                                                   QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider h = hits[i].collider;
                if (h == null || h == target) continue;

                if (h.GetComponentInParent<SosigLink>() != null) continue;           // a Sosig
                if (h.GetComponentInParent<AutoMeater>() != null) continue;          // an AutoMeater
                if (h.GetComponentInParent<FVRPlayerHitbox>() != null) continue;     // the player
                // Any collider under an FVRPhysicalObject is looked past whatever its rigidbody;
                // only colliders of none of these kinds reach the check below.
                if (h.GetComponentInParent<FVRPhysicalObject>() != null) continue;   // a prop

                // A loose, movable prop does not count as cover
                Rigidbody rb = h.attachedRigidbody;
                // A static collider or a kinematic body blocks; a non-kinematic rigidbody is
                // looked past.
                if (rb == null || rb.isKinematic) return false;         // solid, blocks
            }
            return true;
        }

        void DestroyMeater(AutoMeater meater, Collider struck, Vector3 point, Vector3 dir)
        {
            // The zone the blast reached is damaged first; the terminal zone gets the same damage
            // unless it is that same zone.
            AutoMeaterHitZone z = struck.GetComponentInParent<AutoMeaterHitZone>();
            if (z != null) z.Damage(MakeDamage(MeaterDamage, point, dir));

            // And its own terminal zone, whichever came first
            if (meater.TerminalHitZone != null && meater.TerminalHitZone != z)
                meater.TerminalHitZone.Damage(MakeDamage(MeaterDamage, point, dir));
        }

        /// <summary>
        /// Searches the rigidbody's object first, then the collider's own object, then its parents;
        /// the first match wins.
        /// </summary>
        static IFVRDamageable FindDamageable(Collider col)
        {
            IFVRDamageable found = null;
            if (col.attachedRigidbody != null)
                found = col.attachedRigidbody.gameObject.GetComponent<IFVRDamageable>();
            if (found == null) found = col.GetComponent<IFVRDamageable>();
            if (found == null) found = col.GetComponentInParent<IFVRDamageable>();
            return found;
        }

        Damage MakeDamage(float amount, Vector3 point, Vector3 dir)
        {
            // Every damage type carries the full amount at once, so whichever types the receiver
            // reads see the whole value.
            Damage d = new Damage();
            d.Class = Damage.DamageClass.Projectile;
            d.Dam_Blunt = amount;
            d.Dam_Piercing = amount;
            d.Dam_Cutting = amount;
            d.Dam_TotalKinetic = amount;
            d.Dam_Thermal = amount;
            d.Dam_TotalEnergetic = amount;
            d.point = point;
            // hitNormal points back toward the blast centre, opposite the strike direction.
            d.hitNormal = -dir;
            d.strikeDir = dir;
            d.damageSize = 0.1f;
            d.Source_IFF = SourceIFF;
            return d;
        }
    }
}
