// Stands in for Unity's Camera: keeps its values; renders nothing.
using System.Linq;

namespace UnityEngine;

public sealed class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
    public float depth { get; set; }
    public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
    public RenderTexture targetTexture { get; set; }
    public bool allowHDR { get; set; } = true;
    public bool allowMSAA { get; set; } = true;
    public bool useOcclusionCulling { get; set; } = true;
    public void Render() { }
    public Color backgroundColor { get; set; }
    public int cullingMask { get; set; } = -1;
    public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;
    /// <summary>
    /// Always the screen's size; Unity uses targetTexture's size when one is set.
    /// </summary>
    public int pixelWidth => Screen.width;
    public int pixelHeight => Screen.height;

    public static Camera main => allCameras.FirstOrDefault(c => c.tag == "MainCamera") ?? allCameras.FirstOrDefault();
    public static Camera[] allCameras => FindObjectsByType<Camera>().Where(c => c.enabled).ToArray();
    public static int allCamerasCount => allCameras.Length;
}
