// Stands in for Unity's renderers, lights, probes, render textures, compute and the rendering
// settings: they keep their values and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
public enum LightType { Spot, Directional, Point }
public enum LightShadows { None, Hard, Soft }
public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, RGHalf = 13, RHalf = 15 }
public enum RenderTextureReadWrite { Default, Linear, sRGB }

public class Renderer : Component
{
    private Material[] _materials = new Material[1];
    public bool enabled { get; set; } = true;
    public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; } }
    public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
    public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
    public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
    public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
    public bool allowOcclusionWhenDynamic { get; set; } = true;
    internal MaterialPropertyBlock Block;
    /// <summary>
    /// Keeps the block object itself, so later changes to that block still reach this renderer,
    /// while Unity copies the block's values into the renderer when this is called.
    /// </summary>
    public void SetPropertyBlock(MaterialPropertyBlock properties) => Block = properties;
}

public sealed class MeshRenderer : Renderer { }

public sealed class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
    public Transform[] bones { get; set; } = new Transform[0];
    public Transform rootBone { get; set; }
    public Bounds localBounds { get; set; }
    public bool updateWhenOffscreen { get; set; }
}

public sealed class LineRenderer : Renderer
{
    private Vector3[] _positions = new Vector3[2];
    public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, value); }
    public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    public bool useWorldSpace { get; set; } = true;
    public float widthMultiplier { get; set; } = 1f;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public int numCapVertices { get; set; }
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public sealed class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public LightShadows shadows { get; set; }
    public float shadowStrength { get; set; } = 1f;
    public LightRenderMode renderMode { get; set; }
    public int cullingMask { get; set; } = -1;
}

public sealed class ReflectionProbe : Behaviour
{
    public ReflectionProbeMode mode { get; set; }
    public ReflectionProbeRefreshMode refreshMode { get; set; }
    public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; }
    public ReflectionProbeClearFlags clearFlags { get; set; }
    public Vector3 size { get; set; }
    public Vector3 center { get; set; }
    public bool boxProjection { get; set; }
    public int importance { get; set; }
    public int cullingMask { get; set; }
    public int resolution { get; set; }
    public bool hdr { get; set; }
    public float shadowDistance { get; set; }
    public float nearClipPlane { get; set; }
    public float farClipPlane { get; set; }
    public float intensity { get; set; }
    /// <summary>
    /// Renders nothing and always returns 0, where Unity starts a render of the probe and returns
    /// an ID for it.
    /// </summary>
    public int RenderProbe() => 0;
}

public sealed class MaterialPropertyBlock
{
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    public void Clear() => _values.Clear();
    public void SetFloat(int id, float v) => _values[id] = v;
    public void SetFloat(string name, float v) => _values[Shader.PropertyToID(name)] = v;
    public void SetColor(int id, Color v) => _values[id] = v;
    public void SetColor(string name, Color v) => _values[Shader.PropertyToID(name)] = v;
    public void SetVector(int id, Vector4 v) => _values[id] = v;
    public void SetVector(string name, Vector4 v) => _values[Shader.PropertyToID(name)] = v;
}

public struct RenderParams
{
    public RenderParams(Material mat) : this() { material = mat; layer = 0; }
    public Material material;
    public MaterialPropertyBlock matProps;
    public int layer;
    public ShadowCastingMode shadowCastingMode;
    public bool receiveShadows;
    public LightProbeUsage lightProbeUsage;
    public ReflectionProbeUsage reflectionProbeUsage;
    public Bounds worldBounds;
}

public struct RenderBuffer { }

public sealed class RenderTexture : Texture
{
    /// <summary>
    /// depth and readWrite are dropped here, while Unity's texture keeps its depth buffer size and
    /// read-write mode.
    /// </summary>
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
    {
        this.width = width;
        this.height = height;
        this.format = format;
    }

    public RenderTextureFormat format { get; }
    public static RenderTexture active { get; set; }
    public int antiAliasing { get; set; } = 1;
    public bool useMipMap { get; set; }
    public bool autoGenerateMips { get; set; } = true;
    public bool enableRandomWrite { get; set; }
    public RenderBuffer depthBuffer => default;
    private bool _created;
    public bool Create() => _created = true;
    public bool IsCreated() => _created;
    public void Release() => _created = false;
    public void GenerateMips() { }
}

public sealed class ComputeShader : Object
{
    /// <summary>
    /// Every name gives kernel 0 here, while Unity looks the kernel up by name in the shader.
    /// </summary>
    public int FindKernel(string name) => 0;
    public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer) { }
    public void SetTexture(int kernelIndex, int nameID, Texture texture) { }
    public void SetFloat(int nameID, float val) { }
    public void SetInt(int nameID, int val) { }
    public void SetVector(int nameID, Vector4 val) { }
    public void Dispatch(int kernelIndex, int x, int y, int z) { }
}

public sealed class ComputeBuffer : IDisposable
{
    public ComputeBuffer(int count, int stride) { this.count = count; this.stride = stride; }
    public int count { get; }
    public int stride { get; }
    public void SetData(Array data) { }
    public void Release() { }
    public void Dispose() { }
}

