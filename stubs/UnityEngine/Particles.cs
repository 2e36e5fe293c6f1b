// Stand-in for Unity's ParticleSystem, its modules and ParticleSystemRenderer: module structs write through to the owning system, which keeps its settings and tracks playing and emitting over time. Nothing is drawn.
using System;

namespace UnityEngine
{
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }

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
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) { this = default; mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curve = max; }
            public float constant { get => constantMax; set => constantMax = value; }
            public AnimationCurve curveMax { get => curve; set => curve = value; }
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
        public float m_duration = 5f, m_simulationSpeed = 1f;
        public bool m_loop = true, m_playOnAwake = true, m_prewarm, m_useUnscaledTime;
        public MinMaxCurve m_startDelay, m_startLifetime = 5f, m_startSpeed = 5f, m_startSize = 1f, m_startRotation, m_gravityModifier;
        public MinMaxGradient m_startColor = Color.white;
        public ParticleSystemSimulationSpace m_simulationSpace;
        public ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
        public ParticleSystemStopAction m_stopAction;
        public Transform m_customSimulationSpace;
        public int m_maxParticles = 1000;
        public bool m_emissionEnabled = true;
        public MinMaxCurve m_rateOverTime = 10f, m_rateOverDistance;
        public Burst[] m_bursts = Array.Empty<Burst>();
        public bool m_shapeEnabled = true;
        public ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
        public float m_radius = 1f, m_angle = 25f, m_arc = 360f, m_radiusThickness = 1f, m_length = 5f;
        public Mesh m_shapeMesh;
        public MeshRenderer m_shapeMeshRenderer;
        public SkinnedMeshRenderer m_shapeSkinnedMeshRenderer;
        public Vector3 m_shapePosition, m_shapeRotation, m_shapeScale = Vector3.one;
        public bool m_colorOverLifetimeEnabled, m_sizeOverLifetimeEnabled, m_velocityOverLifetimeEnabled, m_noiseEnabled, m_trailsEnabled, m_lightsEnabled;
        public MinMaxGradient m_colorOverLifetime = Color.white;
        public MinMaxCurve m_sizeOverLifetime = 1f, m_velocityX, m_velocityY, m_velocityZ, m_noiseStrength = 1f;
        public ParticleSystemSimulationSpace m_velocitySpace;
        public Light m_light;

        // Running state.
        bool m_playing, m_paused;
        float m_playStart, m_stopAt = float.PositiveInfinity, m_emitted, m_pausedAt;
        public bool useAutoRandomSeed = true;
        public uint randomSeed;

        internal override void AfterCopy(Func<Object, Object> remap) { m_bursts = (Burst[])m_bursts.Clone(); m_playing = false; }
        internal override void Activated() { if (m_playOnAwake) Play(false); }
        internal override void Deactivated() => Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);

        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);
        public SizeOverLifetimeModule sizeOverLifetime => new(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new(this);
        public NoiseModule noise => new(this);
        public TrailModule trails => new(this);
        public LightsModule lights => new(this);

        float Now => m_useUnscaledTime ? Time.unscaledTime : Time.time;
        float Elapsed => ((m_paused ? m_pausedAt : Now) - m_playStart) * m_simulationSpeed;
        float EmitEnd => Math.Min(m_stopAt, m_loop ? float.PositiveInfinity : m_playStart + (m_startDelay.Max + m_duration) / Math.Max(1e-4f, m_simulationSpeed));
        public bool isPlaying => m_playing && !m_paused && Now < EmitEnd + m_startLifetime.Max / Math.Max(1e-4f, m_simulationSpeed);
        public bool isEmitting => m_playing && !m_paused && Now < EmitEnd;
        public bool isStopped => !isPlaying && !m_paused;
        public bool isPaused => m_paused;
        public float time
        {
            get => m_playing ? (m_loop ? Elapsed % Math.Max(1e-4f, m_duration) : Math.Min(m_duration, Elapsed)) : 0f;
            set => m_playStart = Now - value / Math.Max(1e-4f, m_simulationSpeed);
        }
        public int particleCount
        {
            get
            {
                if (!isPlaying) return 0;
                var life = m_startLifetime.Max;
                var from = Math.Max(m_playStart, Now - life); var to = Math.Min(Now, EmitEnd);
                float n = m_emitted;
                if (m_emissionEnabled)
                {
                    if (to > from) n += m_rateOverTime.Max * (to - from);
                    foreach (var b in m_bursts) if (b.time <= Elapsed && b.time + life >= Elapsed) n += b.count.Max;
                }
                return (int)Math.Min(m_maxParticles, n);
            }
        }

        void Each(bool withChildren, Action<ParticleSystem> a)
        {
            if (!withChildren) { a(this); return; }
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) a(ps);
        }
        public void Play() => Play(true);
        public void Play(bool withChildren) => Each(withChildren, ps =>
        {
            if (ps.m_paused) { ps.m_playStart += ps.Now - ps.m_pausedAt; ps.m_paused = false; return; }
            if (ps.isEmitting) return;
            ps.m_playing = true; ps.m_playStart = ps.Now; ps.m_stopAt = float.PositiveInfinity; ps.m_emitted = 0;
        });
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => Each(withChildren, ps =>
        {
            ps.m_paused = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { ps.m_playing = false; ps.m_emitted = 0; }
            else ps.m_stopAt = Math.Min(ps.m_stopAt, ps.Now);
        });
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) => Each(withChildren, ps => { if (ps.m_playing && !ps.m_paused) { ps.m_paused = true; ps.m_pausedAt = ps.Now; } });
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) => Each(withChildren, ps => { ps.m_emitted = 0; if (!ps.isEmitting) ps.m_playing = false; });
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true) => Each(withChildren, ps =>
        {
            if (restart || !ps.m_playing) { ps.m_playing = true; ps.m_stopAt = float.PositiveInfinity; ps.m_playStart = ps.Now; }
            ps.m_playStart -= t; ps.m_paused = true; ps.m_pausedAt = ps.Now;
        });
        public void Emit(int count) { if (!m_playing) { m_playing = true; m_playStart = Now; m_stopAt = Now; } m_emitted += count; }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren)
        {
            bool alive = false; Each(withChildren, ps => alive |= ps.isPlaying || ps.m_paused); return alive;
        }

        public struct MainModule
        {
            readonly ParticleSystem p;
            internal MainModule(ParticleSystem ps) { p = ps; }
            public float duration { get => p.m_duration; set => p.m_duration = value; }
            public bool loop { get => p.m_loop; set => p.m_loop = value; }
            public bool prewarm { get => p.m_prewarm; set => p.m_prewarm = value; }
            public bool playOnAwake { get => p.m_playOnAwake; set => p.m_playOnAwake = value; }
            public bool useUnscaledTime { get => p.m_useUnscaledTime; set => p.m_useUnscaledTime = value; }
            public float simulationSpeed { get => p.m_simulationSpeed; set => p.m_simulationSpeed = value; }
            public MinMaxCurve startDelay { get => p.m_startDelay; set => p.m_startDelay = value; }
            public MinMaxCurve startLifetime { get => p.m_startLifetime; set => p.m_startLifetime = value; }
            public float startLifetimeMultiplier { get => p.m_startLifetime.Max; set => p.m_startLifetime.constantMax = value; }
            public MinMaxCurve startSpeed { get => p.m_startSpeed; set => p.m_startSpeed = value; }
            public float startSpeedMultiplier { get => p.m_startSpeed.Max; set => p.m_startSpeed.constantMax = value; }
            public MinMaxCurve startSize { get => p.m_startSize; set => p.m_startSize = value; }
            public float startSizeMultiplier { get => p.m_startSize.Max; set => p.m_startSize.constantMax = value; }
            public MinMaxCurve startRotation { get => p.m_startRotation; set => p.m_startRotation = value; }
            public MinMaxGradient startColor { get => p.m_startColor; set => p.m_startColor = value; }
            public MinMaxCurve gravityModifier { get => p.m_gravityModifier; set => p.m_gravityModifier = value; }
            public float gravityModifierMultiplier { get => p.m_gravityModifier.Max; set => p.m_gravityModifier.constantMax = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => p.m_simulationSpace; set => p.m_simulationSpace = value; }
            public Transform customSimulationSpace { get => p.m_customSimulationSpace; set => p.m_customSimulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => p.m_scalingMode; set => p.m_scalingMode = value; }
            public ParticleSystemStopAction stopAction { get => p.m_stopAction; set => p.m_stopAction = value; }
            public int maxParticles { get => p.m_maxParticles; set => p.m_maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem p;
            internal EmissionModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get => p.m_emissionEnabled; set => p.m_emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => p.m_rateOverTime; set => p.m_rateOverTime = value; }
            public float rateOverTimeMultiplier { get => p.m_rateOverTime.Max; set => p.m_rateOverTime.constantMax = value; }
            public MinMaxCurve rateOverDistance { get => p.m_rateOverDistance; set => p.m_rateOverDistance = value; }
            public float rateOverDistanceMultiplier { get => p.m_rateOverDistance.Max; set => p.m_rateOverDistance.constantMax = value; }
            public int burstCount { get => p.m_bursts.Length; set => Array.Resize(ref p.m_bursts, Math.Max(0, value)); }
            public int GetBursts(Burst[] bursts) { var n = Math.Min(bursts.Length, p.m_bursts.Length); Array.Copy(p.m_bursts, bursts, n); return n; }
            public void SetBursts(Burst[] bursts) => SetBursts(bursts, bursts.Length);
            public void SetBursts(Burst[] bursts, int size) { p.m_bursts = new Burst[size]; Array.Copy(bursts, p.m_bursts, Math.Min(size, bursts.Length)); }
            public Burst GetBurst(int index) => p.m_bursts[index];
            public void SetBurst(int index, Burst burst) => p.m_bursts[index] = burst;
        }

        public struct ShapeModule
        {
            readonly ParticleSystem p;
            internal ShapeModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get => p.m_shapeEnabled; set => p.m_shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => p.m_shapeType; set => p.m_shapeType = value; }
            public float radius { get => p.m_radius; set => p.m_radius = value; }
            public float radiusThickness { get => p.m_radiusThickness; set => p.m_radiusThickness = value; }
            public float angle { get => p.m_angle; set => p.m_angle = value; }
            public float arc { get => p.m_arc; set => p.m_arc = value; }
            public float length { get => p.m_length; set => p.m_length = value; }
            public Mesh mesh { get => p.m_shapeMesh; set => p.m_shapeMesh = value; }
            public MeshRenderer meshRenderer { get => p.m_shapeMeshRenderer; set => p.m_shapeMeshRenderer = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => p.m_shapeSkinnedMeshRenderer; set => p.m_shapeSkinnedMeshRenderer = value; }
            public Vector3 position { get => p.m_shapePosition; set => p.m_shapePosition = value; }
            public Vector3 rotation { get => p.m_shapeRotation; set => p.m_shapeRotation = value; }
            public Vector3 scale { get => p.m_shapeScale; set => p.m_shapeScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal ColorOverLifetimeModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get => p.m_colorOverLifetimeEnabled; set => p.m_colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => p.m_colorOverLifetime; set => p.m_colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal SizeOverLifetimeModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get => p.m_sizeOverLifetimeEnabled; set => p.m_sizeOverLifetimeEnabled = value; }
            public MinMaxCurve size { get => p.m_sizeOverLifetime; set => p.m_sizeOverLifetime = value; }
            public float sizeMultiplier { get => p.m_sizeOverLifetime.Max; set => p.m_sizeOverLifetime.constantMax = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get => p.m_velocityOverLifetimeEnabled; set => p.m_velocityOverLifetimeEnabled = value; }
            public MinMaxCurve x { get => p.m_velocityX; set => p.m_velocityX = value; }
            public MinMaxCurve y { get => p.m_velocityY; set => p.m_velocityY = value; }
            public MinMaxCurve z { get => p.m_velocityZ; set => p.m_velocityZ = value; }
            public ParticleSystemSimulationSpace space { get => p.m_velocitySpace; set => p.m_velocitySpace = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem p;
            internal NoiseModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get => p.m_noiseEnabled; set => p.m_noiseEnabled = value; }
            public MinMaxCurve strength { get => p.m_noiseStrength; set => p.m_noiseStrength = value; }
        }

        public struct TrailModule
        {
            readonly ParticleSystem p;
            internal TrailModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get => p.m_trailsEnabled; set => p.m_trailsEnabled = value; }
        }

        public struct LightsModule
        {
            readonly ParticleSystem p;
            internal LightsModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get => p.m_lightsEnabled; set => p.m_lightsEnabled = value; }
            public Light light { get => p.m_light; set => p.m_light = value; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public ParticleSystemRenderSpace alignment;
        public Mesh mesh;
        public Material trailMaterial;
        public float minParticleSize, maxParticleSize = 0.5f, lengthScale = 2f, velocityScale, cameraVelocityScale, normalDirection = 1f, sortingFudge;
        public Vector3 pivot;
    }
}
