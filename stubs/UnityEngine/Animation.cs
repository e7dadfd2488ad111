// Stands in for Unity's animation and particles: they keep their values and animate or emit nothing.

namespace UnityEngine;

public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

public enum HumanBodyBones
{
    Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
    LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
    LeftToes, RightToes, Jaw, RightThumbProximal, RightIndexProximal, RightMiddleProximal, RightLittleProximal,
    RightLittleDistal, UpperChest, LastBone
}

public sealed class Avatar : Object
{
    /// <summary>
    /// Both values are fixed at false here, so no avatar counts as humanoid or valid. Unity reports
    /// both from the avatar asset.
    /// </summary>
    public bool isHuman => false;
    public bool isValid => false;
}

public sealed class Animator : Behaviour
{
    public Avatar avatar { get; set; }
    public bool applyRootMotion { get; set; }
    public AnimatorCullingMode cullingMode { get; set; }
    /// <summary>
    /// This stub always gives null. Unity gives null only for a non-humanoid avatar or an unmapped
    /// bone, and otherwise gives the bone's transform.
    /// </summary>
    public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
}

public sealed class AnimationClip : Object
{
    /// <summary>
    /// Length is fixed at 0 and SampleAnimation leaves the object as it is. Unity gives the clip's
    /// length in seconds and poses the object as the clip stands at that time.
    /// </summary>
    public float length => 0f;
    public bool legacy { get; set; }
    public void SampleAnimation(GameObject go, float time) { }
}

public struct Keyframe
{
    public float time, value;
    public Keyframe(float time, float value) { this.time = time; this.value = value; }
}

public sealed class AnimationCurve
{
    public Keyframe[] keys { get; set; }
    public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
        new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    /// <summary>
    /// This builds the same two-key curve as Linear, because these keyframes hold no tangents.
    /// Unity's EaseInOut sets flat tangents at both ends, so its curve eases where Linear's runs
    /// straight.
    /// </summary>
    public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
        new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
}

public struct GradientColorKey
{
    public Color color;
    public float time;
    public GradientColorKey(Color col, float time) { color = col; this.time = time; }
}

public struct GradientAlphaKey
{
    public float alpha, time;
    public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
}

public sealed class Gradient
{
    public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
    public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];
    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
}

public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
public enum ParticleSystemSimulationSpace { Local, World, Custom }
public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }

public sealed class ParticleSystemRenderer : Renderer
{
    public ParticleSystemRenderMode renderMode { get; set; }
    public float velocityScale { get; set; }
    public float lengthScale { get; set; } = 2f;
    public Mesh mesh { get; set; }
}

[RequireComponent(typeof(ParticleSystemRenderer))]
public sealed class ParticleSystem : Component
{
    public struct MinMaxCurve
    {
        public float constantMin, constantMax, curveMultiplier;
        public AnimationCurve curve;
        public MinMaxCurve(float constant) : this() { constantMin = constantMax = constant; }
        public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; }
        public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { curveMultiplier = multiplier; this.curve = curve; }
        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }

    public struct MinMaxGradient
    {
        public Gradient gradient;
        public MinMaxGradient(Gradient gradient) { this.gradient = gradient; }
    }

    public struct EmitParams
    {
        public Vector3 position { get; set; }
        public Vector3 velocity { get; set; }
        public float startSize { get; set; }
        public float startLifetime { get; set; }
        public Color32 startColor { get; set; }
        public float rotation { get; set; }
        public Vector3 rotation3D { get; set; }
        public Vector3 angularVelocity3D { get; set; }
    }

    public sealed class MainModule
    {
        public bool loop { get; set; } = true;
        public bool playOnAwake { get; set; } = true;
        public MinMaxCurve startLifetime { get; set; } = 5f;
        public MinMaxCurve startSpeed { get; set; } = 5f;
        public MinMaxCurve startSize { get; set; } = 1f;
        public MinMaxCurve gravityModifier { get; set; }
        public ParticleSystemSimulationSpace simulationSpace { get; set; }
        public int maxParticles { get; set; } = 1000;
    }

    public sealed class EmissionModule
    {
        public bool enabled { get; set; } = true;
        public MinMaxCurve rateOverTime { get; set; } = 10f;
    }

    public sealed class ShapeModule
    {
        public bool enabled { get; set; } = true;
        public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
        public float radius { get; set; } = 1f;
        public float angle { get; set; } = 25f;
        public Vector3 rotation { get; set; }
    }

    public sealed class ColorOverLifetimeModule
    {
        public bool enabled { get; set; }
        public MinMaxGradient color { get; set; }
    }

    public sealed class SizeOverLifetimeModule
    {
        public bool enabled { get; set; }
        public MinMaxCurve size { get; set; }
    }

    public sealed class LimitVelocityOverLifetimeModule
    {
        public bool enabled { get; set; }
        public MinMaxCurve drag { get; set; }
        public bool multiplyDragByParticleSize { get; set; } = true;
    }

    public MainModule main { get; } = new MainModule();
    public EmissionModule emission { get; } = new EmissionModule();
    public ShapeModule shape { get; } = new ShapeModule();
    public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
    public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
    public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new LimitVelocityOverLifetimeModule();
    public bool isPlaying { get; private set; }

    /// <summary>
    /// Play and Stop only set isPlaying, Stop ignores both arguments, and Emit does nothing. Unity
    /// simulates and draws particles and starts a system that has playOnAwake set without any Play
    /// call. Here isPlaying stays false until Play is called.
    /// </summary>
    public void Play() => isPlaying = true;
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) => isPlaying = false;
    public void Emit(EmitParams emitParams, int count) { }
}
