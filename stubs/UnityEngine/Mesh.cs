// Stands in for Unity's Mesh: keeps its vertices, triangles and other channels; bounds are computed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Mesh : Object
{
    private Vector3[] _vertices = new Vector3[0];
    private Vector3[] _normals = new Vector3[0];
    private Vector4[] _tangents = new Vector4[0];
    private Color[] _colors = new Color[0];
    private readonly Vector4[][] _uvs = new Vector4[8][];
    private List<int[]> _submeshes = new List<int[]> { new int[0] };

    public IndexFormat indexFormat { get; set; }
    public bool isReadable => true;
    public Bounds bounds { get; set; }
    public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
    public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
    public int vertexCount => _vertices.Length;
    public int subMeshCount
    {
        get => _submeshes.Count;
        set { while (_submeshes.Count < value) _submeshes.Add(new int[0]); if (_submeshes.Count > value) _submeshes.RemoveRange(value, _submeshes.Count - value); }
    }

    public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
    public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
    public Vector4[] tangents { get => (Vector4[])_tangents.Clone(); set => _tangents = (Vector4[])value.Clone(); }
    public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = (Color[])value.Clone(); }
    public Vector2[] uv { get => Uv(0); set => SetUv(0, value.Select(v => (Vector4)v)); }
    public Vector2[] uv2 { get => Uv(1); set => SetUv(1, value.Select(v => (Vector4)v)); }
    public int[] triangles
    {
        get => _submeshes.SelectMany(s => s).ToArray();
        // Indices are not checked against the vertex count in this stub, while Unity logs an error
        // for triangles that reference missing vertices.
        set { _submeshes = new List<int[]> { (int[])value.Clone() }; RecalculateBounds(); }
    }

    private Vector2[] Uv(int ch) => _uvs[ch] == null ? new Vector2[0] : _uvs[ch].Select(v => (Vector2)v).ToArray();
    private void SetUv(int ch, IEnumerable<Vector4> v) => _uvs[ch] = v.ToArray();

    public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
    public void SetVertices(Vector3[] v) => vertices = v;
    public void SetNormals(List<Vector3> v) => _normals = v.ToArray();
    public void SetNormals(Vector3[] v) => normals = v;
    public void SetTangents(List<Vector4> v) => _tangents = v.ToArray();
    public void SetTangents(Vector4[] v) => tangents = v;
    public void SetColors(List<Color> v) => _colors = v.ToArray();
    public void SetColors(Color[] v) => colors = v;
    public void SetColors(List<Color32> v) => _colors = v.Select(c => (Color)c).ToArray();
    public void SetColors(Color32[] v) => _colors = v.Select(c => (Color)c).ToArray();
    public void SetUVs(int channel, List<Vector2> uvs) => SetUv(channel, uvs.Select(v => (Vector4)v));
    public void SetUVs(int channel, Vector2[] uvs) => SetUv(channel, uvs.Select(v => (Vector4)v));
    public void SetUVs(int channel, List<Vector3> uvs) => SetUv(channel, uvs.Select(v => (Vector4)v));
    public void SetUVs(int channel, Vector3[] uvs) => SetUv(channel, uvs.Select(v => (Vector4)v));
    public void SetUVs(int channel, List<Vector4> uvs) => SetUv(channel, uvs);
    public void SetUVs(int channel, Vector4[] uvs) => SetUv(channel, uvs);
    public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); if (_uvs[channel] != null) uvs.AddRange(_uvs[channel].Select(v => (Vector2)v)); }
    public void GetUVs(int channel, List<Vector3> uvs) { uvs.Clear(); if (_uvs[channel] != null) uvs.AddRange(_uvs[channel].Select(v => (Vector3)v)); }
    public void GetUVs(int channel, List<Vector4> uvs) { uvs.Clear(); if (_uvs[channel] != null) uvs.AddRange(_uvs[channel]); }

    public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
    public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
    {
        // In this stub an index past the last submesh grows subMeshCount, while Unity logs an
        // out-of-bounds error and leaves the mesh unchanged.
        if (submesh >= subMeshCount) subMeshCount = submesh + 1;
        _submeshes[submesh] = (int[])triangles.Clone();
        if (calculateBounds) RecalculateBounds();
    }
    public int[] GetTriangles(int submesh) => (int[])_submeshes[submesh].Clone();

    public void Clear()
    {
        _vertices = new Vector3[0]; _normals = new Vector3[0]; _tangents = new Vector4[0]; _colors = new Color[0];
        Array.Clear(_uvs, 0, _uvs.Length);
        _submeshes = new List<int[]> { new int[0] };
        bounds = default;
    }

    public void RecalculateBounds()
    {
        if (_vertices.Length == 0) { bounds = default; return; }
        Vector3 min = _vertices[0], max = _vertices[0];
        foreach (var v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
        var b = new Bounds();
        b.SetMinMax(min, max);
        bounds = b;
    }

    // Area-weighted face normals summed at each vertex.
    public void RecalculateNormals()
    {
        var n = new Vector3[_vertices.Length];
        foreach (var tris in _submeshes)
            for (var i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                var f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
        for (var i = 0; i < n.Length; i++) n[i] = n[i].normalized;
        _normals = n;
    }

    public void RecalculateTangents()
    {
        _tangents = new Vector4[_vertices.Length];
        // In this stub every tangent becomes (1, 0, 0, 1), while Unity derives tangents from the
        // normals and the first UV channel.
        for (var i = 0; i < _tangents.Length; i++) _tangents[i] = new Vector4(1, 0, 0, 1);
    }

    /// <summary>
    /// This does nothing in this stub, so isReadable stays true. In Unity, passing true frees the
    /// CPU copy and isReadable turns false.
    /// </summary>
    public void UploadMeshData(bool markNoLongerReadable) { }

    internal override Object Clone(GameObject owner)
    {
        var m = new Mesh { name = name, indexFormat = indexFormat };
        m._vertices = _vertices; m._normals = _normals; m._tangents = _tangents; m._colors = _colors;
        Array.Copy(_uvs, m._uvs, _uvs.Length);
        m._submeshes = new List<int[]>(_submeshes);
        m.bounds = bounds; m.boneWeights = boneWeights; m.bindposes = bindposes;
        return m;
    }
}

public struct BoneWeight
{
    public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    public float weight0, weight1, weight2, weight3;
}
