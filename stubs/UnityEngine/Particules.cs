// Stand-in for Unity's particle systems (ParticleSystem, its modules, curves, gradients and bursts,
// ParticleSystemRenderer), written from what the mod calls. Nothing is simulated: a system keeps
// its settings and whether it plays. The modules are structs that write through to their system.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    /// <summary>
    /// Only some of Unity's shape types are declared here; others, such as Hemisphere and Mesh, are
    /// missing.
    /// </summary>
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Circle = 10, SkinnedMeshRenderer = 13 }
    public enum ParticleSystemMeshShapeType { Vertex, Edge, Triangle }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // What the modules read and write, copied with the system by Instantiate.
        [Serializable]
        private sealed class Reglages
        {
            public bool loop = true, playOnAwake = true, startSize3D;
            public int maxParticles = 1000;
            public float duration = 5f;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve startSpeed = 5f, startLifetime = 5f, startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f, gravityModifier;
            public MinMaxGradient startColor = Color.white;
            public bool emission = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance;
            public Burst[] bursts = new Burst[0];
            public bool shape = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f;
            public Vector3 scale = Vector3.one, rotation;
            public SkinnedMeshRenderer skinnedMeshRenderer;
            public ParticleSystemMeshShapeType meshShapeType;
            public bool colorOverLifetime, colorBySpeed, trails, sizeOverLifetime, limitVelocity, noise;
            public MinMaxGradient couleurVie, couleurVitesse, traineVie, traineLong;
            public MinMaxCurve taille, limite, force, defilement;
            public float dampen, frequency = 0.5f;
        }

        [SerializeField] private Reglages r = new Reglages();
        private bool? joue;

        public MainModule main { get { return new MainModule { s = this }; } }
        public EmissionModule emission { get { return new EmissionModule { s = this }; } }
        public ShapeModule shape { get { return new ShapeModule { s = this }; } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule { s = this }; } }
        public ColorBySpeedModule colorBySpeed { get { return new ColorBySpeedModule { s = this }; } }
        public TrailModule trails { get { return new TrailModule { s = this }; } }
        public SizeOverLifetimeModule sizeOverLifetime { get { return new SizeOverLifetimeModule { s = this }; } }
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get { return new LimitVelocityOverLifetimeModule { s = this }; } }
        public NoiseModule noise { get { return new NoiseModule { s = this }; } }

        /// <summary>Plays once played, or from the start when playOnAwake on an active object.</summary>
        public bool isPlaying { get { return joue ?? (r.playOnAwake && gameObject.activeInHierarchy); } }
        /// <summary>
        /// This sets only this system playing, while Unity's Play also plays child systems by
        /// default. Nothing ends playback on its own: a non-looping system that would stop after
        /// its duration in Unity keeps isPlaying true here until Stop is called.
        /// </summary>
        public void Play() { joue = true; }
        /// <summary>
        /// Both arguments are ignored here: the call only marks the system as stopped. In Unity,
        /// withChildren also stops child systems, and StopEmittingAndClear removes the live
        /// particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { joue = false; }

        public struct MainModule
        {
            internal ParticleSystem s;
            public bool loop { get { return s.r.loop; } set { s.r.loop = value; } }
            public bool playOnAwake { get { return s.r.playOnAwake; } set { s.r.playOnAwake = value; } }
            public int maxParticles { get { return s.r.maxParticles; } set { s.r.maxParticles = value; } }
            public float duration { get { return s.r.duration; } set { s.r.duration = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return s.r.simulationSpace; } set { s.r.simulationSpace = value; } }
            public MinMaxCurve startSpeed { get { return s.r.startSpeed; } set { s.r.startSpeed = value; } }
            public MinMaxCurve startLifetime { get { return s.r.startLifetime; } set { s.r.startLifetime = value; } }
            public MinMaxCurve startSize { get { return s.r.startSize; } set { s.r.startSize = value; } }
            public bool startSize3D { get { return s.r.startSize3D; } set { s.r.startSize3D = value; } }
            public MinMaxCurve startSizeX { get { return s.r.startSizeX; } set { s.r.startSizeX = value; } }
            public MinMaxCurve startSizeY { get { return s.r.startSizeY; } set { s.r.startSizeY = value; } }
            public MinMaxCurve startSizeZ { get { return s.r.startSizeZ; } set { s.r.startSizeZ = value; } }
            public MinMaxGradient startColor { get { return s.r.startColor; } set { s.r.startColor = value; } }
            public MinMaxCurve gravityModifier { get { return s.r.gravityModifier; } set { s.r.gravityModifier = value; } }
        }

        public struct EmissionModule
        {
            internal ParticleSystem s;
            public bool enabled { get { return s.r.emission; } set { s.r.emission = value; } }
            public MinMaxCurve rateOverTime { get { return s.r.rateOverTime; } set { s.r.rateOverTime = value; } }
            public MinMaxCurve rateOverDistance { get { return s.r.rateOverDistance; } set { s.r.rateOverDistance = value; } }
            public void SetBursts(Burst[] bursts) { s.r.bursts = (Burst[])bursts.Clone(); }
        }

        public struct ShapeModule
        {
            internal ParticleSystem s;
            public bool enabled { get { return s.r.shape; } set { s.r.shape = value; } }
            public ParticleSystemShapeType shapeType { get { return s.r.shapeType; } set { s.r.shapeType = value; } }
            public float radius { get { return s.r.radius; } set { s.r.radius = value; } }
            public Vector3 scale { get { return s.r.scale; } set { s.r.scale = value; } }
            public Vector3 rotation { get { return s.r.rotation; } set { s.r.rotation = value; } }
            public SkinnedMeshRenderer skinnedMeshRenderer { get { return s.r.skinnedMeshRenderer; } set { s.r.skinnedMeshRenderer = value; } }
            public ParticleSystemMeshShapeType meshShapeType { get { return s.r.meshShapeType; } set { s.r.meshShapeType = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get { return s.r.colorOverLifetime; } set { s.r.colorOverLifetime = value; } }
            public MinMaxGradient color { get { return s.r.couleurVie; } set { s.r.couleurVie = value; } }
        }

        public struct ColorBySpeedModule
        {
            internal ParticleSystem s;
            public bool enabled { get { return s.r.colorBySpeed; } set { s.r.colorBySpeed = value; } }
            public MinMaxGradient color { get { return s.r.couleurVitesse; } set { s.r.couleurVitesse = value; } }
        }

        public struct TrailModule
        {
            internal ParticleSystem s;
            public bool enabled { get { return s.r.trails; } set { s.r.trails = value; } }
            public MinMaxGradient colorOverLifetime { get { return s.r.traineVie; } set { s.r.traineVie = value; } }
            public MinMaxGradient colorOverTrail { get { return s.r.traineLong; } set { s.r.traineLong = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get { return s.r.sizeOverLifetime; } set { s.r.sizeOverLifetime = value; } }
            public MinMaxCurve size { get { return s.r.taille; } set { s.r.taille = value; } }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get { return s.r.limitVelocity; } set { s.r.limitVelocity = value; } }
            public float dampen { get { return s.r.dampen; } set { s.r.dampen = value; } }
            public MinMaxCurve limit { get { return s.r.limite; } set { s.r.limite = value; } }
        }

        public struct NoiseModule
        {
            internal ParticleSystem s;
            public bool enabled { get { return s.r.noise; } set { s.r.noise = value; } }
            public MinMaxCurve strength { get { return s.r.force; } set { s.r.force = value; } }
            public float frequency { get { return s.r.frequency; } set { s.r.frequency = value; } }
            public MinMaxCurve scrollSpeed { get { return s.r.defilement; } set { s.r.defilement = value; } }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public float constant { get { return constantMax; } set { constantMax = value; } }

            public MinMaxCurve(float constant) : this() { constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;
            public Color color { get { return colorMax; } set { colorMax = value; } }
            public Gradient gradient { get { return gradientMax; } set { gradientMax = value; } }

            public MinMaxGradient(Color color) : this() { colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
            public static implicit operator MinMaxGradient(Gradient gradient) { return new MinMaxGradient(gradient); }
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public Burst(float _time, short _count) { time = _time; count = _count; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public Vector3 pivot;
    }
}
