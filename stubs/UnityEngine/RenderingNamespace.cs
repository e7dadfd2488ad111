// Stands in for Unity's UnityEngine.Rendering namespace: settings, command buffers and render
// requests that keep their values and draw nothing.
using System;

namespace UnityEngine.Rendering;

public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
public enum IndexFormat { UInt16, UInt32 }
public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
public enum ReflectionProbeMode { Baked, Realtime, Custom }
public enum ReflectionProbeRefreshMode { OnAwake, EveryFrame, ViaScripting }
public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce, IndividualFaces, NoTimeSlicing }
public enum ReflectionProbeClearFlags { Skybox = 1, SolidColor = 2 }

public sealed class CommandBuffer : IDisposable
{
    public string name { get; set; }
    public void Clear() { }
    public void SetRenderTarget(RenderTargetIdentifier rt) { }
    public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth) { }
    public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount, MaterialPropertyBlock properties) { }
    public void Release() { }
    public void Dispose() { }
}

public struct RenderTargetIdentifier
{
    /// <summary>
    /// Every texture and buffer converts to the same default identifier, while Unity's identifier
    /// names the texture or buffer given.
    /// </summary>
    public static implicit operator RenderTargetIdentifier(RenderTexture tex) => default;
    public static implicit operator RenderTargetIdentifier(RenderBuffer buf) => default;
}

// Ambient light probe: nothing is lit, so it evaluates to black.
public struct SphericalHarmonicsL2
{
    public void AddDirectionalLight(Vector3 direction, Color color, float intensity) { }
    public void Evaluate(Vector3[] directions, Color[] results) { for (var i = 0; i < results.Length; i++) results[i] = Color.black; }
    public static SphericalHarmonicsL2 operator *(SphericalHarmonicsL2 lhs, float rhs) => lhs;
}

public abstract class RenderPipeline
{
    public class StandardRequest { public RenderTexture destination; }
    /// <summary>
    /// Always false, so no render request counts as supported.
    /// </summary>
    public static bool SupportsRenderRequest<T>(Camera camera, T data) => false;
    public static void SubmitRenderRequest<T>(Camera camera, T data) { }
}

public abstract class RenderPipelineAsset : Object { }

public static class GraphicsSettings
{
    public static RenderPipelineAsset currentRenderPipeline => null;
}

public struct AsyncGPUReadbackRequest
{
    public void WaitForCompletion() { }
}

public static class AsyncGPUReadback
{
    /// <summary>
    /// Returns a default request and never calls callback, while Unity calls it when the readback
    /// finishes.
    /// </summary>
    public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth, Action<AsyncGPUReadbackRequest> callback) => default;
}
