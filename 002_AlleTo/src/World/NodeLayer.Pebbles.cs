using UnityEngine;

namespace AlleTo.World
{
    // The pebbles' draw: each chunk near the camera is submitted instanced, one call per
    // variant, after rebuilding its matrices if a pebble in it changed.
    public sealed partial class NodeLayer
    {
        private void RenderPebbles(Vector3 cameraPosition)
        {
            if (_pebbleParams.material == null) return;
            float drawSq = PebbleDrawDistance * PebbleDrawDistance;
            RenderParams rp = _pebbleParams;
            foreach (Chunk c in _chunks)
            {
                // Only horizontal distance to the chunk's centre counts; a dirty chunk out of
                // range stays dirty until it comes into reach.
                Vector3 delta = c.Center - cameraPosition;
                delta.y = 0f;
                if (delta.sqrMagnitude > drawSq) continue;
                if (c.Dirty) Rebuild(c);
                rp.worldBounds = c.Bounds;
                for (int v = 0; v < PebbleVariants; v++)
                    if (c.Counts[v] > 0) Graphics.RenderMeshInstanced(rp, _pebbleMeshes[v], 0, c.Matrices[v], c.Counts[v]);
            }

            // The highlighted pebble is left out of its chunk's batch and drawn alone with the
            // highlight copy of the material.
            Pebble hl = _highlightedPebble;
            if (hl == null || hl.Depleted || _pebbleHighlight == null) return;
            RenderParams one = _pebbleParams;
            one.material = _pebbleHighlight;
            one.worldBounds = new Bounds(hl.Matrix.GetColumn(3), Vector3.one * 2f);
            _one[0] = hl.Matrix;
            Graphics.RenderMeshInstanced(one, _pebbleMeshes[hl.Variant], 0, _one, 1);
        }
    }
}
