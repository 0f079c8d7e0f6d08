// Stands in for the Unity engine: particle systems. No particle is simulated: the system and its
// modules are property bags (a module read from a system is that system's own, so setting a value
// on it sticks), and Play, Stop and Emit do nothing. Adding a ParticleSystem also adds its
// ParticleSystemRenderer, as the engine does.
namespace UnityEngine
{
    /// <summary>
    /// Particle types reduced to stored settings: in Unity the modules are structs that write
    /// through to the native system, but here they are classes whose defaults are set in place, and
    /// the curve and gradient values keep nothing.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy, Local }
    public enum ParticleSystemShapeType { Sphere, Cone, Circle }
    public enum ParticleSystemRenderMode { Billboard }
    public enum ParticleSystemForceFieldShape { Sphere }

    public class ParticleSystem : Component
    {
        // The values particles would start with or change by; no particle reads them here.
        public struct MinMaxCurve
        {
            /// <summary>
            /// These constructors drop their arguments and the struct has no fields, so every
            /// MinMaxCurve is alike and nothing set on one can be read back; Unity's keeps its
            /// mode, constants and curve.
            /// </summary>
            public MinMaxCurve(float constant) { }
            public MinMaxCurve(float min, float max) { }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            /// <summary>
            /// The colours and gradient are dropped as well, where Unity's MinMaxGradient keeps
            /// them.
            /// </summary>
            public MinMaxGradient(Color min, Color max) { }
            public MinMaxGradient(Gradient gradient) { }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public float rotation { get; set; }
            public Color32 startColor { get; set; }
        }

        public class MainModule
        {
            public bool loop { get; set; } = true;
            public float duration { get; set; } = 5f;
            public bool playOnAwake { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSpeed { get; set; }
            public MinMaxCurve startSize { get; set; }
            public MinMaxCurve startRotation { get; set; }
            public MinMaxGradient startColor { get; set; }
            public MinMaxCurve gravityModifier { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            public int maxParticles { get; set; } = 1000;
            internal MainModule Copy() => (MainModule)MemberwiseClone();
        }

        public class EmissionModule
        {
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; }
            internal EmissionModule Copy() => (EmissionModule)MemberwiseClone();
        }

        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float radiusThickness { get; set; } = 1f;
            public float angle { get; set; } = 25f;
            internal ShapeModule Copy() => (ShapeModule)MemberwiseClone();
        }

        public class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
            public MinMaxCurve orbitalY { get; set; }
            public MinMaxCurve radial { get; set; }
            internal VelocityOverLifetimeModule Copy() => (VelocityOverLifetimeModule)MemberwiseClone();
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
            internal ColorOverLifetimeModule Copy() => (ColorOverLifetimeModule)MemberwiseClone();
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; }
            internal SizeOverLifetimeModule Copy() => (SizeOverLifetimeModule)MemberwiseClone();
        }

        public class RotationOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve z { get; set; }
            internal RotationOverLifetimeModule Copy() => (RotationOverLifetimeModule)MemberwiseClone();
        }

        public class NoiseModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve strength { get; set; }
            public float frequency { get; set; } = 0.5f;
            public MinMaxCurve scrollSpeed { get; set; }
            internal NoiseModule Copy() => (NoiseModule)MemberwiseClone();
        }

        public MainModule main { get; private set; } = new MainModule();
        public EmissionModule emission { get; private set; } = new EmissionModule();
        public ShapeModule shape { get; private set; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; private set; } = new VelocityOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; private set; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; private set; } = new SizeOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; private set; } = new RotationOverLifetimeModule();
        public NoiseModule noise { get; private set; } = new NoiseModule();

        /// <summary>
        /// Always 0 here, as nothing is emitted; in Unity it counts the living particles.
        /// </summary>
        public int particleCount => 0;

        public void Play() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
        public void Emit(int count) { }
        public void Emit(EmitParams emitParams, int count) { }

        // A copied system gets its own modules.
        internal override Object Duplicate()
        {
            var ps = (ParticleSystem)base.Duplicate();
            ps.main = main.Copy(); ps.emission = emission.Copy(); ps.shape = shape.Copy();
            ps.velocityOverLifetime = velocityOverLifetime.Copy(); ps.colorOverLifetime = colorOverLifetime.Copy();
            ps.sizeOverLifetime = sizeOverLifetime.Copy(); ps.rotationOverLifetime = rotationOverLifetime.Copy();
            ps.noise = noise.Copy();
            return ps;
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }

    public class ParticleSystemForceField : Component
    {
        public ParticleSystemForceFieldShape shape { get; set; }
        public float startRange { get; set; }
        public float endRange { get; set; } = 2f;
        public ParticleSystem.MinMaxCurve directionX { get; set; }
        public ParticleSystem.MinMaxCurve directionY { get; set; }
        public ParticleSystem.MinMaxCurve directionZ { get; set; }
        public ParticleSystem.MinMaxCurve gravity { get; set; }
        public float gravityFocus { get; set; }
        public ParticleSystem.MinMaxCurve rotationSpeed { get; set; }
        public ParticleSystem.MinMaxCurve rotationAttraction { get; set; }
        public ParticleSystem.MinMaxCurve drag { get; set; }
        public bool multiplyDragByParticleSize { get; set; }
        public bool multiplyDragByParticleVelocity { get; set; }
    }
}
