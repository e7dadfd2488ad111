/*
 * Draws each active fishing line as a pooled rope-and-bobber object. Sync matches the incoming
 * list by Id, taking objects from the pool for new Ids and returning those no longer listed; Tick
 * then animates every active line from its stored info, so it runs after Sync. Clear returns
 * everything to the pool, and Dispose also destroys the pooled objects.
 */
using System.Collections.Generic;
using AlleTo.Core;
using AlleTo.View;
using UnityEngine;

namespace AlleTo.World {
  public sealed class FishingLayer : IFishingView, System.IDisposable {
    private sealed class Line {
      public GameObject Root;
      public LineRenderer Rope;
      public Transform Bobber;
      public FishingLineInfo Info;
      /// <summary>
      /// Reset to false at the start of each Sync and set true when the line appears in the list;
      /// lines still false afterwards are released.
      /// </summary>
      public bool Seen;
    }

    private readonly Transform _root;
    private readonly AvatarKit _kit;
    private readonly Mesh _bobber;
    private readonly Dictionary<string, Line> _active = new Dictionary<string, Line>();
    private readonly Stack<Line> _pool = new Stack<Line>();
    /// <summary>
    /// Reused scratch list of ids to release, because the dictionary cannot be modified while it is
    /// being enumerated.
    /// </summary>
    private readonly List<string> _remove = new List<string>();

    internal FishingLayer(Transform root, AvatarKit kit) {
      _root = root;
      _kit = kit;
      // The cork is an ellipsoid 0.096 wide and 0.15 tall, red on the +Y cap where v < 0.35 and
      // pale elsewhere, requested from the kit under a fixed cache key.
      _bobber = kit.CachedMesh("fishing-cork", delegate {
        PropMeshBuilder b = new PropMeshBuilder { LayerOffset = 1f };
        b.Surface(16, 12, delegate(float u, float v) {
          float th = v * Mathf.PI;
          float ph = u * Mathf.PI * 2f;
          return new Vector3(Mathf.Sin(th) * Mathf.Cos(ph) * 0.048f, Mathf.Cos(th) * 0.075f, Mathf.Sin(th) * Mathf.Sin(ph) * 0.048f);
        }, delegate(Vector3 p) { return p; }, -1, delegate(float u, float v) {
          return v < 0.35f ? WorldPalette.Srgb(0x9B3424) : WorldPalette.Srgb(0xD7C7A0);
        });
        return b.ToMesh("FishingCork");
      });
    }

    /// <summary>
    /// Reactivates a pooled line, or builds a new one: a 9-point world-space rope and a child
    /// bobber, both using the kit material.
    /// </summary>
    private Line Take() {
      if (_pool.Count > 0) {
        Line pooled = _pool.Pop();
        pooled.Root.SetActive(true);
        return pooled;
      }
      GameObject root = new GameObject("FishingLine");
      root.transform.SetParent(_root, false);
      LineRenderer rope = root.AddComponent<LineRenderer>();
      rope.sharedMaterial = _kit.Material;
      rope.useWorldSpace = true;
      rope.positionCount = 9;
      rope.widthMultiplier = 0.004f;
      rope.startColor = rope.endColor = new Color(0.74f, 0.66f, 0.50f);
      rope.numCapVertices = 2;
      GameObject bobber = new GameObject("Bobber");
      bobber.transform.SetParent(root.transform, false);
      bobber.AddComponent<MeshFilter>().sharedMesh = _bobber;
      bobber.AddComponent<MeshRenderer>().sharedMaterial = _kit.Material;
      return new Line { Root = root, Rope = rope, Bobber = bobber.transform };
    }

    private void Release(string id) {
      Line line = _active[id];
      line.Root.SetActive(false);
      _active.Remove(id);
      _pool.Push(line);
    }

    public void Sync(IReadOnlyList<FishingLineInfo> lines) {
      foreach (Line line in _active.Values) line.Seen = false;
      if (lines != null) {
        for (int i = 0; i < lines.Count; i++) {
          FishingLineInfo info = lines[i];
          // Entries without a cast or id are skipped, so every active line has a non-null Cast for
          // Tick; a repeated Id just overwrites Info on the same line.
          if (info.Cast == null || info.Id == null) continue;
          Line line;
          if (!_active.TryGetValue(info.Id, out line)) {
            line = Take();
            _active.Add(info.Id, line);
          }
          line.Info = info;
          line.Seen = true;
        }
      }
      _remove.Clear();
      foreach (KeyValuePair<string, Line> entry in _active) if (!entry.Value.Seen) _remove.Add(entry.Key);
      for (int i = 0; i < _remove.Count; i++) Release(_remove[i]);
    }

    public void Tick(float time) {
      foreach (Line line in _active.Values) {
        FishingLineInfo info = line.Info;
        FishingCast cast = info.Cast;
        bool bite = cast.phase == "bite";
        // Idle, the bobber swings ±0.018 around cast.y + 0.025 (0.007..0.043) at 2 rad/s; on a
        // bite it shakes at 15 rad/s and drops 0.045, giving cast.y - 0.038..-0.002.
        float waterY = cast.y + 0.025f + Mathf.Sin(time * (bite ? 15f : 2f)) * 0.018f - (bite ? 0.045f : 0f);
        line.Bobber.position = GameSpace.ToUnity(cast.x, waterY, cast.z);
        for (int i = 0; i <= 8; i++) {
          float u = i / 8f;
          // Points run from the line origin to the bobber, sagging by a sine that peaks at 0.08
          // below the straight line at u = 0.5 and is zero at both ends.
          line.Rope.SetPosition(i, GameSpace.ToUnity(info.X + (cast.x - info.X) * u, info.Y + (waterY - info.Y) * u - Mathf.Sin(u * Mathf.PI) * 0.08f, info.Z + (cast.z - info.Z) * u));
        }
      }
    }

    public void Clear() {
      _remove.Clear();
      foreach (string id in _active.Keys) _remove.Add(id);
      for (int i = 0; i < _remove.Count; i++) Release(_remove[i]);
    }

    public void Dispose() {
      Clear();
      while (_pool.Count > 0) Object.Destroy(_pool.Pop().Root);
    }
  }
}
