// Stand-in for Unity's ParticleSystem: a plain simulation of its particles (emitted over time and over distance
// moved, up to maxParticles, at the emitter in the simulation space, moved by the velocity and force modules, gone
// when their lifetime ends), stepped each frame while it plays (it plays from the start, as on awake); nothing is
// drawn. The members and modules that DorlaVan and the game use; modules write through to their system.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class ParticleSystem : Component
    {
        private static readonly List<ParticleSystem> s_all = new List<ParticleSystem>();

        [SerializeField] private int m_MaxParticles = 1000;
        [SerializeField] private ParticleSystemSimulationSpace m_SimulationSpace;
        [SerializeField] private Transform m_CustomSimulationSpace;
        [SerializeField] private ParticleSystemCullingMode m_CullingMode;
        [SerializeField] private bool m_EmissionEnabled = true;
        [SerializeField] private float m_RateOverTime = 10f, m_RateOverDistance;
        [SerializeField] private float m_StartLifetime = 5f;
        [SerializeField] private ParticleSystemSimulationSpace m_VelocitySpace, m_ForceSpace;
        [SerializeField] private Vector3 m_Velocity, m_Force;

        private readonly List<Particle> m_Particles = new List<Particle>();
        private bool m_Playing = true, m_Paused;
        private float m_EmitDue;
        private Vector3? m_LastPosition;

        static ParticleSystem()
        {
            Host.Rendering += StepAll;
        }

        public ParticleSystem()
        {
            lock (s_all) s_all.Add(this);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
        }

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { return new VelocityOverLifetimeModule(this); } }
        public ForceOverLifetimeModule forceOverLifetime { get { return new ForceOverLifetimeModule(this); } }

        public bool isPlaying { get { return m_Playing && !m_Paused; } }
        public bool isPaused { get { return m_Paused; } }
        public bool isEmitting { get { return isPlaying && m_EmissionEnabled; } }
        public int particleCount { get { return m_Particles.Count; } }

        // ---- control (withChildren: the systems below it too) ----

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) { ps.m_Playing = true; ps.m_Paused = false; }
        }

        public void Pause(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) if (ps.m_Playing) ps.m_Paused = true;
        }

        public void Clear(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps.m_Particles.Clear();
        }

        /// <summary>Runs the simulation for <paramref name="t"/> seconds now (from the start when
        /// <paramref name="restart"/>), in steps of the fixed time step when asked; the system is paused after.</summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                if (restart) { ps.m_Particles.Clear(); ps.m_EmitDue = 0f; }
                ps.m_Playing = true;
                float step = fixedTimeStep ? Mathf.Max(Time.fixedDeltaTime, 1e-3f) : t;
                for (float done = 0f; done < t; done += step) ps.Step(Mathf.Min(step, t - done));
                ps.m_Paused = true;
            }
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        /// <summary>The particles' box in world space (none without particles).</summary>
        internal Bounds WorldBounds()
        {
            Transform space = Space();
            Bounds b = default;
            for (int i = 0; i < m_Particles.Count; i++)
            {
                Vector3 at = space == null ? m_Particles[i].position : space.TransformPoint(m_Particles[i].position);
                if (i == 0) b = new Bounds(at, Vector3.zero); else b.Encapsulate(at);
            }
            return b;
        }

        // ---- particles, in the simulation space ----

        public int GetParticles(Particle[] particles) { return GetParticles(particles, particles.Length); }

        public int GetParticles(Particle[] particles, int size)
        {
            int n = Math.Min(Math.Min(size, particles.Length), m_Particles.Count);
            m_Particles.CopyTo(0, particles, 0, n);
            return n;
        }

        /// <summary>Replaces the particles with the first <paramref name="size"/> (at most maxParticles).</summary>
        public void SetParticles(Particle[] particles, int size)
        {
            m_Particles.Clear();
            for (int i = 0; i < Math.Min(Math.Min(size, particles.Length), m_MaxParticles); i++) m_Particles.Add(particles[i]);
        }

        // ---- the simulation ----

        private Transform Space()
        {
            return m_SimulationSpace == ParticleSystemSimulationSpace.World ? null
                : m_SimulationSpace == ParticleSystemSimulationSpace.Custom && m_CustomSimulationSpace != null ? m_CustomSimulationSpace : transform;
        }

        // a world direction in the simulation space
        private Vector3 InSpace(Vector3 v, ParticleSystemSimulationSpace given)
        {
            Transform space = Space();
            if (given == ParticleSystemSimulationSpace.World) return space == null ? v : space.InverseTransformDirection(v);
            return space == null ? transform.TransformDirection(v) : v;
        }

        private void Step(float dt)
        {
            if (dt <= 0f) return;
            // The velocity and force apply whenever they are set, as these modules have no enabled
            // switch here, where Unity applies them only while the module is enabled; their y
            // components stay zero, since only x and z can be set.
            Vector3 accel = InSpace(m_Force, m_ForceSpace), drift = InSpace(m_Velocity, m_VelocitySpace);
            for (int i = m_Particles.Count - 1; i >= 0; i--)
            {
                Particle p = m_Particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { m_Particles.RemoveAt(i); continue; }
                p.velocity += accel * dt;
                p.position += (p.velocity + drift) * dt;
                m_Particles[i] = p;
            }
            Vector3 at = transform.position;
            float moved = m_LastPosition.HasValue ? Vector3.Distance(at, m_LastPosition.Value) : 0f;
            m_LastPosition = at;
            if (!m_Playing || !m_EmissionEnabled) return;
            // Emission over distance counts in every simulation space here, where Unity emits over
            // distance only in world simulation space.
            m_EmitDue += m_RateOverTime * dt + m_RateOverDistance * moved;
            Transform space = Space();
            Vector3 origin = space == null ? at : space.InverseTransformPoint(at);
            // New particles start at the emitter with zero velocity: there is no start speed or
            // shape, where Unity gives each particle a start speed along its emission shape.
            for (; m_EmitDue >= 1f; m_EmitDue -= 1f)
                if (m_Particles.Count < m_MaxParticles)
                    m_Particles.Add(new Particle { position = origin, remainingLifetime = m_StartLifetime });
        }

        // each frame: the systems that play, on active objects
        private static void StepAll()
        {
            ParticleSystem[] systems;
            lock (s_all)
            {
                s_all.RemoveAll(ps => !ps);
                systems = s_all.ToArray();
            }
            foreach (ParticleSystem ps in systems)
                if (ps.isPlaying && ps.gameObject.activeInHierarchy) ps.Step(Time.deltaTime);
        }

        // ---- modules ----

        public struct MainModule
        {
            private readonly ParticleSystem m_System;
            internal MainModule(ParticleSystem system) { m_System = system; }

            public int maxParticles { get { return m_System.m_MaxParticles; } set { m_System.m_MaxParticles = Math.Max(0, value); } }
            public ParticleSystemSimulationSpace simulationSpace { get { return m_System.m_SimulationSpace; } set { m_System.m_SimulationSpace = value; } }
            public Transform customSimulationSpace { get { return m_System.m_CustomSimulationSpace; } set { m_System.m_CustomSimulationSpace = value; } }
            /// <summary>
            /// The culling mode is kept but never read: the simulation runs the same whether or not
            /// the system would be seen.
            /// </summary>
            public ParticleSystemCullingMode cullingMode { get { return m_System.m_CullingMode; } set { m_System.m_CullingMode = value; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_System;
            internal EmissionModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get { return m_System.m_EmissionEnabled; } set { m_System.m_EmissionEnabled = value; } }
            public float rateOverTimeMultiplier { get { return m_System.m_RateOverTime; } set { m_System.m_RateOverTime = value; } }
            public float rateOverDistanceMultiplier { get { return m_System.m_RateOverDistance; } set { m_System.m_RateOverDistance = value; } }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_System;
            internal VelocityOverLifetimeModule(ParticleSystem system) { m_System = system; }

            public ParticleSystemSimulationSpace space { get { return m_System.m_VelocitySpace; } set { m_System.m_VelocitySpace = value; } }
            public float x { get { return m_System.m_Velocity.x; } set { m_System.m_Velocity.x = value; } }
            public float z { get { return m_System.m_Velocity.z; } set { m_System.m_Velocity.z = value; } }
        }

        public struct ForceOverLifetimeModule
        {
            private readonly ParticleSystem m_System;
            internal ForceOverLifetimeModule(ParticleSystem system) { m_System = system; }

            public ParticleSystemSimulationSpace space { get { return m_System.m_ForceSpace; } set { m_System.m_ForceSpace = value; } }
            public float x { get { return m_System.m_Force.x; } set { m_System.m_Force.x = value; } }
            public float z { get { return m_System.m_Force.z; } set { m_System.m_Force.z = value; } }
        }
    }
}
