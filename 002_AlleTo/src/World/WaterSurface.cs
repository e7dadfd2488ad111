using System.Collections.Generic;
using AlleTo.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlleTo.World
{
    /// <summary>
    /// The sea: a flat grid at sea level that follows the focus in whole cells (so its vertices
    /// never swim), displaced in the water shader by the Gerstner octaves of
    /// <see cref="OceanWaves"/> and, where compute shaders exist, detailed by the
    /// <see cref="OceanFFT"/> texture.
    /// </summary>
    internal sealed class WaterSurface
    {
        /// <summary>Cells per side of the grid and their size; the sheet spans 2 km.</summary>
        private const int Cells = 160;
        private const float CellSize = 12.5f;
        private const int FftSize = 256;
        private const float FftPatch = 64f;

        private static readonly int WaveAId = Shader.PropertyToID("_WaveA");
        private static readonly int WaveBId = Shader.PropertyToID("_WaveB");
        private static readonly int WaterTimeId = Shader.PropertyToID("_WaterTime");
        private static readonly int SeaLevelId = Shader.PropertyToID("_SeaLevel");
        private static readonly int FftTexId = Shader.PropertyToID("_OceanFFT");
        private static readonly int FftPatchId = Shader.PropertyToID("_OceanFFTPatch");

        private readonly Transform _surface;
        private readonly Material _water;
        private readonly float _seaLevel;
        private readonly OceanWaves _waves = new OceanWaves();
        private readonly OceanFFT _fft;
        private float _lastTime = -1f;

        public WaterSurface(Transform root, WorldData data, TerrainSampler terrain, Material water, List<Object> owned)
        {
            _water = water;
            _seaLevel = terrain.SeaLevel;
            EnvironmentState.SeaLevel = data.seaLevel;

            var pos = new Vector3[(Cells + 1) * (Cells + 1)];
            var idx = new int[Cells * Cells * 6];
            float half = Cells * CellSize * 0.5f;
            for (int j = 0, k = 0; j <= Cells; j++)
                for (int i = 0; i <= Cells; i++, k++)
                    pos[k] = new Vector3(i * CellSize - half, 0f, j * CellSize - half);
            for (int j = 0, t = 0; j < Cells; j++)
                for (int i = 0; i < Cells; i++)
                {
                    int a = j * (Cells + 1) + i, b = a + 1, c = a + Cells + 1, d = c + 1;
                    idx[t++] = a; idx[t++] = c; idx[t++] = b;
                    idx[t++] = b; idx[t++] = c; idx[t++] = d;
                }
            var mesh = new Mesh { name = "AlleTo sea", indexFormat = IndexFormat.UInt32 };
            mesh.vertices = pos;
            mesh.triangles = idx;
            mesh.RecalculateNormals();
            // The shader lifts vertices by up to the waves' summed amplitude, so the bounds are
            // grown by it to keep the crests from being culled.
            Bounds bounds = mesh.bounds;
            bounds.Expand(new Vector3(0f, _waves.MaxAmplitude * 2f + 2f, 0f));
            mesh.bounds = bounds;
            owned.Add(mesh);

            var go = new GameObject("Water");
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = water;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            _surface = go.transform;

            // Without compute shaders (or the shader asset) the FFT is null and the Gerstner
            // octaves carry the sea alone.
            _fft = OceanFFT.TryCreate(Resources.Load<ComputeShader>(OceanFFT.ComputeResource), FftSize, FftPatch);
            if (_fft != null) owned.Add(_fft.Texture);
            if (_water != null)
            {
                _water.SetFloat(SeaLevelId, _seaLevel);
                if (_fft != null) { _water.SetTexture(FftTexId, _fft.Texture); _water.SetFloat(FftPatchId, _fft.Patch); }
            }
        }

        /// <summary>
        /// Centres the sheet under the focus (Unity space), snapped to whole cells, and moves
        /// the waves on to the shared water clock and the current wind.
        /// </summary>
        public void Follow(Vector3 unityPosition)
        {
            float x = Mathf.Round(unityPosition.x / CellSize) * CellSize;
            float z = Mathf.Round(unityPosition.z / CellSize) * CellSize;
            _surface.position = new Vector3(x, _seaLevel, z);

            // The server's clock when known, so every client shows the same sea; wrapped at the
            // wave field's loop so the float keeps its precision.
            double clock = EnvironmentState.PhysicalWaterTimeSeconds;
            float time = (float)((double.IsNaN(clock) ? Time.time : clock) % OceanWaves.LoopSeconds);
            float dt = _lastTime < 0f ? 0f : Mathf.Max(0f, Time.time - _lastTime);
            _lastTime = Time.time;
            _waves.Update(EnvironmentState.WindDirection, EnvironmentState.WindStrength, EnvironmentState.WindGust, dt);
            _fft?.Update(time, EnvironmentState.WindDirection, 0.3f + EnvironmentState.WindStrength);
            if (_water == null) return;
            _water.SetVectorArray(WaveAId, _waves.A);
            _water.SetVectorArray(WaveBId, _waves.B);
            _water.SetFloat(WaterTimeId, time);
        }
    }
}
