// Stand-in for UnityEngine's ParticleSystem and ParticleSystemRenderer (engine not available here): modules are value
// holders that write through to the system (as Unity's module structs do); Emit counts particles until their lifetime ends.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
    }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Gradient gradient { get; set; }

            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct EmitParams
        {
            internal bool hasLifetime;
            float m_Lifetime;
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get => m_Lifetime; set { m_Lifetime = value; hasLifetime = true; } }
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration { get => s.m_Duration; set => s.m_Duration = value; }
            public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
            public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_Space; set => s.m_Space = value; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = value; }
            public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
            public MinMaxCurve gravityModifier { get => s.m_Gravity; set => s.m_Gravity = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_EmissionOn; set => s.m_EmissionOn = value; }
            public MinMaxCurve rateOverTime { get => s.m_Rate; set => s.m_Rate = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_VelOn; set => s.m_VelOn = value; }
            public ParticleSystemSimulationSpace space { get => s.m_VelSpace; set => s.m_VelSpace = value; }
            public MinMaxCurve y { get => s.m_VelY; set => s.m_VelY = value; }
            public MinMaxCurve z { get => s.m_VelZ; set => s.m_VelZ = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_LimOn; set => s.m_LimOn = value; }
            public ParticleSystemSimulationSpace space { get => s.m_LimSpace; set => s.m_LimSpace = value; }
            public MinMaxCurve limit { get => s.m_Limit; set => s.m_Limit = value; }
            public float dampen { get => s.m_Dampen; set => s.m_Dampen = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_SizeOn; set => s.m_SizeOn = value; }
            public MinMaxCurve size { get => s.m_Size; set => s.m_Size = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_ColorOn; set => s.m_ColorOn = value; }
            public MinMaxGradient color { get => s.m_Color; set => s.m_Color = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_NoiseOn; set => s.m_NoiseOn = value; }
            public MinMaxCurve strength { get => s.m_Strength; set => s.m_Strength = value; }
            public float frequency { get => s.m_Frequency; set => s.m_Frequency = value; }
        }

        float m_Duration = 5f;
        bool m_Loop = true, m_PlayOnAwake = true;
        ParticleSystemSimulationSpace m_Space;
        int m_MaxParticles = 1000;
        MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_Gravity = 0f;
        bool m_EmissionOn = true;
        MinMaxCurve m_Rate = 10f;
        bool m_VelOn, m_LimOn, m_SizeOn, m_ColorOn, m_NoiseOn;
        ParticleSystemSimulationSpace m_VelSpace, m_LimSpace;
        MinMaxCurve m_VelY = 0f, m_VelZ = 0f, m_Limit = 1f, m_Size = 1f, m_Strength = 1f;
        float m_Dampen, m_Frequency = 0.5f;
        MinMaxGradient m_Color;

        List<float> m_DeathTimes = new List<float>();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);

        public int particleCount
        {
            get
            {
                float now = Time.time;
                m_DeathTimes.RemoveAll(t => t <= now);
                return m_DeathTimes.Count;
            }
        }

        internal override void OnAttach()
        {
            base.OnAttach();
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        internal override void OnCloned() { base.OnCloned(); m_DeathTimes = new List<float>(); }

        ParticleSystem[] Targets(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true) { }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in Targets(withChildren))
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.m_DeathTimes.Clear();
        }

        public void Clear(bool withChildren = true) { foreach (var p in Targets(withChildren)) p.m_DeathTimes.Clear(); }

        public void Emit(EmitParams emitParams, int count) => Add(count, emitParams.hasLifetime ? emitParams.startLifetime : m_StartLifetime.constant);

        void Add(int count, float lifetime)
        {
            int room = m_MaxParticles - particleCount;
            float death = Time.time + lifetime;
            for (int i = 0; i < count && i < room; i++) m_DeathTimes.Add(death);
        }
    }
}
