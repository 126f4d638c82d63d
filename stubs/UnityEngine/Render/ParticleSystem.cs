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
            /// <summary>
            /// Read-only in this stub, unlike Unity's MinMaxCurve.constant, which can also be set.
            /// Reading it gives constantMax in every mode.
            /// </summary>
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
            internal bool _hasLifetime;
            float _lifetime;
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get => _lifetime; set { _lifetime = value; _hasLifetime = true; } }
        }

        public struct MainModule
        {
            readonly ParticleSystem _s;
            internal MainModule(ParticleSystem s) { _s = s; }
            public float duration { get => _s._duration; set => _s._duration = value; }
            public bool loop { get => _s._loop; set => _s._loop = value; }
            public bool playOnAwake { get => _s._playOnAwake; set => _s._playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s._space; set => _s._space = value; }
            public int maxParticles { get => _s._maxParticles; set => _s._maxParticles = value; }
            public MinMaxCurve startLifetime { get => _s._startLifetime; set => _s._startLifetime = value; }
            public MinMaxCurve startSpeed { get => _s._startSpeed; set => _s._startSpeed = value; }
            public MinMaxCurve startSize { get => _s._startSize; set => _s._startSize = value; }
            public MinMaxCurve gravityModifier { get => _s._gravity; set => _s._gravity = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._emissionOn; set => _s._emissionOn = value; }
            public MinMaxCurve rateOverTime { get => _s._rate; set => _s._rate = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._velOn; set => _s._velOn = value; }
            public ParticleSystemSimulationSpace space { get => _s._velSpace; set => _s._velSpace = value; }
            public MinMaxCurve y { get => _s._velY; set => _s._velY = value; }
            public MinMaxCurve z { get => _s._velZ; set => _s._velZ = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._limOn; set => _s._limOn = value; }
            public ParticleSystemSimulationSpace space { get => _s._limSpace; set => _s._limSpace = value; }
            public MinMaxCurve limit { get => _s._limit; set => _s._limit = value; }
            public float dampen { get => _s._dampen; set => _s._dampen = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal SizeOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._sizeOn; set => _s._sizeOn = value; }
            public MinMaxCurve size { get => _s._size; set => _s._size = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal ColorOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._colorOn; set => _s._colorOn = value; }
            public MinMaxGradient color { get => _s._color; set => _s._color = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem _s;
            internal NoiseModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._noiseOn; set => _s._noiseOn = value; }
            public MinMaxCurve strength { get => _s._strength; set => _s._strength = value; }
            public float frequency { get => _s._frequency; set => _s._frequency = value; }
        }

        /// <summary>
        /// The module values are only stored. Apart from maxParticles and startLifetime, nothing
        /// reads them, so unlike Unity they drive no particle motion, size, colour, noise or timed
        /// emission.
        /// </summary>
        float _duration = 5f;
        bool _loop = true, _playOnAwake = true;
        ParticleSystemSimulationSpace _space;
        int _maxParticles = 1000;
        MinMaxCurve _startLifetime = 5f, _startSpeed = 5f, _startSize = 1f, _gravity = 0f;
        bool _emissionOn = true;
        MinMaxCurve _rate = 10f;
        bool _velOn, _limOn, _sizeOn, _colorOn, _noiseOn;
        ParticleSystemSimulationSpace _velSpace, _limSpace;
        MinMaxCurve _velY = 0f, _velZ = 0f, _limit = 1f, _size = 1f, _strength = 1f;
        float _dampen, _frequency = 0.5f;
        MinMaxGradient _color;

        List<float> _deathTimes = new List<float>();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);

        /// <summary>
        /// Particles exist only as death times. Each read drops those at or before Time.time and
        /// counts the rest, with no simulation step as in Unity.
        /// </summary>
        public int particleCount
        {
            get
            {
                float now = Time.time;
                _deathTimes.RemoveAll(t => t <= now);
                return _deathTimes.Count;
            }
        }

        internal override void OnAttach()
        {
            base.OnAttach();
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        internal override void OnCloned() { base.OnCloned(); _deathTimes = new List<float>(); }

        ParticleSystem[] Targets(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which starts the system emitting. particleCount
        /// grows only through Emit.
        /// </summary>
        public void Play(bool withChildren = true) { }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in Targets(withChildren))
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p._deathTimes.Clear();
        }

        public void Clear(bool withChildren = true) { foreach (var p in Targets(withChildren)) p._deathTimes.Clear(); }

        /// <summary>
        /// Only the lifetime of EmitParams is used; position, velocity, size and colour are
        /// ignored, unlike Unity. When startLifetime was not set, it takes startLifetime.constant,
        /// so a TwoConstants range gives its maximum every time, where Unity picks a random value
        /// in the range.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => Add(count, emitParams._hasLifetime ? emitParams.startLifetime : _startLifetime.constant);

        void Add(int count, float lifetime)
        {
            int room = _maxParticles - particleCount;
            float death = Time.time + lifetime;
            for (int i = 0; i < count && i < room; i++) _deathTimes.Add(death);
        }
    }
}
