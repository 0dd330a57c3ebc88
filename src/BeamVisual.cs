/*
 * Draws a short-lived beam as five nested translucent tubes, each split into a tapered flare mesh
 * at the muzzle and a straight shaft mesh beyond it, with an optional muzzle light and a pool of
 * point lights spread along the beam. Spawn creates the object, sets the follow data and calls
 * Build, which copies the BeamProjectile settings, makes material copies and unit-length meshes,
 * then places lights and tubes once. Each frame Update advances the age and derives fade and
 * shrink. LateUpdate then re-reads the followed pose, lets the owner sweep the beam to find the
 * new end, rebuilds flare meshes if needed and repositions everything. At the end of its lifetime
 * the object destroys itself, and OnDestroy also destroys the owner's GameObject and the meshes
 * and materials it made.
 */
using FistVR;
using UnityEngine;

namespace BeamBMG
{
    public class BeamVisual : MonoBehaviour
    {
        /// <summary>
        /// Rings along each flare mesh; GetFlareRadii samples the taper curve once per ring.
        /// </summary>
        private const int FlareRings = 14;

        /// <summary>
        /// The tint is written to whichever of these properties the shader has, so one setup works
        /// across shaders that name their colour differently.
        /// </summary>
        private static readonly string[] ColorProps = { "_Color", "_TintColor", "_BaseColor", "_EmissionColor" };
        /// <summary>
        /// Sides is vertices per ring; Layers indexes every per-layer array, from 0 (widest halo)
        /// to 4 (core).
        /// </summary>
        private const int Sides = 12, Layers = 5;

        /// <summary>
        /// Per-layer material copies owned by this component and destroyed in OnDestroy; an entry
        /// stays null when its source material was null.
        /// </summary>
        private readonly Material[] m_instances = new Material[Layers];
        private Transform[]  m_flareT;
        private Transform[]  m_shaftT;
        private MeshRenderer[] m_shaftR;
        private Mesh[]       m_flareMeshes;
        private Mesh[]       m_shaftMeshes;
        private float m_sharp;
        /// <summary>
        /// Flare length the flare meshes were last built for; LateUpdate rebuilds them when the
        /// current value drifts from it.
        /// </summary>
        private float m_flareLen;
        private float[] m_widths;
        private Light m_light;
        private float m_lightIntensity;
        private Light[] m_pathLights;
        private float m_pathMinSpacing, m_pathAngular, m_pathMinRange, m_pathMaxRange;
        private float m_pathOverlap, m_pathIntensity, m_pathImportantDist;
        private bool m_pathImportant;
        /// <summary>
        /// Distance along the beam and spacing of each placed path light; only the first n entries
        /// from PlaceLights are meaningful.
        /// </summary>
        private float[] m_pathT;
        private float[] m_pathGap;
        private Camera m_cam;

        /// <summary>
        /// Fade and shrink start at 1 so the lights placed during Build, before any Update, are at
        /// full strength.
        /// </summary>
        private float m_lifetime, m_age, m_fade = 1f, m_shrink = 1f;
        private Vector3 m_origin, m_end;

        /// <summary>
        /// When set, origin and direction are recomputed from these local values every LateUpdate,
        /// so the beam moves with that transform.
        /// </summary>
        private Transform m_follow;
        private Vector3 m_localOrigin, m_localDir;

        private float m_length;
        private BeamProjectile m_owner;
        /// <summary>
        /// The previous frame's pose, handed to SweepBeam together with the current one.
        /// </summary>
        private Vector3 m_dir, m_prevOrigin, m_prevDir;

        private float m_taper, m_startWidth;

        /// <summary>
        /// The follow fields are set before Build because Build reads m_follow to pick the
        /// direction.
        /// </summary>
        public static BeamVisual Spawn(Vector3 origin, Vector3 end, BeamProjectile s,
            Transform follow = null, Vector3 localOrigin = default, Vector3 localDir = default)
        {
            GameObject go = new GameObject("BeamVisual");
            go.transform.position = origin;
            BeamVisual v = go.AddComponent<BeamVisual>();
            v.m_owner       = s;
            v.m_follow      = follow;
            v.m_localOrigin = localOrigin;
            v.m_localDir    = localDir;
            v.Build(origin, end, s);
            return v;
        }

