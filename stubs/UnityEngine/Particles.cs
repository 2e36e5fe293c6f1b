// Stand-in for Unity's ParticleSystem, its modules and ParticleSystemRenderer: module structs write through to the owning system, which keeps its settings and tracks playing and emitting over time. Nothing is drawn.
using System;

namespace UnityEngine
{
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float curveMultiplier, constantMin, constantMax;
            public AnimationCurve curve, curveMin;
            public MinMaxCurve(float constant) { this = default; constantMax = constant; }
            public MinMaxCurve(float min, float max) { this = default; mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { this = default; mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor) => mode switch
            {
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerpFactor),
                ParticleSystemCurveMode.Curve => (curve?.Evaluate(time) ?? 0f) * curveMultiplier,
                ParticleSystemCurveMode.TwoCurves => Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curve?.Evaluate(time) ?? 0f, lerpFactor) * curveMultiplier,
                _ => constantMax,
            };
            internal float Max => mode switch { ParticleSystemCurveMode.Curve or ParticleSystemCurveMode.TwoCurves => curveMultiplier, _ => constantMax };
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;
            public MinMaxGradient(Color color) { this = default; colorMax = color; }
            public MinMaxGradient(Color min, Color max) { this = default; mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) { this = default; mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) { this = default; mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor) => mode switch
            {
                ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, lerpFactor),
                ParticleSystemGradientMode.Gradient or ParticleSystemGradientMode.RandomColor => gradientMax?.Evaluate(time) ?? Color.white,
                ParticleSystemGradientMode.TwoGradients => Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerpFactor),
                _ => colorMax,
            };
            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }

        public struct Burst
        {
            public float time, repeatInterval, probability;
            public int cycleCount;
            public MinMaxCurve count;
            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount)) { }
            public Burst(float time, short minCount, short maxCount, int cycleCount, float repeatInterval) : this(time, new MinMaxCurve(minCount, maxCount)) { this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; }
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public short minCount { get => (short)count.constantMin; set => count.constantMin = value; }
            public short maxCount { get => (short)count.constantMax; set => count.constantMax = value; }
        }

        // Settings, kept on the system and reached through the module structs.
        public float m_duration = 5f;
        public bool m_loop = true, m_playOnAwake = true;
        public MinMaxCurve m_startLifetime = 5f, m_startSpeed = 5f, m_startSize = 1f, m_gravityModifier;
        public MinMaxGradient m_startColor = Color.white;
        public ParticleSystemSimulationSpace m_simulationSpace;
        public ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
        public int m_maxParticles = 1000;
        public bool m_emissionEnabled = true;
        public MinMaxCurve m_rateOverTime = 10f, m_rateOverDistance;
        public Burst[] m_bursts = Array.Empty<Burst>();
        public bool m_shapeEnabled = true;
        public ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
        public float m_radius = 1f;
        public Mesh m_shapeMesh;
        public MeshRenderer m_shapeMeshRenderer;
        public SkinnedMeshRenderer m_shapeSkinnedMeshRenderer;
        public bool m_colorOverLifetimeEnabled;
        public MinMaxGradient m_colorOverLifetime = Color.white;

        // Running state.
        bool m_playing;
        float m_playStart, m_stopAt = float.PositiveInfinity, m_emitted;

        internal override void AfterCopy(Func<Object, Object> remap) { m_bursts = (Burst[])m_bursts.Clone(); m_playing = false; }
        internal override void Activated() { if (m_playOnAwake) Play(false); }
        internal override void Deactivated() => Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);

        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);

        float Now => Time.time;
        float Elapsed => Now - m_playStart;
        float EmitEnd => Math.Min(m_stopAt, m_loop ? float.PositiveInfinity : m_playStart + m_duration);
        /// <summary>
        /// Nothing is simulated, so playing is worked out from the clock. isPlaying stays true
        /// until the emission end plus the largest start lifetime, and IsAlive only gathers these
        /// flags. Unity, by contrast, answers from the particles still alive. For example, a
        /// non-looping 5-second system with a constant 5-second lifetime started at time 10 reports
        /// emitting until 15 and playing until 20.
        /// </summary>
        public bool isPlaying => m_playing && Now < EmitEnd + m_startLifetime.Max;
        public bool isEmitting => m_playing && Now < EmitEnd;
        public float time
        {
            get => m_playing ? (m_loop ? Elapsed % Math.Max(1e-4f, m_duration) : Math.Min(m_duration, Elapsed)) : 0f;
            set => m_playStart = Now - value;
        }

        void Each(bool withChildren, Action<ParticleSystem> a)
        {
            if (!withChildren) { a(this); return; }
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) a(ps);
        }
        public void Play() => Play(true);
        public void Play(bool withChildren) => Each(withChildren, ps =>
        {
            if (ps.isEmitting) return;
            ps.m_playing = true; ps.m_playStart = ps.Now; ps.m_stopAt = float.PositiveInfinity; ps.m_emitted = 0;
        });
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => Each(withChildren, ps =>
        {
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { ps.m_playing = false; ps.m_emitted = 0; }
            else ps.m_stopAt = Math.Min(ps.m_stopAt, ps.Now);
        });
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) => Each(withChildren, ps => { ps.m_emitted = 0; if (!ps.isEmitting) ps.m_playing = false; });
        /// <summary>
        /// Emit only adds to a counter that nothing reads and starts a playing state whose emission
        /// has already ended, so isPlaying runs for one start lifetime. Unlike Unity, no particles
        /// are created.
        /// </summary>
        public void Emit(int count) { if (!m_playing) { m_playing = true; m_playStart = Now; m_stopAt = Now; } m_emitted += count; }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren)
        {
            bool alive = false; Each(withChildren, ps => alive |= ps.isPlaying); return alive;
        }

        public struct MainModule
        {
            readonly ParticleSystem p;
            internal MainModule(ParticleSystem ps) { p = ps; }
            public float duration { get => p.m_duration; set => p.m_duration = value; }
            public bool loop { get => p.m_loop; set => p.m_loop = value; }
            public bool playOnAwake { get => p.m_playOnAwake; set => p.m_playOnAwake = value; }
            public MinMaxCurve startLifetime { get => p.m_startLifetime; set => p.m_startLifetime = value; }
            public MinMaxCurve startSpeed { get => p.m_startSpeed; set => p.m_startSpeed = value; }
            public MinMaxCurve startSize { get => p.m_startSize; set => p.m_startSize = value; }
            public MinMaxGradient startColor { get => p.m_startColor; set => p.m_startColor = value; }
            public MinMaxCurve gravityModifier { get => p.m_gravityModifier; set => p.m_gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => p.m_simulationSpace; set => p.m_simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => p.m_scalingMode; set => p.m_scalingMode = value; }
            public int maxParticles { get => p.m_maxParticles; set => p.m_maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem p;
            internal EmissionModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get => p.m_emissionEnabled; set => p.m_emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => p.m_rateOverTime; set => p.m_rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => p.m_rateOverDistance; set => p.m_rateOverDistance = value; }
            public int burstCount { get => p.m_bursts.Length; set => Array.Resize(ref p.m_bursts, Math.Max(0, value)); }
            public int GetBursts(Burst[] bursts) { var n = Math.Min(bursts.Length, p.m_bursts.Length); Array.Copy(p.m_bursts, bursts, n); return n; }
            public void SetBursts(Burst[] bursts) => SetBursts(bursts, bursts.Length);
            public void SetBursts(Burst[] bursts, int size) { p.m_bursts = new Burst[size]; Array.Copy(bursts, p.m_bursts, Math.Min(size, bursts.Length)); }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem p;
            internal ShapeModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get => p.m_shapeEnabled; set => p.m_shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => p.m_shapeType; set => p.m_shapeType = value; }
            public float radius { get => p.m_radius; set => p.m_radius = value; }
            public Mesh mesh { get => p.m_shapeMesh; set => p.m_shapeMesh = value; }
            public MeshRenderer meshRenderer { get => p.m_shapeMeshRenderer; set => p.m_shapeMeshRenderer = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => p.m_shapeSkinnedMeshRenderer; set => p.m_shapeSkinnedMeshRenderer = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal ColorOverLifetimeModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get => p.m_colorOverLifetimeEnabled; set => p.m_colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => p.m_colorOverLifetime; set => p.m_colorOverLifetime = value; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Mesh mesh;
    }
}
