/*
 * Builds a random initial wave spectrum on the CPU once, normalizes it and uploads it to a GPU
 * buffer, then animates it on the GPU in Update. Each Update runs three compute kernels in a fixed
 * order: Spectrum reads _h0 and writes _spec, the row pass works on _spec, and the column pass
 * writes into the render texture, after which its mips are rebuilt. _spec is overwritten on every
 * call. Instances come only from TryCreate, which returns null instead of throwing. Dispose
 * releases both buffers and destroys the texture, after which Update does nothing.
 */
using System;
using UnityEngine;

namespace AlleTo.World
{
    /// <summary>
    /// GPU spectral FFT ocean: a compute shader animates a fixed initial spectrum and writes
    /// the result into a mip-mapped ARGBHalf texture, with mips regenerated on every Update.
    /// </summary>
    internal sealed class OceanFFT : IDisposable
    {
        public const string ComputeResource = "AlleToWater/OceanFFT";
        static readonly int H0Id = Shader.PropertyToID("_H0"), SpecId = Shader.PropertyToID("_Spec"),
            OutId = Shader.PropertyToID("_Out"), NId = Shader.PropertyToID("_N"), PatchId = Shader.PropertyToID("_Patch"),
            TimeId = Shader.PropertyToID("_Time"), Omega0Id = Shader.PropertyToID("_Omega0"), WindId = Shader.PropertyToID("_Wind");

        readonly ComputeShader _cs;
        readonly int _n;
        readonly ComputeBuffer _h0;
        readonly ComputeBuffer _spec;
        readonly int _kSpectrum, _kRows, _kCols;

        public RenderTexture Texture { get; private set; }
        public int Size => _n;
        /// <summary>World length of the FFT patch.</summary>
        public float Patch { get; }

