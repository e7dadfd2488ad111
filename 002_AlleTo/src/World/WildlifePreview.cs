using System;
using System.Collections.Generic;
using AlleTo.View;
using AlleTo.World.Characters;
using UnityEngine;

namespace AlleTo.World
{
    /// <summary>
    /// `-wildlifepreview SPECIES` starts on one wild animal instead of the menu: the species' avatar
    /// idles in front of the menu camera, under its own sun, for a look at its model. Without the
    /// switch nothing is added.
    /// </summary>
    internal sealed class WildlifePreview : MonoBehaviour
    {
        private static readonly string Species;
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        private AvatarKit _kit;
        private IAvatar _avatar;

        static WildlifePreview()
        {
            string[] args;
            // If the arguments cannot be read, no preview is asked for.
            try { args = Environment.GetCommandLineArgs(); } catch { return; }
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i].ToLowerInvariant())
                {
                    // An empty or missing value asks for no preview; the value is still stepped past.
                    case "-wildlifepreview": Species = string.IsNullOrEmpty(next) ? null : next.ToLowerInvariant(); i++; break;
                }
            }
        }

        /// <summary>The species the command line asks to preview, or null.</summary>
        public static string RequestedSpecies() => Species;

        public void Setup(Camera camera, string species)
        {
            var root = new GameObject("WildlifePreview").transform;
            root.SetParent(transform, false);
            Atmosphere.CreateSun(root);
            _kit = new AvatarKit(root, WorldMaterials.Instance(WorldMaterials.Avatar, _owned));
            _avatar = new WildlifeAvatar(_kit, species);
            // Side on, 2.5 m ahead of the camera on the level and 0.8 m below its eye.
            Transform eye = camera.transform;
            Vector3 forward = eye.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward;
            _avatar.Root.transform.SetPositionAndRotation(eye.position + forward * 2.5f + Vector3.down * 0.8f,
                                                          Quaternion.LookRotation(Vector3.Cross(Vector3.up, forward)));
            // The menu camera draws no layers of its own; here it shows the animal.
            camera.cullingMask = ~0;
        }

        private void Update()
        {
            // Clamping the step keeps a frame hitch from jumping the idle ahead.
            _avatar?.Animate("idle", Mathf.Min(Time.deltaTime, 0.1f));
        }

        private void OnDestroy()
        {
            _avatar?.Dispose();
            _kit?.Dispose();
            foreach (var o in _owned) if (o != null) Destroy(o);
            _owned.Clear();
        }
    }
}
