/*
 * Builds a one-shot procedural explosion at a point from a VolatileRound's settings. It draws
 * camera-facing quads for the flash, halo, fireball, shockwave rings and smoke, adds two burst
 * particle systems for sparks and embers, three point lights and a synthesised boom. Spawn creates
 * a host object and calls Build, which lazily creates the shared static textures, quad and clip
 * and schedules the object's own destruction. Each Update advances one shared age counter, fires
 * the game's explosion once if requested, then animates every puff from that age and fades the
 * lights. Per-instance material clones are released in OnDestroy, while the static assets stay for
 * later explosions.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace BeamBMG
{
    public class BeamExplosionFx : MonoBehaviour
    {
        /// <summary>
        /// Shader property IDs are cached once per type, so the per-frame SetColor calls in
        /// UpdatePuff use integer IDs instead of string lookups.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
        private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");

        /// <summary>
        /// Kind selects placement, the size curve and the colour profile in UpdatePuff and
        /// ColorFor. Smoke is the only kind drawn with alpha blending; every other kind is
        /// additive.
        /// </summary>
        private enum Kind { Flash, Halo, Fire, Smoke, RingFlat, RingFacing }

        /// <summary>
        /// One animated quad. Pos and Vel are world-space and integrated in UpdatePuff. Delay and
        /// Life are seconds measured against m_age. Size0 to Size1 is the scale range, Rot is a
        /// roll in degrees, Bright scales emission and Alpha is peak opacity.
        /// </summary>
        private class Puff
        {
            public Kind Kind;
            public Transform T;
            public Material Mat;
            public Vector3 Pos;
            public Vector3 Vel;
            /// <summary>
            /// Exponential decay rate of the velocity per second. A Drag of 2 keeps about e^-2,
            /// roughly 13.5%, of the speed after one second.
            /// </summary>
            public float Drag;
            /// <summary>
            /// Upward acceleration applied along world up, not along the surface normal.
            /// </summary>
            public float Rise;
            public float Delay;
            public float Life;
            public float Size0;
            public float Size1;
            public float Rot;
            public float RotSpeed;
            public float Bright;
            public float Alpha;
            /// <summary>
            /// Mirrors the quad's GameObject active state, so SetActive is called only when the
            /// state actually changes.
            /// </summary>
            public bool Active;
        }

        /// <summary>
        /// Number of fire cloud variants built in EnsureAssets; each fire puff picks one at random.
        /// </summary>
        private const int FireTexCount = 4;
        /// <summary>
        /// Seconds until the lights switch off. It also serves as the longest spark lifetime.
        /// </summary>
        private const float LightLife = 1.1f;

        /// <summary>
        /// Shared by every instance, built on first use by EnsureAssets or GetBoom, and never
        /// released here.
        /// </summary>
        private static Texture2D[] s_fireTex;
        private static Texture2D s_smokeTex;
        private static Texture2D s_glowTex;
        private static Texture2D s_ringTex;
        private static Texture2D s_sparkTex;
        private static Mesh s_quad;
        private static AudioClip s_boom;

        /// <summary>
        /// Clones owned by this instance and destroyed in OnDestroy.
        /// </summary>
        private Material m_sparkMat;
        private Material m_emberMat;

        private const int LightTiers = 3;
        /// <summary>
        /// Parallel arrays indexed by tier: 0 is the flash, 1 the mid tier, 2 the far tier.
        /// </summary>
        private Light[] m_lights;
        private float[] m_lightPeaks;
        private float[] m_lightFalloff;
        private Vector3 m_normal;
        private Camera m_cam;
        /// <summary>
        /// Seconds accumulated over Updates. Every puff and light curve is evaluated from it.
        /// </summary>
        private float m_age;
        /// <summary>
        /// Latest Delay + Life over all puffs, raised by each AddPuff call.
        /// </summary>
        private float m_endTime;
        /// <summary>
        /// Set in Build and cleared on the first Update, so the game explosion is requested exactly
        /// once.
        /// </summary>
        private bool m_gamePending;
        private Vector3 m_gamePos;
        private int m_gameIff;
        private string m_gameItemId;

        private readonly List<Puff> m_puffs = new List<Puff>();

        /// <summary>
        /// Entry point. Creates a host object at the position and builds the effect on it. The
        /// caller keeps no reference, because the object destroys itself after a timed delay.
        /// </summary>
        public static void Spawn(Vector3 position, Vector3 normal, VolatileRound s)
        {
            GameObject go = new GameObject("BeamExplosionFx");
            go.transform.position = position;
            var fx = go.AddComponent<BeamExplosionFx>();
            fx.Build(position, normal, s);
        }

        private void Build(Vector3 position, Vector3 normal, VolatileRound s)
        {
            // The game-explosion request is only stored here; Update performs it.
            m_gamePending = s.UseGameExplosion;
            m_gamePos = position;
            m_gameIff = s.SourceIFF;
            m_gameItemId = s.GameExplosionItemId;
            // A near-zero normal (length under 0.1) falls back to world up, so LookRotation and
            // the hemisphere flips always have a usable axis.
            m_normal = (normal.sqrMagnitude < 0.01f) ? Vector3.up : normal.normalized;

            // GetBoom builds the clip on the first call and returns the cached clip after that.
            AudioClip boom = GetBoom();
            // The whole effect is destroyed after a fixed lifetime. The duration is tied to
            // the clip length, so the boom is never cut off.
            Destroy(gameObject, Mathf.Max(5f, boom.length + 0.5f));

            // Overall scale factor. FireballSize 5 gives k = 1, 10 gives k = 2, and anything under
            // 1 clamps to 0.2.
            float k = Mathf.Max(0.2f, s.FireballSize / 5f);
            // Without an FxMaterial no puffs or particle systems are built; the lights and sound
            // still run. EnsureAssets must precede both builders because they read the static
            // textures and quad.
            if (s.FxMaterial != null)
            {
                EnsureAssets();
                BuildPuffs(position, k, s);
                BuildSparks(position, k, s.FxMaterial);
            }

            // Three light tiers without shadows, each with its own radius, peak and falloff.
            float lightRange = Mathf.Max(s.ExplosionLightRange, 50f);
            // A negative intensity is clamped to zero, which leaves every tier dark.
            float lightIntensity = Mathf.Max(s.ExplosionLightIntensity, 0f);
            // Example: BlastRadius 4 gives a flash range of max(14, 25) = 25. An
            // ExplosionLightRange of 200 gives a mid range of 60 and a far range of 200.
            float[] radius =
            {
                Mathf.Max(s.BlastRadius * 3.5f, 25f),       // Flash: bright and short
                lightRange * 0.30f,        // Mid: fire colour
                lightRange                 // Far: dim glow
            };
            // Example: an intensity of 10 gives peaks of 25, 14 and 10 for the three tiers.
            float[] peak =
            {
                lightIntensity * 2.5f,
                lightIntensity * 1.4f,
                lightIntensity
            };
            // Exponents applied to (1 - u) in UpdateLight; higher values fade sooner. At u = 0.5
            // the flash keeps about 16.5% of its peak and the far tier about 29%.
            m_lightFalloff = new float[] { 2.6f, 2.2f, 1.8f };

            m_lights = new Light[LightTiers];
            m_lightPeaks = peak;
            for (int t = 0; t < LightTiers; ++t)
            {
                GameObject lo = new GameObject(t == 0 ? "Flash" : (t == 1 ? "FlashMid" : "FlashFar"));
                lo.transform.SetParent(transform, false);
                // Every tier sits 0.6 × k along the normal above the impact point.
                lo.transform.position = position + m_normal * (0.6f * k);
                Light l = lo.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = new Color(1f, 0.25f, 0.2f, 1f);
                l.range = radius[t];
                // Lights start dark; UpdateLight sets the real intensity and colour every frame.
                l.intensity = 0f;
                l.shadows = LightShadows.None;
                l.renderMode = LightRenderMode.ForcePixel;
                m_lights[t] = l;
            }

            // A fully 3D source with linear rolloff between the round's min and max distances, and
            // Doppler disabled.
            AudioSource src = gameObject.AddComponent<AudioSource>();
            src.clip = boom;
            src.volume = Mathf.Clamp01(s.BoomVolume);
            src.spatialBlend = 1f;
            src.dopplerLevel = 0f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = s.BoomMinDistance;
            src.maxDistance = s.BoomMaxDistance;
            src.playOnAwake = false;
            // When the game's own explosion is used, the boom is the game's job as well
            // (otherwise the round has two booms). Without it, we keep the built-in noise.
            if (s.UseGameExplosion && !s.KeepGeneratedBoom && GameExplosion.IsReady)
                src.volume = 0f;
            // The source plays even when muted, and the destroy timer set earlier already depends
            // on the clip length.
            src.Play();
        }

        // ---------------------------------------------------------------- buildup

        private void BuildPuffs(Vector3 pos, float k, VolatileRound s)
        {
            // Every puff clones this template in AddPuff. AddPuff arguments run in this order:
            // kind, material, texture, position, velocity, drag, rise, delay, life, size0, size1,
            // rot, rotSpeed, bright, alpha, queue offset.
            Material m = s.FxMaterial;
            Vector3 n = m_normal;

            // --- flash + halo: a short-lived bright core ---
            AddPuff(Kind.Flash, m, s_glowTex, pos + n * (0.3f * k), Vector3.zero,
                0f, 0f, 0f, 0.22f, 1.5f * k, 11f * k, 0f, 0f, 70f, 1f, 4);
            // The halo lasts longer than the flash (0.55 s vs 0.22 s) and is twice as wide, but
            // much dimmer (9 vs 70).
            AddPuff(Kind.Halo, m, s_glowTex, pos + n * (0.5f * k), Vector3.zero,
                0f, 0f, 0f, 0.55f, 3f * k, 22f * k, 0f, 0f, 9f, 0.55f, 3);

            // --- hemispherical fireball: rises along the normal, expands at the junction ---
            AddPuff(Kind.Fire, m, s_fireTex[0], pos + n * (0.8f * k), Vector3.zero,
                2f, 0.8f, 0f, 0.95f, 1.5f * k, 6.5f * k, Random.Range(0f, 360f), Random.Range(-25f, 25f),
                26f, 1f, 2);
            // Twenty fire puffs form the body of the fireball, each with its own random direction,
            // speed, size and texture.
            for (int i = 0; i < 20; ++i)
            {
                // Half of a sphere around the normal: the direction is flipped when it
                // would plunge below the surface, then biased toward the normal.
                Vector3 dir = Random.onUnitSphere;
                // The -0.15 threshold lets directions slightly below the plane through. Reflect
                // mirrors steeper ones across the plane whose normal is n.
                if (Vector3.Dot(dir, n) < -0.15f)
                    dir = Vector3.Reflect(dir, n);
                // Adding 0.35 × n and renormalising tilts each direction toward the normal.
                dir = (dir + n * 0.35f).normalized;
                float speed = Random.Range(5f, 15f) * k;
                float sz = Random.Range(2.6f, 4.8f) * k;
                // Integer Random.Range excludes its upper bound, so the index stays within
                // 0..FireTexCount-1.
                AddPuff(Kind.Fire, m, s_fireTex[Random.Range(0, FireTexCount)],
                    pos + n * (0.25f * k) + dir * Random.Range(0.05f, 0.4f) * k,
                    dir * speed,
                    Random.Range(2.6f, 4.2f), Random.Range(0.5f, 2.5f), Random.Range(0f, 0.07f),
                    Random.Range(0.55f, 1f), sz * 0.35f, sz, Random.Range(0f, 360f),
                    Random.Range(-70f, 70f), Random.Range(14f, 24f), Random.Range(0.8f, 1f), 2);
            }

            // --- shockwave: a flat ring along the surface + a facing ring at the junction ---
            float ringR = Mathf.Max(s.BlastRadius * 2.2f, 6f);
            // Ring radius example: BlastRadius 4 gives 8.8, with a floor of 6. The flat ring sits
            // 0.08 above the surface.
            AddPuff(Kind.RingFlat, m, s_ringTex, pos + n * 0.08f, Vector3.zero,
                0f, 0f, 0f, 0.5f, 0.5f * k, ringR, 0f, 0f, 5f, 0.9f, 3);
            // The facing ring reaches 80% of the flat ring's size and lives for a shorter time.
            AddPuff(Kind.RingFacing, m, s_ringTex, pos + n * (0.5f * k), Vector3.zero,
                0f, 0f, 0f, 0.38f, 0.5f * k, ringR * 0.8f, Random.Range(0f, 360f), 0f,
                7f, 0.8f, 3);

            // --- lingering smoke: above the surface, evenly spread, soft ---
            for (int i = 0; i < 14; ++i)
            {
                // Smoke uses a strict hemisphere: any direction below the surface plane is
                // mirrored above it.
                Vector3 dir = Random.onUnitSphere;
                if (Vector3.Dot(dir, n) < 0f)
                    dir = Vector3.Reflect(dir, n);
                float sz = Random.Range(4f, 7.5f) * k;
                // Queue offset 0 puts smoke at 3000, before the fire (3002), rings and halo (3003)
                // and flash (3004), so the additive parts are drawn over it. Delays of 0.08 to
                // 0.35 s let it appear after the core.
                AddPuff(Kind.Smoke, m, s_smokeTex,
                    pos + n * (0.5f * k) + dir * Random.Range(0.3f, 1.8f) * k,
                    dir * Random.Range(1.5f, 5f) * k,
                    Random.Range(1.2f, 2.2f), Random.Range(0.4f, 1.4f), Random.Range(0.08f, 0.35f),
                    Random.Range(2.2f, 3.6f), sz * 0.35f, sz, Random.Range(0f, 360f),
                    Random.Range(-18f, 18f), 1f, Random.Range(0.55f, 0.8f), 0);
            }
        }

        /// <summary>
        /// Stores the parameters and creates a child quad with its own material clone. The quad
        /// stays inactive until UpdatePuff reaches its delay.
        /// </summary>
        private void AddPuff(Kind kind, Material baseMat, Texture2D tex, Vector3 pos, Vector3 vel,
            float drag, float rise, float delay, float life, float size0, float size1,
            float rot, float rotSpeed, float bright, float alpha, int queueOffset)
        {
            Puff p = new Puff();
            p.Kind = kind;
            p.Pos = pos;
            p.Vel = vel;
            p.Drag = drag;
            p.Rise = rise;
            p.Delay = delay;
            p.Life = life;
            p.Size0 = size0;
            p.Size1 = size1;
            p.Rot = rot;
            p.RotSpeed = rotSpeed;
            p.Bright = bright;
            p.Alpha = alpha;

            GameObject go = new GameObject(kind.ToString());
            go.transform.SetParent(transform, false);
            go.transform.position = pos;
            go.AddComponent<MeshFilter>().sharedMesh = s_quad;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;

            // Each puff gets its own clone, so per-frame colour changes don't leak between puffs.
            // OnDestroy frees the clones.
            Material mat = new Material(baseMat);
            bool smoke = kind == Kind.Smoke;
            // Additive blending for glowing parts, alpha blending for smoke.
            mat.SetFloat(SrcBlendId, (float)BlendMode.SrcAlpha);
            mat.SetFloat(DstBlendId, (float)(smoke ? BlendMode.OneMinusSrcAlpha : BlendMode.One));
            mat.SetFloat(ZWriteId, 0f); // overlapping quads — no sorting artifacts
            mat.SetTexture(MainTexId, tex);
            // Transparent queue 3000 plus the caller's offset sets the draw order between the
            // kinds.
            mat.renderQueue = 3000 + queueOffset;
            mr.sharedMaterial = mat;

            p.T = go.transform;
            p.Mat = mat;
            // Hidden at creation, so a puff whose delay hasn't passed is not drawn.
            go.SetActive(false);
            m_puffs.Add(p);
            m_endTime = Mathf.Max(m_endTime, delay + life);
        }

        /// <summary>
        /// Builds two burst particle systems sharing the FxMaterial template: fast stretched sparks
        /// and slower billboard embers.
        /// </summary>
        private void BuildSparks(Vector3 position, float k, Material fxMaterial)
        {
            // --- yellow sparks: thrown along the normal ---
            m_sparkMat = new Material(fxMaterial);
            m_sparkMat.SetFloat(SrcBlendId, (float)BlendMode.SrcAlpha);
            m_sparkMat.SetFloat(DstBlendId, (float)BlendMode.One);
            m_sparkMat.SetFloat(ZWriteId, 0f);
            m_sparkMat.SetTexture(MainTexId, s_sparkTex);
            // A black base colour leaves the particle colour to the emission, whose components
            // exceed 1.
            m_sparkMat.SetColor(ColorId, Color.black);
            m_sparkMat.SetColor(EmissionId, new Color(14.0f, 10.92f, 5.6f, 1f));
            m_sparkMat.renderQueue = 3005;
            // 160 sparks living 0.35 s to LightLife, at speeds of 14k to 42k, with gravity 0.6,
            // stretched along their velocity.
            MakeSparkSystem("Sparks", m_sparkMat, position, 160, 0.35f, LightLife,
                14f * k, 42f * k, 0.07f * k, 0.16f * k, 0.6f, 0.6f,
                ParticleSystemRenderMode.Stretch, 0.05f, 1.4f);

            // --- fading embers: red, slower and longer-lived ---
            m_emberMat = new Material(fxMaterial);
            m_emberMat.SetFloat(SrcBlendId, (float)BlendMode.SrcAlpha);
            m_emberMat.SetFloat(DstBlendId, (float)BlendMode.One);
            m_emberMat.SetFloat(ZWriteId, 0f);
            m_emberMat.SetTexture(MainTexId, s_glowTex);
            m_emberMat.SetColor(ColorId, Color.black);
            m_emberMat.SetColor(EmissionId, new Color(8.0f, 3.2f, 0.64f, 1f));
            m_emberMat.renderQueue = 3004;
            // 70 embers living 1.2 to 2.6 s as billboards. The velocity and length scales are not
            // applied for this mode.
            MakeSparkSystem("Embers", m_emberMat, position, 70, 1.2f, 2.6f,
                3f * k, 13f * k, 0.05f * k, 0.12f * k, 0.35f, 0.5f,
                ParticleSystemRenderMode.Billboard, 0f, 1f);
        }

        /// <summary>
        /// Creates one non-looping system that emits its count in a single burst from a small
        /// hemisphere, then shrinks and slows the particles.
        /// </summary>
        private void MakeSparkSystem(string name, Material mat, Vector3 position, int count,
            float lifeMin, float lifeMax, float speedMin, float speedMax, float sizeMin, float sizeMax,
            float gravity, float dampen, ParticleSystemRenderMode mode, float velScale, float lenScale)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.position = position;
            // Aims the system's forward axis along the surface normal, which orients the
            // hemisphere emitter.
            go.transform.rotation = Quaternion.LookRotation(m_normal);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // The system is stopped while it is configured, and started with Play at the end.
            ps.Stop();
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            // Leaves headroom of 20 particles over the burst count.
            main.maxParticles = count + 20;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(gravity);

            var emission = ps.emission;
            emission.enabled = true;
            // No continuous emission; the burst at time 0 is the only source of particles.
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            emission.SetBursts(new[]
            {
                new ParticleSystem.Burst(0f, (short)count)
            });

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.15f;

            // Particles are slowed down over their lifetime.
            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            // Fraction of the speed above the limit that is removed: 0.14 for sparks (dampen 0.6)
            // and 0.115 for embers (dampen 0.35).
            limit.dampen = 0.08f + dampen * 0.1f;
            // Example: sparks at k = 1 are limited toward 14 × 0.4 = 5.6.
            limit.limit = new ParticleSystem.MinMaxCurve(speedMin * 0.4f);

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Particles keep near full size until 55% of life (0.85), then shrink to zero.
            AnimationCurve curve = new AnimationCurve();
            curve.AddKey(0f, 1f);
            curve.AddKey(0.55f, 0.85f);
            curve.AddKey(1f, 0f);
            size.size = new ParticleSystem.MinMaxCurve(1f, curve);

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = mode;
            // Velocity and length scales only affect Stretch mode.
            if (mode == ParticleSystemRenderMode.Stretch)
            {
                r.velocityScale = velScale;
                r.lengthScale = lenScale;
            }
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.sharedMaterial = mat;
            ps.Play();
        }

        private void Update()
        {
            // The request is cleared before spawning, so even a repeated Update cannot spawn it
            // twice.
            if (m_gamePending)
            {
                m_gamePending = false;
                GameExplosion.Spawn(m_gamePos, m_gameIff, m_gameItemId);
            }

            float dt = Time.deltaTime;
            m_age += dt;
            // Camera fallback chain: the main camera, then the first camera, then a point 10 units
            // toward -Z from the effect, so billboards always get a facing direction.
            if (m_cam == null) m_cam = Camera.main;
            if (m_cam == null && Camera.allCamerasCount > 0) m_cam = Camera.allCameras[0];
            Vector3 camPos = (m_cam != null) ? m_cam.transform.position
                : transform.position - Vector3.forward * 10f;

            for (int i = 0; i < m_puffs.Count; ++i)
                UpdatePuff(m_puffs[i], dt, camPos);

            UpdateLight();
        }

        private void UpdatePuff(Puff p, float dt, Vector3 camPos)
        {
            // Time since this puff's delay. Before that the puff stays hidden and its position and
            // velocity stay untouched.
            float t = m_age - p.Delay;
            if (t < 0f) return;
            // Normalised age from 0 to 1. At or beyond 1 the puff is hidden for good, since m_age
            // only grows.
            float u = t / p.Life;
            if (u >= 1f)
            {
                if (p.Active)
                {
                    p.T.gameObject.SetActive(false);
                    p.Active = false;
                }
                return;
            }
            if (!p.Active)
            {
                p.T.gameObject.SetActive(true);
                p.Active = true;
            }

            // --- motion ---
            p.Pos += p.Vel * dt;
            // Multiplying by e^(-Drag·dt) keeps the decay independent of frame rate. A drag of 3
            // over one second leaves about 5% of the speed.
            p.Vel *= Mathf.Exp(-p.Drag * dt);
            p.Vel += Vector3.up * (p.Rise * dt); // hot air
            p.Rot += p.RotSpeed * dt;

            // Cubic ease-out: u = 0.5 gives 0.875.
            float eased = 1f - (1f - u) * (1f - u) * (1f - u); // ease-out
            // Smoke grows with sqrt(u) instead, so u = 0.25 already gives half the range.
            float size = Mathf.Lerp(p.Size0, p.Size1, p.Kind == Kind.Smoke ? Mathf.Sqrt(u) : eased);

            // --- placement: billboards face the camera; rings lie on the surface ---
            Transform tr = p.T;
            tr.position = p.Pos;
            if (p.Kind == Kind.RingFlat)
            {
                // RingFlat grows fast and stops for the rest of its life
                tr.rotation = Quaternion.LookRotation(-m_normal);
                // The quad's mesh normal is -Z, so facing -normal lays it flat with its face along
                // the normal. The quartic ease-out reaches 0.9375 of the range at u = 0.5.
                tr.localScale = Vector3.one * Mathf.Lerp(p.Size0, p.Size1, 1f - (1f - u) * (1f - u) * (1f - u) * (1f - u));
            }
            else
            {
                // The vector runs from the camera to the puff. Using it as forward turns the
                // quad's -Z face toward the camera, with identity used when the two coincide.
                Vector3 toCam = p.Pos - camPos;
                Quaternion face = (toCam.sqrMagnitude > 0.0001f)
                    ? Quaternion.LookRotation(toCam)
                    : Quaternion.identity;
                // Rot is applied as a roll around the viewing axis.
                tr.rotation = face * Quaternion.Euler(0f, 0f, p.Rot);
                // RingFacing uses the same quartic growth as RingFlat; other kinds use the size
                // computed above.
                tr.localScale = Vector3.one * (p.Kind == Kind.RingFacing
                    ? Mathf.Lerp(p.Size0, p.Size1, 1f - (1f - u) * (1f - u) * (1f - u) * (1f - u))
                    : size);
            }

            // --- color and opacity ---
            Color emission;
            float alpha;
            ColorFor(p, u, out emission, out alpha);
            if (p.Kind == Kind.Smoke)
            {
                // Smoke glows with the backlit fireball early on.
                float warmth = Mathf.Clamp01(1f - u * 3.5f);
                // The smoke base darkens from 0.09 to 0.03. Warmth is 1 at u = 0 and reaches 0 at
                // u ≈ 0.29; at u = 0.1 the emission scale is 0.65² × 3.5 ≈ 1.48.
                float shade = Mathf.Lerp(0.09f, 0.03f, u);
                p.Mat.SetColor(ColorId, new Color(shade, shade * 0.92f, shade * 0.85f, alpha));
                p.Mat.SetColor(EmissionId, new Color(1f, 0.38f, 0.08f, 1f) * (warmth * warmth * 3.5f));
            }
            else
            {
                // Glowing kinds use a black base, so their look comes only from emission and
                // alpha.
                p.Mat.SetColor(ColorId, new Color(0f, 0f, 0f, alpha));
                p.Mat.SetColor(EmissionId, emission);
            }
        }

        // Colors: core white-yellow → orange → dark red; alpha follows the profile.
        private static void ColorFor(Puff p, float u, out Color emission, out float alpha)
        {
            // A pure function of the kind, u and the puff's Bright and Alpha; any kind not listed
            // falls into the Fire branch.
            switch (p.Kind)
            {
                case Kind.Flash:
                    // Quadratic fade: u = 0.5 leaves a quarter of Alpha.
                    alpha = p.Alpha * (1f - u) * (1f - u);
                    emission = new Color(1f, 0.95f, 0.85f) * p.Bright;
                    break;
                case Kind.Halo:
                    alpha = p.Alpha * Mathf.Pow(1f - u, 1.8f);
                    emission = Color.Lerp(new Color(1f, 0.75f, 0.4f), new Color(1f, 0.3f, 0.06f), u) * p.Bright;
                    break;
                case Kind.RingFlat:
                case Kind.RingFacing:
                    alpha = p.Alpha * Mathf.Pow(1f - u, 1.5f);
                    emission = Color.Lerp(new Color(1f, 0.92f, 0.8f), new Color(1f, 0.35f, 0.1f), u) * p.Bright;
                    break;
                case Kind.Smoke:
                    emission = Color.black;
                    // Smoke fades in over the first eighth of its life, then thins out. At u = 0.5
                    // alpha is about 0.41 × Alpha.
                    alpha = p.Alpha * Mathf.Clamp01(u * 8f) * Mathf.Pow(1f - u, 1.3f);
                    break;
                default: // Fire
                {
                    // white-yellow → orange → dark red. The profile stays monotonic so the
                    // sprite never brightens again while cooling.
                    Color cWhite = new Color(1f, 0.96f, 0.82f);
                    Color cYellow = new Color(1f, 0.72f, 0.25f);
                    Color cOrange = new Color(1f, 0.36f, 0.06f);
                    Color cRed = new Color(0.55f, 0.07f, 0.02f);
                    Color ramp;
                    // The ramp has three segments: 0 to 0.12, 0.12 to 0.4 and 0.4 to 1. For
                    // example, u = 0.26 is halfway from yellow to orange.
                    if (u < 0.12f) ramp = Color.Lerp(cWhite, cYellow, u / 0.12f);
                    else if (u < 0.4f) ramp = Color.Lerp(cYellow, cOrange, (u - 0.12f) / 0.28f);
                    else ramp = Color.Lerp(cOrange, cRed, (u - 0.4f) / 0.6f);
                    float cool = 1f - u;
                    // Brightness is 100% of Bright at u = 0 and 25% at u = 1; at u = 0.5 it is
                    // 43.75%.
                    emission = ramp * (p.Bright * (0.25f + 0.75f * cool * cool));
                    // Alpha rises over the first 4% of life (u × 25), then fades as cool^1.1.
                    alpha = p.Alpha * Mathf.Clamp01(u * 25f) * Mathf.Pow(cool, 1.1f);
                    break;
                }
            }
        }

        /// <summary>
        /// Drives all light tiers from one shared age, rise curve, flicker and colour each frame.
        /// </summary>
        private void UpdateLight()
        {
            if (m_lights == null) return;
            float u = m_age / LightLife;
            // Kill the lights right after LightLife, even if the fx itself outlives them.
            bool dead = u >= 1f;
            // Intensity ramps from 0 to full over the first 0.03 s.
            float upper = Mathf.Clamp01(m_age / 0.03f);         // quick rise
            // Flicker of the fireball's light.
            float flicker = 0.8f + 0.4f * Random.value;

            // Colour ramp orange-red → deep red.
            Color ramp = Color.Lerp(new Color(1f, 0.3f, 0.25f), new Color(1f, 0.02f, 0.02f),
                Mathf.Clamp01(u * 2.5f));

            // Every tier shares the same flicker value within a frame.
            for (int i = 0; i < m_lights.Length; ++i)
            {
                Light l = m_lights[i];
                // Skips tiers whose Light has already been destroyed.
                if (l == null) continue;
                if (dead)
                {
                    // Once disabled, lights are never re-enabled, because m_age only grows.
                    l.enabled = false;
                    continue;
                }
                // Example: a peak of 25 with falloff 2.6 at age 0.55 s (u = 0.5) gives 25 × 0.165
                // ≈ 4.1, scaled by the 0.8 to 1.2 flicker.
                l.intensity = m_lightPeaks[i] * upper * Mathf.Pow(1f - u, m_lightFalloff[i]) * flicker;
                l.color = ramp;
            }
        }

        /// <summary>
        /// Materials made with new Material are not removed with the GameObject hierarchy, so the
        /// clones are destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < m_puffs.Count; ++i)
                if (m_puffs[i].Mat != null) Destroy(m_puffs[i].Mat);
            if (m_sparkMat != null) Destroy(m_sparkMat);
            if (m_emberMat != null) Destroy(m_emberMat);
        }

        // ---------------------------------------------------------------- assets

        private static void EnsureAssets()
        {
            // Each asset is built only while null, so the first explosion pays the generation
            // cost.
            if (s_quad == null)
            {
                Mesh m = new Mesh();
                m.name = "BeamFxQuad";
                m.vertices = new Vector3[]
                {
                    new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                    new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
                };
                m.uv = new Vector2[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
                m.normals = new Vector3[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
                // Each side gets its own pair of triangles with opposite winding, so the quad
                // renders from both sides.
                m.triangles = new int[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 }; // faces both sides
                // Unit bounds enclose the quad's ±0.5 extent.
                m.bounds = new Bounds(Vector3.zero, Vector3.one);
                s_quad = m;
            }
            if (s_fireTex == null)
            {
                s_fireTex = new Texture2D[FireTexCount];
                for (int i = 0; i < FireTexCount; ++i)
                    s_fireTex[i] = MakeCloud(128, 11 + i * 37, 0.5f, 3.2f, true);
            }
            // Smoke uses a wider radius, a lower base frequency and no flame thinning.
            if (s_smokeTex == null) s_smokeTex = MakeCloud(128, 901, 0.62f, 2.4f, false);
            if (s_glowTex == null) s_glowTex = MakeGlow(128);
            if (s_ringTex == null) s_ringTex = MakeRing(128);
            if (s_sparkTex == null) s_sparkTex = MakeSpark(64);
        }

        /// <summary>
        /// RGBA32 without mipmaps, clamped so the transparent edges don't wrap into neighbouring
        /// pixels.
        /// </summary>
        private static Texture2D NewTex(int size, string name)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.name = name;
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            return t;
        }

        // Blobby RGBA cloud: white shape (the material tints it), alpha = density.
        private static Texture2D MakeCloud(int size, int seed, float radiusFrac, float baseFreq, bool fire)
        {
            Texture2D tex = NewTex(size, fire ? "BeamFxFire" : "BeamFxSmoke");
            Color32[] px = new Color32[size * size];
            // Seed-derived offsets shift the noise domain, so different seeds sample different
            // regions.
            float ox = seed * 3.17f, oy = seed * 1.91f;
            for (int y = 0; y < size; ++y)
            {
                for (int x = 0; x < size; ++x)
                {
                    // Pixel centres map to -1..1. The distance r is 1 at the edge midpoints and
                    // about 1.41 at the corners.
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);

                    float n = 0f, amp = 0.5f, freq = baseFreq, norm = 0f;
                    // Five octaves. Each one halves the amplitude and raises the frequency by
                    // 2.03; dividing by the total amplitude (0.96875) keeps n in 0..1.
                    for (int o = 0; o < 5; ++o)
                    {
                        n += amp * ValueNoise(u * freq + ox, v * freq + oy, seed + o * 17);
                        norm += amp;
                        amp *= 0.5f;
                        freq *= 2.03f;
                    }
                    n /= norm;

                    // d is 1 at the centre and 0 at r = 2 × radiusFrac + 0.5, which is 1.5 for
                    // fire and 1.74 for smoke.
                    float d = 1f - r / (radiusFrac * 2f + 0.5f);
                    // Low noise erodes the mask by up to 0.9 for fire or 0.75 for smoke. At the
                    // centre with n = 0.5, fire gets 1.9 - 0.45, which clamps to 1.
                    float m = Mathf.Clamp01(d * 1.9f - (1f - n) * (fire ? 0.9f : 0.75f));
                    m = m * m * (3f - 2f * m); // smoothstep
                    if (fire)
                        m = Mathf.Clamp01(m * (0.65f + 0.7f * n)); // rarefied flame outline

                    // Alpha is zero for r ≥ 1, including the corners, and untouched inside r ≤
                    // 5/6.
                    float a = Mathf.Clamp01(m) * Mathf.Clamp01((1f - r) * 6f); // fade at the texture edge
                    byte ab = (byte)Mathf.RoundToInt(a * 255f);
                    px[y * size + x] = new Color32(255, 255, 255, ab);
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false);
            return tex;
        }

        // Soft glow: bright core with a smooth falloff
        private static Texture2D MakeGlow(int size)
        {
            Texture2D tex = NewTex(size, "BeamFxGlow");
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; ++y)
            {
                for (int x = 0; x < size; ++x)
                {
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // The falloff is 1 at the centre, about 0.53 at r = 0.2 and 0.14 at r = 0.5.
                    // The next line forces it to 0 at r = 1.
                    float a = 1f / (1f + 22f * r * r);
                    a *= Mathf.Clamp01((1f - r) * 3f);
                    px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false);
            return tex;
        }

        // Shockwave ring: a thin band with a hard outer edge and a soft inner falloff.
        private static Texture2D MakeRing(int size)
        {
            // Alpha peaks at r = 0.86. Just outside, d = 0.05 already drops to about 0.03. Inside,
            // the peak is 0.55 and falls to about 0.037 at d = -0.3.
            Texture2D tex = NewTex(size, "BeamFxRing");
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; ++y)
            {
                for (int x = 0; x < size; ++x)
                {
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);

                    // band radius 0.86
                    const float b = 0.86f;
                    float d = r - b;
                    float band;
                    if (d > 0f) band = Mathf.Exp(-d * d * 1400f);      // outside the band — a sharp edge
                    else band = Mathf.Exp(d * 9f) * 0.55f;     // inside — a long fuzzy falloff
                    // Forces zero at r ≥ 1 and has no effect inside r ≤ 11/12.
                    band *= Mathf.Clamp01((1f - r) * 12f);

                    px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(band) * 255f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false);
            return tex;
        }

        // Spark droplet: a radial gradient.
        private static Texture2D MakeSpark(int size)
        {
            Texture2D tex = NewTex(size, "BeamFxSpark");
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; ++y)
            {
                for (int x = 0; x < size; ++x)
                {
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // Smoothstep of 1 - r: 1 at the centre, 0.5 at r = 0.5 and 0 from r = 1
                    // outward.
                    float a = Mathf.Clamp01(1f - r);
                    a = a * a * (3f - 2f * a);
                    px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false);
            return tex;
        }

        // Integer-hash value noise with smoothstep interpolation.
        private static float Hash(int x, int y, int seed)
        {
            // Integer multiplies wrap on overflow in C#'s default unchecked context. The
            // xor-shifts mix the bits, and the low 24 bits are scaled to [0, 1).
            int h = x * 374761393 + y * 668265263 + seed * 1274126177;
            h = (h ^ (h >> 13)) * 1274126177;
            h ^= (h >> 16);
            return (h & 0xFFFFFF) / 16777216f;
        }

        /// <summary>
        /// Bilinear blend of the hashed lattice corners, weighted by smoothstep. Adjacent cells
        /// share corner hashes, so the result is continuous and stays in [0, 1).
        /// </summary>
        private static float ValueNoise(float x, float y, int seed)
        {
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = Hash(x0, y0, seed);
            float b = Hash(x0 + 1, y0, seed);
            float c = Hash(x0, y0 + 1, seed);
            float d = Hash(x0 + 1, y0 + 1, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        // Shared boom clip, synthesised by hand: filtered noise for the crack plus a
        // descending sine for the deep body, soft-clipped together.
        private static AudioClip GetBoom()
        {
            // Built once per process, then reused by every instance.
            if (s_boom != null) return s_boom;
            int n = 52920; // 2.4 s
            float[] data = new float[n];
            // A fixed seed makes the clip identical on every run.
            System.Random rnd = new System.Random(1337);
            float lp = 0f, lp2 = 0f;
            const float cut = 7f;
            const float q0 = 0.03f;
            for (int i = 0; i < n; ++i)
            {
                float t = i / 22050f;
                float white = (float)(rnd.NextDouble() * 2.0 - 1.0);
                // Coefficient of two cascaded one-pole low-pass filters. It starts at 0.53 and
                // decays toward 0.03, so the crack darkens as it fades.
                float cof = q0 + 0.5f * Mathf.Exp(-t * cut);
                lp += cof * (white - lp);
                lp2 += cof * (lp - lp2);
                float crackAmp = 3.2f * Mathf.Exp(-t * 2.2f) * Mathf.Clamp01(t / 0.004f);
                float crack = lp2 * crackAmp;
                // Phase is the integral of a frequency of 35 + 55·e^(-6t) Hz, so the body glides
                // from 90 Hz down toward 35 Hz.
                float phase = 2f * Mathf.PI * (35f * t + 55f * (1f - Mathf.Exp(-6f * t)) / 6f);
                float bodyAmp = 0.9f * Mathf.Exp(-t * 3.5f) * Mathf.Clamp01(t / 0.004f);
                float body = Mathf.Sin(phase) * bodyAmp;
                // Tanh soft-clips the sum into (-1, 1).
                data[i] = (float)System.Math.Tanh(crack + body);
            }
            // Normalise and fade out the tail so the clip ends on silence.
            float peak = 0f;
            for (int i = 0; i < n; ++i) peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            int fadeN = 1102; // 50 ms
            for (int i = 0; i < n; ++i)
            {
                // Normalises to a peak of 0.95; for example, a peak of 0.8 gives a gain of 1.1875.
                float g = (peak > 0f ? 0.95f / peak : 1f);
                // The last 1102 samples ramp linearly down toward zero.
                if (i > n - fadeN) g *= (n - i) / (float)fadeN;
                data[i] *= g;
            }
            // A mono 22050 Hz clip, not streamed, filled with the generated samples.
            s_boom = AudioClip.Create("BeamBoom", n, 1, 22050, false);
            s_boom.SetData(data, 0);
            return s_boom;
        }
    }
}