        private void Build(Vector3 origin, Vector3 end, BeamProjectile s)
        {
            // The 0.02 s floor keeps m_age / m_lifetime in Update from dividing by zero.
            m_lifetime = Mathf.Max(s.BeamLifetime, 0.02f);
            m_origin   = origin;
            m_end      = end;
            float dist = Vector3.Distance(origin, end);
            m_length   = dist;

            // Taper is at least 0.05 because GetFlareRadii divides by it; the flare can't exceed
            // the beam, so a 0.3 m beam with a 0.5 m taper gets a 0.3 m flare.
            m_taper         = Mathf.Max(s.MuzzleTaperDistance, 0.05f);
            m_startWidth    = Mathf.Clamp01(s.MuzzleStartWidth);
            m_sharp         = Mathf.Max(s.MuzzleTaperSharpness, 1f);
            m_flareLen      = Mathf.Min(dist, m_taper);

            // Without a followed transform, endpoints under 1 cm apart fall back to the
            // projectile's forward instead of dividing by a near-zero distance.
            if (m_follow != null) m_dir = m_follow.TransformDirection(m_localDir).normalized;
            else                  m_dir = dist > 0.01f ? (end - origin) / dist : s.transform.forward;
            m_prevOrigin = origin;
            m_prevDir    = m_dir;

            m_flareT = new Transform[Layers];
            m_shaftT = new Transform[Layers];
            m_shaftR = new MeshRenderer[Layers];
            m_flareMeshes = new Mesh[Layers];
            m_shaftMeshes = new Mesh[Layers];

            float bs = s.BeamScale;
            // A quarter of the way from core to body width: core 0.02 and body 0.06 give 0.03.
            float innerW = Mathf.Lerp(s.CoreWidth, s.BodyWidth, 0.25f);

            // Widths run outermost to innermost, in the same order as srcs, names and cols; the
            // halo is 1.8 times the glow.
            m_widths = new[] { s.GlowWidth * bs * 1.8f, s.GlowWidth * bs,
                                s.BodyWidth * bs, innerW * bs, s.CoreWidth * bs };

            // Halo and glow share one source material, body and inner another; each layer still
            // gets its own copy below.
            Material[] srcs = { s.GlowMaterial, s.GlowMaterial, s.BodyMaterial, s.BodyMaterial, s.CoreMaterial };
            string[] names  = { "Halo", "Glow", "Body", "Inner", "Core" };

            // The inner colour sits a quarter of the way toward the core with a fixed 0.4 alpha;
            // the halo keeps 35% of the glow's alpha.
            Color inner   = Color.Lerp(s.BodyColor, s.CoreColor, 0.25f);
            inner.a = 0.40f;
            Color haloCol = s.GlowColor;
            haloCol.a = s.GlowColor.a * 0.35f;
            Color[] cols  = { haloCol, s.GlowColor, s.BodyColor, inner, s.CoreColor };

            for (int i = 0; i < Layers; i++)
            {
                Material tinted = null;
                if (srcs[i] != null)
                {
                    tinted = new Material(srcs[i]);
                    // Per-layer boost: core 2.2, body 1.6, inner 1.3, glow and halo 1. Only RGB is
                    // scaled, so HDRIntensity 2 lifts core RGB by 4.4 while alpha stays put.
                    float hdr = s.HDRIntensity * (i == 4 ? 2.2f : i == 3 ? 1.3f : i == 2 ? 1.6f : 1f);
                    Color c = new Color(cols[i].r * hdr, cols[i].g * hdr, cols[i].b * hdr, cols[i].a);

                    // Turns the copy into an additive blend (source alpha onto One) with no depth
                    // writes, so the overlapping layers add up rather than hide each other; each
                    // property is set only where the shader has it.
                    tinted.SetOverrideTag("RenderType", "Transparent");
                    tinted.EnableKeyword("_ALPHABLEND_ON");
                    tinted.DisableKeyword("_ALPHATEST_ON");
                    tinted.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    if (tinted.HasProperty("_Mode"))    tinted.SetFloat("_Mode", 2f);
                    if (tinted.HasProperty("_SrcBlend")) tinted.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    if (tinted.HasProperty("_DstBlend")) tinted.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                    if (tinted.HasProperty("_ZWrite"))   tinted.SetInt("_ZWrite", 0);

                    foreach (string prop in ColorProps)
                        if (tinted.HasProperty(prop)) tinted.SetColor(prop, c);

                    // Transparent queue with one step per layer, so the halo draws first and the
                    // core last, on top.
                    tinted.renderQueue = 3000 + i;
                    m_instances[i] = tinted;
                }

                // The flare mesh is built one unit long with the taper baked into its ring radii;
                // PlaceTubes stretches its z to the real flare length.
                GameObject fGo = new GameObject(names[i] + "Flare");
                fGo.transform.SetParent(transform, false);
                m_flareMeshes[i] = new Mesh { name = names[i] + "FlareMesh" };
                FillTube(m_flareMeshes[i], FlareRings, GetFlareRadii(i, m_flareLen), 1f);

                fGo.AddComponent<MeshFilter>().sharedMesh = m_flareMeshes[i];
                SetupRenderer(fGo.AddComponent<MeshRenderer>(), tinted);
                m_flareT[i] = fGo.transform;

                GameObject sGo = new GameObject(names[i] + "Shaft");
                sGo.transform.SetParent(transform, false);
                m_shaftMeshes[i] = new Mesh { name = names[i] + "ShaftMesh" };
                // The shaft is a plain two-ring cylinder at the layer's radius, also one unit long
                // and stretched by PlaceTubes.
                float[] sr = { m_widths[i] * 0.5f, m_widths[i] * 0.5f };
                FillTube(m_shaftMeshes[i], 2, sr, 1f);
                sGo.AddComponent<MeshFilter>().sharedMesh = m_shaftMeshes[i];
                var shaftRenderer = sGo.AddComponent<MeshRenderer>(); SetupRenderer(shaftRenderer, tinted);
                m_shaftT[i] = sGo.transform; m_shaftR[i] = shaftRenderer;
            }

            // The muzzle light exists only for positive intensity and sits at most 1 m down the
            // beam; its base intensity is kept so Update can fade it.
            if (s.LightIntensity > 0f)
            {
                GameObject lGo = new GameObject("BeamLight");
                lGo.transform.SetParent(transform, false);
                lGo.transform.position = origin + (end - origin).normalized * Mathf.Min(1f, dist);
                m_light = lGo.AddComponent<Light>();
                m_light.type      = LightType.Point;
                m_light.color     = s.LightColor;
                m_light.range     = s.LightRange;
                m_light.intensity = s.LightIntensity;
                m_light.shadows   = LightShadows.None;
                m_lightIntensity  = s.LightIntensity;
            }

            // Lights and tubes are placed here once so the first rendered frame already has the
            // right pose.
            BuildPathLights(s);
            UpdatePathLights();
            PlaceTubes();
        }