public static class Graphics
{
    public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged { }
    public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, List<T> instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged { }
    public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
}

public static class RenderSettings
{
    public static Light sun { get; set; }
    public static Material skybox { get; set; }
    public static bool fog { get; set; }
    public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
    public static float fogDensity { get; set; } = 0.01f;
    public static Color fogColor { get; set; } = Color.gray;
    public static AmbientMode ambientMode { get; set; }
    public static Color ambientSkyColor { get; set; }
    public static Color ambientEquatorColor { get; set; }
    public static Color ambientGroundColor { get; set; }
    public static float ambientIntensity { get; set; } = 1f;
    public static float reflectionIntensity { get; set; } = 1f;
}

public static class QualitySettings
{
    private static int _level = 2;
    public static int vSyncCount { get; set; } = 1;
    // The project's quality levels, in the order its graphics options name them.
    public static string[] names => new[] { "Low", "Medium", "High", "Ultra" };
    /// <summary>
    /// The level starts at 2, High in names, and SetQualityLevel only stores the index, while Unity
    /// starts at the project's default level and applies that level's settings.
    /// </summary>
    public static int GetQualityLevel() => _level;
    public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => _level = index;
    /// <summary>
    /// Always Linear, whatever the project setting that Unity would report.
    /// </summary>
    public static ColorSpace activeColorSpace => ColorSpace.Linear;
}

public static class SystemInfo
{
    /// <summary>
    /// Always false, while Unity reports what the graphics device supports.
    /// </summary>
    public static bool supportsComputeShaders => false;
}

public static class DynamicGI
{
    public static void UpdateEnvironment() { }
}

public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

public static class GeometryUtility
{
    public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
    {
        // Six planes of the camera's view frustum, normals pointing inwards.
        var t = camera.transform;
        Vector3 p = t.position, f = t.forward, r = t.right, u = t.up;
        var halfV = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        var halfH = halfV * camera.aspect;
        planes[0] = new Plane(Vector3.Cross(u, f + r * halfH), p);
        planes[1] = new Plane(Vector3.Cross(f - r * halfH, u), p);
        planes[2] = new Plane(Vector3.Cross(f + u * halfV, r), p);
        planes[3] = new Plane(Vector3.Cross(r, f - u * halfV), p);
        planes[4] = new Plane(f, p + f * camera.nearClipPlane);
        planes[5] = new Plane(-f, p + f * camera.farClipPlane);
    }

    public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
    {
        foreach (var pl in planes)
        {
            var e = bounds.extents;
            var r = e.x * Math.Abs(pl.normal.x) + e.y * Math.Abs(pl.normal.y) + e.z * Math.Abs(pl.normal.z);
            if (pl.GetDistanceToPoint(bounds.center) < -r) return false;
        }
        return true;
    }
}

public static class ColorUtility
{
    public static string ToHtmlStringRGB(Color color)
    {
        Color32 c = color;
        return $"{c.r:X2}{c.g:X2}{c.b:X2}";
    }
}

/// <summary>
/// CaptureScreenshot writes its file at once during the call, while Unity writes the screenshot
/// later, once the frame has been rendered.
/// </summary>
public static class ScreenCapture
{
    // Nothing is drawn, so the capture is a blank image of the screen's size.
    public static void CaptureScreenshot(string filename) =>
        System.IO.File.WriteAllBytes(filename, new Texture2D(Screen.width, Screen.height).EncodeToPNG());
}

public static class Resources
{
    // The project's art is not here: a load finds nothing and the callers take their fallbacks,
    // except for the assets whose callers have none, which get a blank placeholder.
    private static readonly HashSet<string> Placeholders = new HashSet<string>
    {
        "AlleToMaterials/PineTrunk", "AlleToMaterials/PineNeedles", "AlleToAnimals/boar",
    };
    // The boar model's bones that AnimalAvatar moves (its legs and head), with no mesh.
    private static GameObject _boar;

    public static T Load<T>(string path) where T : Object
    {
        if (!Placeholders.Contains(path)) return null;
        // Each call makes a new Material, while Unity hands back the same loaded asset for the
        // same path; the boar below is built once and shared.
        if (typeof(T) == typeof(Material)) return (T)(Object)new Material(Shader.Find(path)) { name = System.IO.Path.GetFileName(path) };
        if (typeof(T) == typeof(GameObject) && _boar == null)
        {
            _boar = new GameObject("boar");
            foreach (var bone in new[] { "head", "body.001_L", "body.001_R", "body_L", "body_R", "body.001_L.001", "body.001_R.001", "body_L.001", "body_R.001" })
                new GameObject(bone).transform.SetParent(_boar.transform, false);
        }
        if (typeof(T) == typeof(GameObject)) return (T)(Object)_boar;
        return null;
    }
    public static T[] LoadAll<T>(string path) where T : Object => new T[0];
    public static T GetBuiltinResource<T>(string path) where T : Object
    {
        if (typeof(T) == typeof(Font)) return (T)(Object)new Font(path);
        if (typeof(T) == typeof(Shader)) return (T)(Object)Shader.Find(path);
        return null;
    }
}
