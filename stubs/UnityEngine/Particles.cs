// A plain stand-in of the Unity engine's particle systems: modules hold their settings; nothing is drawn.
using System.Collections.Generic;
namespace UnityEngine
{
    // Adding a ParticleSystem adds its renderer too.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        readonly List<Particle> particles = new List<Particle>();
        /// <summary>
        /// A fixed seed gives the same random start values on every run, unlike Unity, where each
        /// system picks its own seed by default.
        /// </summary>
        readonly System.Random random = new System.Random(1);
        // A new system plays at once, since main.playOnAwake starts true.
        bool playing = true, paused, emitting = true;
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public TextureSheetAnimationModule textureSheetAnimation { get; } = new TextureSheetAnimationModule();
        public bool isPlaying => playing;
        public bool isPaused => paused;
        public bool isEmitting => playing && emitting;
        /// <summary>
        /// withChildren is ignored in this stub; in Unity it also plays, pauses or stops the child
        /// systems.
        /// </summary>
        public void Play(bool withChildren = true) { playing = emitting = true; paused = false; }
        public void Pause(bool withChildren = true) { playing = false; paused = true; }
        // The system stays alive while particles are left, unless they are cleared.
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particles.Clear();
            if (particles.Count == 0) playing = paused = false;
        }
        public void Clear(bool withChildren = true) => particles.Clear();
        // Ages and moves the particles by t seconds (scaled by main.simulationSpeed), then leaves the system paused.
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            // Restarting here only clears the particles, and nothing is emitted during t. In
            // Unity, Simulate with restart runs emission from the start. Only lifetime, velocity
            // and simulationSpeed act here; the other modules and gravity are left out.
            if (restart) particles.Clear();
            t *= main.simulationSpeed;
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i];
                p.remainingLifetime -= t;
                if (p.remainingLifetime <= 0) { particles.RemoveAt(i); continue; }
                p.position += p.velocity * t;
                particles[i] = p;
            }
            playing = false; paused = true;
        }
        // Values left unset in emitParams come from the main module; at most main.maxParticles are kept.
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && particles.Count < main.maxParticles; i++)
            {
                float life = emitParams.hasLifetime ? emitParams.startLifetime : main.startLifetime.Evaluate(0, (float)random.NextDouble());
                // Velocity is zero when emitParams sets none, and start speed and the shape module
                // are not used. Unity takes an unset velocity from them.
                particles.Add(new Particle
                {
                    position = emitParams.hasPosition ? emitParams.position : main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero,
                    velocity = emitParams.velocity,
                    startSize = emitParams.hasSize ? emitParams.startSize : main.startSize.Evaluate(0, (float)random.NextDouble()),
                    startColor = emitParams.hasColor ? emitParams.startColor : (Color32)main.startColor.Evaluate(0),
                    startLifetime = life, remainingLifetime = life, rotation = emitParams.rotation,
                });
            }
        }
        // Replaces the live particles with the first size entries of the array (all of them when size is negative).
        public void SetParticles(Particle[] particles, int size = -1)
        {
            this.particles.Clear();
            for (int i = 0; i < (size < 0 ? particles.Length : size) && i < main.maxParticles; i++) this.particles.Add(particles[i]);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public float rotation { get; set; }
        }
        public struct EmitParams
        {
            internal bool hasPosition, hasColor, hasSize, hasLifetime;
            Vector3 p; Color32 c; float s, l;
            public Vector3 position { get => p; set { p = value; hasPosition = true; } }
            public Vector3 velocity { get; set; }
            public Color32 startColor { get => c; set { c = value; hasColor = true; } }
            public float startSize { get => s; set { s = value; hasSize = true; } }
            public float startLifetime { get => l; set { l = value; hasLifetime = true; } }
            public float rotation { get; set; }
        }
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this() { constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public float Evaluate(float time, float lerpFactor) => mode switch
            {
                ParticleSystemCurveMode.TwoConstants => constantMin + (constantMax - constantMin) * lerpFactor,
                ParticleSystemCurveMode.Curve => curve.Evaluate(time) * curveMultiplier,
                _ => constantMax,
            };
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }
            public Color color { get; set; }
            public Gradient gradient { get; set; }
            public Color Evaluate(float time) => gradient != null ? gradient.Evaluate(time) : color;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
        // The modules are views of the system's settings: a copy writes through, as in the engine.
        public sealed class MainModule
        {
            internal MainModule() { }
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public float simulationSpeed { get; set; } = 1;
            public MinMaxCurve startLifetime { get; set; } = 5;
            public MinMaxCurve startSpeed { get; set; } = 5;
            public MinMaxCurve startSize { get; set; } = 1;
            public MinMaxGradient startColor { get; set; } = new Color(1, 1, 1, 1);
            public MinMaxCurve gravityModifier { get; set; }
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemCullingMode cullingMode { get; set; }
        }
        public sealed class EmissionModule
        {
            internal EmissionModule() { }
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10;
        }
        public sealed class ShapeModule
        {
            internal ShapeModule() { }
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public Vector3 scale { get; set; } = new Vector3(1, 1, 1);
        }
        public sealed class VelocityOverLifetimeModule
        {
            internal VelocityOverLifetimeModule() { }
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }
        public sealed class ColorOverLifetimeModule
        {
            internal ColorOverLifetimeModule() { }
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = new Gradient();
        }
        public sealed class SizeOverLifetimeModule
        {
            internal SizeOverLifetimeModule() { }
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1;
        }
        public sealed class TextureSheetAnimationModule
        {
            internal TextureSheetAnimationModule() { }
            public bool enabled { get; set; }
            public int numTilesX { get; set; } = 1;
            public int numTilesY { get; set; } = 1;
            public MinMaxCurve frameOverTime { get; set; } = new MinMaxCurve(1, AnimationCurve.Linear(0, 0, 1, 1));
        }
    }
    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2;
    }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10 }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
        public Color color;
        public float time;
    }
    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
        public float alpha;
        public float time;
    }
    // Blends linearly between keys, colour and alpha apart; outside the keys it holds the end values.
    public class Gradient
    {
        GradientColorKey[] colors = { new GradientColorKey(new Color(1, 1, 1, 1), 0), new GradientColorKey(new Color(1, 1, 1, 1), 1) };
        GradientAlphaKey[] alphas = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])colors.Clone(); set => SetKeys(value, alphas); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphas.Clone(); set => SetKeys(colors, value); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            colors = (GradientColorKey[])colorKeys.Clone(); System.Array.Sort(colors, (a, b) => a.time.CompareTo(b.time));
            alphas = (GradientAlphaKey[])alphaKeys.Clone(); System.Array.Sort(alphas, (a, b) => a.time.CompareTo(b.time));
        }
        public Color Evaluate(float time)
        {
            int i = Segment(colors.Length, k => colors[k].time, time, out float f), j = Segment(alphas.Length, k => alphas[k].time, time, out float g);
            Color c = Color.Lerp(colors[i].color, colors[System.Math.Min(i + 1, colors.Length - 1)].color, f);
            float a = alphas[j].alpha + (alphas[System.Math.Min(j + 1, alphas.Length - 1)].alpha - alphas[j].alpha) * g;
            return new Color(c.r, c.g, c.b, a);
        }
        // The key at or before t (the first key before them all), and how far t lies towards the next one.
        static int Segment(int n, System.Func<int, float> time, float t, out float f)
        {
            int i = 0;
            while (i < n - 1 && time(i + 1) <= t) i++;
            f = i < n - 1 && t > time(i) ? (t - time(i)) / (time(i + 1) - time(i)) : 0;
            return i;
        }
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0, 0) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }
    // Evaluates as a Hermite spline through the keys with their tangents; outside the keys it holds the end values.
    public class AnimationCurve
    {
        readonly Keyframe[] frames;
        public AnimationCurve(params Keyframe[] keys) { frames = (Keyframe[])keys.Clone(); System.Array.Sort(frames, (a, b) => a.time.CompareTo(b.time)); }
        public Keyframe[] keys => (Keyframe[])frames.Clone();
        public int length => frames.Length;
        public float Evaluate(float time)
        {
            if (frames.Length == 0) return 0;
            if (time <= frames[0].time) return frames[0].value;
            int i = 0;
            while (i < frames.Length - 1 && frames[i + 1].time <= time) i++;
            if (i == frames.Length - 1) return frames[i].value;
            Keyframe a = frames[i], b = frames[i + 1];
            float dt = b.time - a.time, s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (3 * s2 - 2 * s3) * b.value + (s3 - s2) * dt * b.inTangent;
        }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0, slope), new Keyframe(timeEnd, valueEnd, slope, 0));
        }
    }
}