        /// <summary>
        /// A pool of point lights placed along the beam. See PathLightCount.
        /// </summary>
        private void BuildPathLights(BeamProjectile s)
        {
            // With no count or no intensity m_pathLights stays null, and UpdatePathLights returns
            // at once.
            if (s.PathLightCount <= 0 || s.PathLightIntensity <= 0f) return;

            // Floors: spacing 0.25, angular 0.05, range 1, overlap 1.5, important distance 1; the
            // maximum range is never below the minimum.
            m_pathMinSpacing  = Mathf.Max(s.PathLightSpacing, 0.25f);
            m_pathAngular     = Mathf.Max(s.PathLightAngularSpacing, 0.05f);
            m_pathMinRange    = Mathf.Max(s.PathLightRange, 1f);
            m_pathMaxRange    = Mathf.Max(s.PathLightMaxRange, m_pathMinRange);
            m_pathOverlap     = Mathf.Max(s.PathLightOverlap, 1.5f);
            m_pathIntensity   = s.PathLightIntensity;
            m_pathImportantDist = Mathf.Max(s.PathLightImportantDistance, 1f);
            m_pathImportant   = s.PathLightsImportant;

            // The pool has a fixed size and every light is made up front; UpdatePathLights
            // disables the unused ones instead of destroying them.
            m_pathLights = new Light[s.PathLightCount];
            m_pathT      = new float[s.PathLightCount];
            m_pathGap    = new float[s.PathLightCount];
            for (int i = 0; i < m_pathLights.Length; i++)
            {
                GameObject go = new GameObject("PathLight" + i);
                go.transform.SetParent(transform, false);
                Light l = go.AddComponent<Light>();
                l.type      = LightType.Point;
                l.color     = s.PathLightColor;
                l.range     = m_pathMinRange;
                l.intensity = m_pathIntensity;
                l.shadows   = LightShadows.None;
                l.renderMode = LightRenderMode.Auto;
                m_pathLights[i] = l;
            }
        }

        private Vector3 ViewerPosition()
        {
            // The camera is cached; it falls back to the first camera, and with none the beam
            // origin stands in for the viewer.
            if (m_cam == null) m_cam = Camera.main;
            if (m_cam == null && Camera.allCamerasCount > 0) m_cam = Camera.allCameras[0];
            return m_cam != null ? m_cam.transform.position : m_origin;
        }

