// Stand-in for the Unity engine's particle systems (UnityEngine.ParticleSystem, its renderer and
// AnimationCurve): state only, no particles are simulated; the modules keep the values set on them.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Play takes no withChildren argument, so it starts only this system, while the engine's Play
    /// by default also starts the particle systems on child objects.
    /// </summary>
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10 }

    public class AnimationCurve
    {
        // (time, value) pairs, kept sorted by time.
        private readonly List<Vector2> m_keys = new List<Vector2>();

        // Returns the new key's index, or -1 when a key already sits at that time.
        public int AddKey(float time, float value)
        {
            int i = 0;
            while (i < m_keys.Count && m_keys[i].x < time) i++;
            if (i < m_keys.Count && m_keys[i].x == time) return -1;
            m_keys.Insert(i, new Vector2(time, value));
            return i;
        }
    }

    public class ParticleSystem : Component
    {
        // The modules are views onto this, as in the engine, so `var main = ps.main; main.loop = false;`
        // changes the system. Burst arrays are copied on the way in, so a member-wise copy of Data is
        // a full copy (curves are set once and never changed).
        private class Data
        {
            public bool loop = true, playOnAwake = true;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve startLifetime = new MinMaxCurve(5f), startSpeed = new MinMaxCurve(5f);
            public MinMaxCurve startSize = new MinMaxCurve(1f), gravityModifier = new MinMaxCurve(0f);
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = new MinMaxCurve(10f);
            public Burst[] bursts = new Burst[0];
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f;
            public bool limitEnabled;
            public float dampen;
            public MinMaxCurve limit = new MinMaxCurve(1f);
            public bool sizeEnabled;
            public MinMaxCurve size = new MinMaxCurve(1f);

            public Data Copy() { return (Data)MemberwiseClone(); }
        }

        private Data m_data = new Data();
        private bool m_playing;

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public ShapeModule shape { get { return new ShapeModule(this); } }
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get { return new LimitVelocityOverLifetimeModule(this); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { return new SizeOverLifetimeModule(this); } }

        // Nothing is simulated, so a system plays until Stop, even when it does not loop.
        public bool isPlaying { get { return m_playing; } }
        public void Play() { m_playing = true; }
        public void Stop() { m_playing = false; }

        // The engine gives every system a renderer, and a new system starts playing if playOnAwake.
        internal override void OnAdded()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            m_playing = m_data.playOnAwake;
        }

        internal override void OnCloned(Component original)
        {
            m_data = m_data.Copy();
            m_playing = m_data.playOnAwake;
        }

        /// <summary>
        /// The engine's MinMaxCurve also records which form it holds through a mode that each
        /// constructor sets; this stub keeps no mode, so the form can only be told from which
        /// values were set.
        /// </summary>
        public struct MinMaxCurve
        {
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            // A single constant is kept as the maximum, as in the engine.
            public float constant { get { return constantMax; } set { constantMax = value; } }
            public AnimationCurve curve { get; set; }
            public float curveMultiplier { get; set; }

            public MinMaxCurve(float constant) : this() { constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { curveMultiplier = multiplier; this.curve = curve; }
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }

            public Burst(float time, short count) : this() { this.time = time; this.count = new MinMaxCurve(count); }
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }

            public bool loop { get { return m_ps.m_data.loop; } set { m_ps.m_data.loop = value; } }
            public bool playOnAwake { get { return m_ps.m_data.playOnAwake; } set { m_ps.m_data.playOnAwake = value; } }
            public int maxParticles { get { return m_ps.m_data.maxParticles; } set { m_ps.m_data.maxParticles = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return m_ps.m_data.simulationSpace; } set { m_ps.m_data.simulationSpace = value; } }
            public MinMaxCurve startLifetime { get { return m_ps.m_data.startLifetime; } set { m_ps.m_data.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return m_ps.m_data.startSpeed; } set { m_ps.m_data.startSpeed = value; } }
            public MinMaxCurve startSize { get { return m_ps.m_data.startSize; } set { m_ps.m_data.startSize = value; } }
            public MinMaxCurve gravityModifier { get { return m_ps.m_data.gravityModifier; } set { m_ps.m_data.gravityModifier = value; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_ps;
            internal EmissionModule(ParticleSystem ps) { m_ps = ps; }

            public bool enabled { get { return m_ps.m_data.emissionEnabled; } set { m_ps.m_data.emissionEnabled = value; } }
            public MinMaxCurve rateOverTime { get { return m_ps.m_data.rateOverTime; } set { m_ps.m_data.rateOverTime = value; } }

            public void SetBursts(Burst[] bursts) { m_ps.m_data.bursts = (Burst[])bursts.Clone(); }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_ps;
            internal ShapeModule(ParticleSystem ps) { m_ps = ps; }

            public bool enabled { get { return m_ps.m_data.shapeEnabled; } set { m_ps.m_data.shapeEnabled = value; } }
            public ParticleSystemShapeType shapeType { get { return m_ps.m_data.shapeType; } set { m_ps.m_data.shapeType = value; } }
            public float radius { get { return m_ps.m_data.radius; } set { m_ps.m_data.radius = value; } }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }

            public bool enabled { get { return m_ps.m_data.limitEnabled; } set { m_ps.m_data.limitEnabled = value; } }
            public float dampen { get { return m_ps.m_data.dampen; } set { m_ps.m_data.dampen = value; } }
            public MinMaxCurve limit { get { return m_ps.m_data.limit; } set { m_ps.m_data.limit = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }

            public bool enabled { get { return m_ps.m_data.sizeEnabled; } set { m_ps.m_data.sizeEnabled = value; } }
            public MinMaxCurve size { get { return m_ps.m_data.size; } set { m_ps.m_data.size = value; } }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }
}
