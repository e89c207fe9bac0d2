// Stand-in for the Unity engine: ParticleSystem and its modules. The modules are views on the
// system, as in the engine, so a module copied to a local and changed changes the system.
// Nothing is simulated or drawn; the values are held.
using System.Globalization;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        internal MinMaxCurve _startLifetime = 5f, _startSpeed = 5f, _startSize = 1f, _rateOverTime = 10f;
        internal MinMaxGradient _startColor = Color.white;
        internal int _maxParticles = 1000;
        internal ParticleSystemSimulationSpace _simulationSpace = ParticleSystemSimulationSpace.Local;
        internal ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        internal float _radius = 1f;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        internal override string DescribeInternal() => string.Format(CultureInfo.InvariantCulture,
            "particles: lifetime {0:0.##}, speed {1:0.##}, size {2:0.##}, rate {3:0.##}, max {4}, {5}",
            _startLifetime.constant, _startSpeed.constant, _startSize.constant, _rateOverTime.constant, _maxParticles, _shapeType);

        /// <summary>
        /// Holds only a constant in this stub. Unity's MinMaxCurve also has a mode, curves and a
        /// random-between-two-constants range, and none of these exist here.
        /// </summary>
        public struct MinMaxCurve
        {
            public float constant { get; set; }
            public MinMaxCurve(float constant) : this() { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>
        /// Holds only one colour in this stub. Unity's MinMaxGradient also has gradient and
        /// random-between-two modes.
        /// </summary>
        public struct MinMaxGradient
        {
            public Color color { get; set; }
            public MinMaxGradient(Color color) : this() { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct MainModule
        {
            readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxCurve startLifetime { get => _ps._startLifetime; set => _ps._startLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps._startSpeed; set => _ps._startSpeed = value; }
            public MinMaxCurve startSize { get => _ps._startSize; set => _ps._startSize = value; }
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
            public int maxParticles { get => _ps._maxParticles; set => _ps._maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps._simulationSpace; set => _ps._simulationSpace = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxCurve rateOverTime { get => _ps._rateOverTime; set => _ps._rateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }
            public ParticleSystemShapeType shapeType { get => _ps._shapeType; set => _ps._shapeType = value; }
            public float radius { get => _ps._radius; set => _ps._radius = value; }
        }
    }
}