        /// <summary>
        /// The path-light spacing at a point along the beam: the larger of the fixed
        /// floor and the angular target. h is the viewer's distance from the beam,
        /// so the angular spacing grows with the point's distance from the viewer.
        /// See PathLightAngularSpacing.
        /// </summary>
        private float GapAt(float t, float t0, float h, float angular)
        {
            // With h 2 and angular 0.1, the point nearest the viewer gives 0.2, raised to the 0.25
            // floor; 10 m along, sqrt(104) is about 10.2, giving 1.02.
            float d = t - t0;
            float world = Mathf.Sqrt(h * h + d * d);
            return Mathf.Max(m_pathMinSpacing, angular * world);
        }

        /// <summary>
        /// Places lights outward from the point of the beam nearest the viewer at
        /// angular spacing. Never places more than max.
        /// Returns the count placed, or -1 if angular spacing needs more than max.
        /// </summary>
        private int PlaceLights(float t0, float h, float angular, int max)
        {
            int n = 0;
            float gap0 = GapAt(t0, t0, h, angular);
            // The first light always sits at t0, the beam point nearest the viewer.
            m_pathT[n] = t0; m_pathGap[n] = gap0; n++;

            float fLast = t0, fGap = gap0;
            // Walks toward the muzzle first, then toward the impact end, each step using the
            // previous light's gap and stopping 5 cm short of either end.
            for (int dir = -1; dir <= 1; dir += 2)
            {
                float prev = t0, prevGap = gap0;
                while (true)
                {
                    float t = prev + dir * prevGap;
                    if (dir > 0 ? t >= m_length - 0.05f : t <= 0.05f) break;
                    // Checked after the end test, so a walk that finishes exactly at max still
                    // succeeds.
                    if (n >= max) return -1;
                    float gap = GapAt(t, t0, h, angular);
                    m_pathT[n] = t; m_pathGap[n] = gap; n++;
                    prev = t; prevGap = gap;
                    // Tracks the last light on the impact side; it stays at t0 when that walk
                    // places none.
                    if (dir > 0) { fLast = t; fGap = gap; }
                }
            }
            // Make sure the impact end is lit, which the angular spacing can miss.
            if (m_length - fLast > 0.5f * fGap)
            {
                if (n >= max) return -1;
                // The extra light sits 0.75 m short of the end, never below 0: a 20 m beam with
                // its last light at 18.5 and gap 2 leaves 1.5, over 1, so one goes at 19.25.
                float endT = Mathf.Max(0f, m_length - 0.75f);
                m_pathT[n] = endT; m_pathGap[n] = GapAt(endT, t0, h, angular); n++;
            }
            return n;
        }

        private void UpdatePathLights()
        {
            if (m_pathLights == null) return;
            int max = m_pathLights.Length;

            Vector3 viewer = ViewerPosition();
            // t0 projects the viewer onto the beam, clamped to its length; h is the distance from
            // the viewer to that point.
            float t0 = Mathf.Clamp(Vector3.Dot(viewer - m_origin, m_dir), 0f, m_length);
            float h  = Vector3.Distance(viewer, m_origin + m_dir * t0);

            // If the pool is too small for the spacing, widen the angle a bounded
            // number of times; failing that, only the first light is used.
            int n = -1;
            float angular = m_pathAngular;
            // Up to 16 tries with the angle growing by 1.3 each time, about 51 times the original
            // by the last try.
            for (int attempt = 0; attempt < 16 && n < 0; attempt++)
            {
                n = PlaceLights(t0, h, angular, max);
                angular *= 1.3f;
            }
            // With every try failing, only entry 0 is used, which holds t0 from the last try.
            if (n < 0) n = 1;

            for (int i = 0; i < max; i++)
            {
                Light l = m_pathLights[i];
                if (l == null) continue;
                if (i >= n) { l.enabled = false; continue; }

                float t = m_pathT[i], gap = m_pathGap[i];

                // Range: the gap times the overlap factor, clamped into the configured
                // band. The intensity is compensated where the clamp binds.
                float range = Mathf.Clamp(gap * m_pathOverlap, m_pathMinRange, m_pathMaxRange);
                // Restores the intensity the clamp took away: gap 4 and overlap 1.5 want range 6;
                // with a 5 max the range is 5 and the intensity is scaled by 1.2, always within
                // 0.1 to 3.
                float compensation = Mathf.Clamp(m_pathOverlap * gap / range, 0.1f, 3f);

                l.enabled   = true;
                l.transform.position = m_origin + m_dir * t;
                l.range     = range;
                // m_fade dims the path lights with the beam over its lifetime.
                l.intensity = m_pathIntensity * compensation * m_fade;

                float signed = t - t0;
                float world  = Mathf.Sqrt(h * h + signed * signed);
                // Lights within the important distance of the viewer are forced per-pixel when
                // that option is on; renderMode is written only when it changes.
                var want = (m_pathImportant && world <= m_pathImportantDist)
                    ? LightRenderMode.ForcePixel : LightRenderMode.Auto;
                if (l.renderMode != want) l.renderMode = want;
            }
        }

