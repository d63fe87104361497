// Stand-in for the Unity engine's particle systems: the modules hold the values written to them (each
// module value is a view onto its system, as in the engine); no particle is simulated or drawn.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }

    public sealed class ParticleSystemRenderer : Renderer { }

    // A system is drawn by the renderer added with it.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // A new system plays on awake, as the engine's default does.
        bool _playing = true;
        float _startLifetime = 5f, _startSpeed = 5f, _startSize = 1f, _rateOverTime = 10f, _velocityY;
        MinMaxGradient _startColor = Color.white, _colorOverLifetime = new Gradient();
        ParticleSystemSimulationSpace _simulationSpace;
        ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        Vector3 _shapeScale = Vector3.one;
        bool _velocityEnabled, _colorEnabled;

        public void Play(bool withChildren = true) { foreach (var s in Systems(withChildren)) s._playing = true; }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            // Both stop behaviours only mark each system as not playing; in Unity,
            // StopEmittingAndClear also removes the live particles, while StopEmitting lets them
            // run out their lifetimes.
            foreach (var s in Systems(withChildren)) s._playing = false;
        }
        ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);

        public struct MainModule
        {
            readonly ParticleSystem _s;
            internal MainModule(ParticleSystem s) { _s = s; }
            public MinMaxCurve startLifetime { get => _s._startLifetime; set => _s._startLifetime = value.constant; }
            public MinMaxCurve startSpeed { get => _s._startSpeed; set => _s._startSpeed = value.constant; }
            public MinMaxCurve startSize { get => _s._startSize; set => _s._startSize = value.constant; }
            public MinMaxGradient startColor { get => _s._startColor; set => _s._startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s._simulationSpace; set => _s._simulationSpace = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem s) { _s = s; }
            public MinMaxCurve rateOverTime { get => _s._rateOverTime; set => _s._rateOverTime = value.constant; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem _s;
            internal ShapeModule(ParticleSystem s) { _s = s; }
            public ParticleSystemShapeType shapeType { get => _s._shapeType; set => _s._shapeType = value; }
            public Vector3 scale { get => _s._shapeScale; set => _s._shapeScale = value; }
        }
        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._velocityEnabled; set => _s._velocityEnabled = value; }
            public MinMaxCurve y { get => _s._velocityY; set => _s._velocityY = value.constant; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal ColorOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._colorEnabled; set => _s._colorEnabled = value; }
            public MinMaxGradient color { get => _s._colorOverLifetime; set => _s._colorOverLifetime = value; }
        }

        // Only constant curves are used.
        public struct MinMaxCurve
        {
            internal float constant;
            internal MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }
        public struct MinMaxGradient
        {
            internal Color color;
            internal Gradient gradient;
            internal MinMaxGradient(Color color) { this.color = color; gradient = null; }
            internal MinMaxGradient(Gradient gradient) { color = default; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }
    }
}