        OceanFFT(ComputeShader cs, int n, float patch)
        {
            _cs = cs; _n = n; Patch = patch;
            _kSpectrum = cs.FindKernel("Spectrum");
            // Any n other than 256 selects the 128 kernels; TryCreate has already limited n to 128
            // or 256.
            _kRows = cs.FindKernel(n == 256 ? "FFTRows256" : "FFTRows128");
            _kCols = cs.FindKernel(n == 256 ? "FFTCols256" : "FFTCols128");
            // The 16-byte stride is four floats, which matches the Vector4 elements produced by
            // BuildSpectrum.
            _h0 = new ComputeBuffer(n * n, 16); // float4
            _h0.SetData(BuildSpectrum(n, patch));
            _spec = new ComputeBuffer(n * n, 16);
            var rt = new RenderTexture(n, n, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
            rt.name = "AlleTo_OceanFFT"; rt.enableRandomWrite = true;
            // Mips are not generated automatically because the texture is filled by a compute
            // write, so Update calls GenerateMips itself after the last dispatch.
            rt.useMipMap = true; rt.autoGenerateMips = false;
            rt.wrapMode = TextureWrapMode.Repeat; rt.filterMode = FilterMode.Trilinear; rt.anisoLevel = 4;
            Texture = rt; Texture.Create();
        }

        /// <summary>
        /// Creates the FFT or returns null if the compute shader is unavailable or the size
        /// is not supported.
        /// </summary>
        public static OceanFFT TryCreate(ComputeShader cs, int n, float patch)
        {
            // Returns null when the shader is missing, the platform lacks compute support, or n is
            // any size other than 128 or 256.
            if (cs == null || !SystemInfo.supportsComputeShaders || (n != 128 && n != 256)) return null;
            try
            {
                return new OceanFFT(cs, n, patch);
            }
            catch (Exception e)
            {
                // Failures such as a kernel name missing from the shader are logged and turned
                // into a null result.
                Debug.LogWarning("[AlleTo.World] Ocean FFT unavailable: " + e.Message);
                return null;
            }
        }

        static Vector4[] BuildSpectrum(int n, float patch)
        {
            // The fixed seed makes every construction produce the same spectrum for the same n and
            // patch.
            var rnd = new System.Random(20261002);
            var hr = new float[n * n]; var hi = new float[n * n];
            const float minWavelengthCells = 0.7f;
            // This is the shortest wavelength kept. For example, patch 256 and n 256 give 0.7
            // world units, and the exp(-k2*lmin^2) term below damps waves near that scale.
            float lmin = patch / n * minWavelengthCells;
            double acc = 0;
            for (int z = 0; z < n; z++)
                for (int x = 0; x < n; x++)
                {
                    // Maps grid indices to signed FFT frequencies. With n = 128, x = 64 becomes
                    // -64 and x = 127 becomes -1.
                    int ix = x < n / 2 ? x : x - n, iz = z < n / 2 ? z : z - n;
                    float kx = ix * 2f * Mathf.PI / patch, kz = iz * 2f * Mathf.PI / patch;
                    float k2 = kx * kx + kz * kz;
                    int i = z * n + x;
                    // Skips the zero frequency, which avoids dividing by zero in 1/(k2*k2) and
                    // leaves that cell at zero height.
                    if (k2 < 1e-10f) continue;
                    // The first exponential suppresses very long waves where k is small. The 1/k^4
                    // term and the lmin exponential shape the rest of the spectrum.
                    float amp = Mathf.Sqrt(Mathf.Exp(-1f / (k2 * 5f * 5f)) / (k2 * k2)
                        * Mathf.Exp(-k2 * lmin * lmin) * 0.5f);
                    hr[i] = Gauss(rnd) * amp;
                    hi[i] = Gauss(rnd) * amp;
                    // Accumulates the sum of k2 times the squared magnitude. Scaling by
                    // 1/sqrt(acc) makes this sum exactly 1 after normalization.
                    acc += k2 * (hr[i] * hr[i] + hi[i] * hi[i]); // second moment ~ RMS slope
                }
            // Deterministic unit-slope normalization.
            float norm = acc > 0 ? (float)(1.0 / Math.Sqrt(acc)) : 0f;
            var h0 = new Vector4[n * n];
            for (int z = 0; z < n; z++)
                for (int x = 0; x < n; x++)
                {
                    // j indexes the mirrored frequency -k. For x = 1 and z = 0, j = n - 1, and
                    // cell 0 maps to itself. Each texel packs h0(k) in xy and h0(-k) in zw.
                    int i = z * n + x, j = ((n - z) % n) * n + (n - x) % n;
                    h0[i] = new Vector4(hr[i] * norm, hi[i] * norm, hr[j] * norm, hi[j] * norm);
                }
            return h0;
        }

        static float Gauss(System.Random r)
        {
            // Subtracting from 1 keeps u1 in (0, 1], so Log never receives zero.
            double u1 = 1.0 - r.NextDouble(), u2 = r.NextDouble();
            return (float)(Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2));
        }

        public void Update(float time, Vector2 windDir, float amplitude)
        {
            if (Texture == null) return;
            // A render texture can lose its GPU storage, so it is recreated before the kernels
            // write to it.
            if (!Texture.IsCreated()) Texture.Create();
            _cs.SetInt(NId, _n);
            _cs.SetFloat(PatchId, Patch);
            _cs.SetFloat(TimeId, time);
            _cs.SetFloat(Omega0Id, OceanWaves.Omega0);
            // Wind direction goes in xy and amplitude in z of one vector.
            _cs.SetVector(WindId, new Vector4(windDir.x, windDir.y, amplitude, 0));
            _cs.SetBuffer(_kSpectrum, H0Id, _h0);
            _cs.SetBuffer(_kSpectrum, SpecId, _spec);
            // Launches n/8 thread groups per axis, for example 16 by 16 groups when n is 128.
            _cs.Dispatch(_kSpectrum, _n / 8, _n / 8, 1);

            _cs.SetBuffer(_kRows, SpecId, _spec);
            // Launches one group per row of the grid.
            _cs.Dispatch(_kRows, _n, 1, 1);
            _cs.SetBuffer(_kCols, SpecId, _spec);
            _cs.SetTexture(_kCols, OutId, Texture);
            _cs.Dispatch(_kCols, _n, 1, 1);
            Texture.GenerateMips();
        }

        public void Dispose()
        {
            _h0?.Release();
            _spec?.Release();
            // Setting Texture to null makes any later Update return immediately.
            if (Texture != null) { Texture.Release(); UnityEngine.Object.Destroy(Texture); Texture = null; }
        }
    }
}