        private static void SetupRenderer(MeshRenderer r, Material m)
        {
            r.sharedMaterial           = m;
            r.shadowCastingMode        = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows           = false;
        }

        /// <summary>
        /// When the flare is shorter than the taper, d stops below 1 and the last ring is narrower
        /// than full width. With sharpness 2 and d 0.5 the curve gives 0.75, so a 0.2 start width
        /// reaches 0.8 of the full radius.
        /// </summary>
        private float[] GetFlareRadii(int layer, float flareLen)
        {
            float[] radii = new float[FlareRings];
            for (int i = 0; i < FlareRings; i++)
            {
                float t = i / (float)(FlareRings - 1);
                float d = Mathf.Clamp01(t * flareLen / m_taper);
                float c = 1f - Mathf.Pow(1f - d, m_sharp);
                radii[i] = 0.5f * m_widths[layer] * Mathf.Lerp(m_startWidth, 1f, c);
            }
            return radii;
        }

        /// <summary>
        /// Builds ring quads plus two end caps; the cap rim vertices repeat the end rings so they
        /// can carry flat normals. rings must be at least 2 because z divides by rings - 1, and
        /// radii needs one entry per ring.
        /// </summary>
        private static void FillTube(Mesh m, int rings, float[] radii, float length)
        {
            int vc = rings * Sides;
            // For 14 rings: 168 side vertices plus 26 cap vertices, and 936 side indices plus 72
            // cap indices.
            Vector3[] verts   = new Vector3[vc + (Sides + 1) * 2];
            Vector3[] normals = new Vector3[verts.Length];
            int[]     tris    = new int[(rings - 1) * Sides * 6 + Sides * 6];

            for (int i = 0; i < rings; i++)
            {
                float z = length * i / (rings - 1);
                for (int s = 0; s < Sides; s++)
                {
                    float a = 2f * Mathf.PI * s / Sides;
                    float x = Mathf.Cos(a), y = Mathf.Sin(a);
                    verts[i * Sides + s]   = new Vector3(x * radii[i], y * radii[i], z);
                    normals[i * Sides + s] = new Vector3(x, y, 0);
                }
            }

            int ti = 0;
            for (int i = 0; i < rings - 1; i++)
            for (int s = 0; s < Sides; s++)
            {
                int s2 = (s + 1) % Sides;
                // a and b lie on the current ring, c and d on the next; each side quad becomes two
                // triangles.
                int a = i*Sides+s, b = i*Sides+s2, c = (i+1)*Sides+s, d = (i+1)*Sides+s2;
                tris[ti++]=a; tris[ti++]=b; tris[ti++]=c;
                tris[ti++]=b; tris[ti++]=d; tris[ti++]=c;
            }

            int startCap = vc, endCap = vc + Sides + 1;
            verts[startCap] = Vector3.zero;           normals[startCap] = Vector3.back;
            verts[endCap]   = new Vector3(0,0,length); normals[endCap] = Vector3.forward;
            for (int s = 0; s < Sides; s++)
            {
                verts[startCap+1+s] = verts[s];                  normals[startCap+1+s] = Vector3.back;
                verts[endCap+1+s]   = verts[(rings-1)*Sides+s];  normals[endCap+1+s] = Vector3.forward;
            }
            for (int s = 0; s < Sides; s++)
            {
                int s2 = (s+1) % Sides;
                // The two caps wind in opposite orders so each faces outward along its own normal.
                tris[ti++]=startCap; tris[ti++]=startCap+1+s2; tris[ti++]=startCap+1+s;
                tris[ti++]=endCap;   tris[ti++]=endCap+1+s;    tris[ti++]=endCap+1+s2;
            }

            // Cleared first so a reused mesh never holds old triangles indexing a different vertex
            // set.
            m.Clear();
            m.vertices = verts; m.normals = normals; m.triangles = tris;
            m.RecalculateBounds();
        }

        /// <summary>
        /// Destroying the visual also destroys the owner projectile's GameObject. Material copies
        /// and meshes are not freed with the GameObject, so they are destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (m_owner != null) Destroy(m_owner.gameObject);
            for (int i = 0; i < m_instances.Length; i++) if (m_instances[i] != null) Destroy(m_instances[i]);
            for (int i = 0; i < Layers; i++)
            {
                if (m_flareMeshes != null && m_flareMeshes[i] != null) Destroy(m_flareMeshes[i]);
                if (m_shaftMeshes != null && m_shaftMeshes[i] != null) Destroy(m_shaftMeshes[i]);
            }
        }

        private void PlaceTubes()
        {
            // LookRotation is skipped for a near-zero direction.
            Quaternion rot = m_dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(m_dir) : Quaternion.identity;
            float flare    = Mathf.Min(m_length, m_taper);
            float shaft    = Mathf.Max(0f, m_length - flare);
            // The shaft renders only when the beam outruns the taper by more than 1 cm, but it is
            // still positioned while hidden.
            bool  showShaft = m_length > m_taper + 0.01f;
            Vector3 shaftStart = m_origin + m_dir * flare;

            // Shrink narrows every tube in x and y over the lifetime; the floor keeps the scale
            // from hitting zero.
            float widthScale = Mathf.Max(m_shrink, 0.0001f);

            for (int i = 0; i < Layers; i++)
            {
                if (m_flareT[i] == null) continue;
                m_flareT[i].position   = m_origin;
                m_flareT[i].rotation   = rot;
                // The unit-length flare is stretched to the flare length, never below 1 mm.
                m_flareT[i].localScale = new Vector3(widthScale, widthScale, Mathf.Max(flare, 0.001f));

                if (m_shaftT[i] == null) continue;
                m_shaftR[i].enabled    = showShaft;
                m_shaftT[i].position   = shaftStart;
                m_shaftT[i].rotation   = rot;
                m_shaftT[i].localScale = new Vector3(widthScale, widthScale, Mathf.Max(shaft, 0.001f));
            }
        }

        // LateUpdate, not Update: the followed transform has already moved this frame,
        // so the beam stays on the muzzle instead of lagging behind it.
        void LateUpdate()
        {
            // Nothing to place until Build has made the tubes.
            if (m_flareT == null) return;

            if (m_follow != null)
            {
                m_origin = m_follow.TransformPoint(m_localOrigin);
                m_dir    = m_follow.TransformDirection(m_localDir).normalized;
            }

            // The beam is swept every frame between last frame's pose and this one,
            // so nothing along the way is skipped between frames.
            if (m_owner != null && m_owner.SweepDamage && m_age < m_lifetime)
                m_end = m_owner.SweepBeam(m_prevOrigin, m_prevDir, m_origin, m_dir);
            else if (m_follow != null)
                m_end = m_origin + m_dir * m_length;

            m_prevOrigin = m_origin;
            m_prevDir    = m_dir;
            // Length follows the end, so a sweep that hits something nearer shortens the beam and
            // the flare with it.
            m_length = Vector3.Distance(m_origin, m_end);

            float flareLen = Mathf.Min(m_length, m_taper);
            // Flare meshes are rebuilt only when the flare length changes by over 1 cm, since
            // their radii depend on it.
            if (Mathf.Abs(flareLen - m_flareLen) > 0.01f)
            {
                for (int i = 0; i < Layers; i++)
                    if (m_flareMeshes[i] != null)
                        FillTube(m_flareMeshes[i], FlareRings, GetFlareRadii(i, flareLen), 1f);
                m_flareLen = flareLen;
            }

            if (m_light != null)
                m_light.transform.position = m_origin + m_dir * Mathf.Min(1f, m_length);

            UpdatePathLights();
            PlaceTubes();
        }

        void Update()
        {
            m_age += Time.deltaTime;
            // Halfway through, t 0.5 gives shrink 0.75 and fade 0.25, so the beam dims faster than
            // it narrows.
            float t = Mathf.Clamp01(m_age / m_lifetime);
            m_shrink = 1f - t * t;
            m_fade   = (1f - t) * (1f - t);

            if (m_light != null) m_light.intensity = m_lightIntensity * m_fade;
            // Destroying the GameObject runs OnDestroy, which also removes the owner.
            if (t >= 1f) Destroy(gameObject);
        }
    }
}
