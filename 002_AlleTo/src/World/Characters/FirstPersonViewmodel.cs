using System;
using System.Collections.Generic;
using System.Reflection;
using AlleTo.Core;
using AlleTo.View;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlleTo.World.Characters
{
    // The first-person body: the player's own arm and held item in front of
    // the camera.
    //
    // Rendered by a separate camera stacked on top of the game camera where
    // the render pipeline allows it, so the arm and the tool never clip into
    // the walls.
    internal sealed class FirstPersonViewmodel : IViewmodel
    {
        // Own layer: the overlay camera draws only this, and the shade ray
        // skips it.
        public const int Layer = 23;

        const float Fov = 55f, SwingTime = 0.45f, ThrowTime = 0.42f, ReleaseAt = 0.1f;

        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int GlossId = Shader.PropertyToID("_Gloss");
        static readonly int FlashId = Shader.PropertyToID("_Flash");
        static readonly Color SkinTone = new Color(0.90f, 0.86f, 0.85f);
        static readonly Color FallbackSkin = WorldPalette.Srgb(0xd9a37e);
        static readonly Color HideSleeve = WorldPalette.Srgb(0x8a6644);
        static readonly float[] FingerCurl = { 92f, 104f, 70f };   // per segment, base to tip
        static readonly float[] ThumbCurl = { 38f, 22f, 16f };     // base, middle, tip

        const float RedrawAfter = 1f, DrawTime = 0.28f;

        readonly Camera _camera;
        readonly AvatarKit _kit;
        readonly GameObject _root;
        readonly Transform _content;       // the root motion and the whole hand
        readonly Transform _itemGrip;      // the tool, leaning where it is held
        readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();
        readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        readonly Dictionary<string, Renderer> _items = new Dictionary<string, Renderer>();
        int _layer = Layer;

        Camera _overlay;                   // the second camera drawing the body
        bool _stacked;
        bool _released;

        // The arm: one skinned mesh in the third-person rig's rest pose.
        Transform _arm, _hand;             // the arm that moves; the hand whose fingers curl around what it holds
        Transform[,] _fingers;             // [finger, segment], in thumb, index, middle, ring, little order
        Quaternion[,] _fingerRest;         // the pose each curl starts from
        Vector3 _curlAxis, _thumbAxis;     // hand-local curl axes for the fingers and the thumb
        Renderer _skin, _sleeve;
        CharacterAssets _assets;           // null: the procedural fist
        Quaternion _restGripRot = Quaternion.identity;   // the grip's rotation at rest...
        Vector3 _restGripPos;              // ...and the grip point the arm carries there

        // The torch: a real light travelling with the held item, off until the
        // local avatar lights one.
        HeldTorchVisual _torch;
        bool _lit;
        bool _visible;
        // The charge fraction, 0..1, and how far it is shown.
        float _charge, _chargeShown;
        // The crossbow: the recoil of the last shot and the reload progress
        // (negative: not reloading).
        float _crossbowRecoil, _crossbowReload = -1f;
        bool _crossbowLoaded;
        string _kind = "";                  // the kind of item being held ("" empty)
        string _item = "";                  // the itemId this look was built from
        string _action;                     // "swing" | "throw" while playing
        float _actionT;
        Pose _throwFrom;                    // where a throw starts from
        Pose _lastPose;                     // the last composed pose before a gesture
        bool _thrown;                       // the item has left the hand
        float _thrownT;
        float _drawT = 1f;                  // until then a fresh item slides into place
        /// <summary>
        /// A negative red channel can never equal a real sleeve colour, so the first UpdateSleeve
        /// always sees a change and repaints; ApplyColors also reads the negative red as "no colour
        /// chosen yet" and uses the kit's shirt instead.
        /// </summary>
        Color _sleeveColor = new Color(-1f, 0f, 0f);   // off the sRGB range: always repainted on the first frame
        /// <summary>
        /// An enum value outside the defined looks, so the first comparison in UpdateSleeve always
        /// differs.
        /// </summary>
        ArmorLook _sleeveLook = (ArmorLook)(-1);

        float _time;
        float _bobPhase, _speed, _bobAmp;
        Vector3 _lastCamPos;
        Quaternion _lastCamRot;
        bool _hasLast;
        Vector2 _lookLag;
        float _shade = 1f, _shadeTarget = 1f, _shadeCheckIn;
        // The camera data of the Universal Render Pipeline, reached by
        // reflection so no assembly reference is needed.
        static Type _camDataType;
        static bool _camDataLooked;
        float _postCheckIn;
        PropertyInfo _basePostProp, _overlayPostProp;
        Component _baseData, _overlayData;

        public FirstPersonViewmodel(Camera camera, AvatarKit kit)
        {
            _camera = camera; _kit = kit;
            _root = new GameObject("Viewmodel");
            _root.layer = Layer;
            if (camera != null) _root.transform.SetParent(camera.transform, false);

            _content = new GameObject("Content").transform;
            _content.gameObject.layer = Layer;
            _content.SetParent(_root.transform, false);
            _itemGrip = new GameObject("ItemGrip").transform;
            _itemGrip.gameObject.layer = Layer;
            _itemGrip.SetParent(_content, false);
            try { SetupCameras(); }
            catch (Exception e)
            {
                // Without the camera stack the body goes back to the default
                // layer and the game camera draws it.
                Debug.LogWarning("[AlleTo.Characters] viewmodel overlay camera unavailable, drawing it with the game camera: " + e.Message);
                _stacked = false;
                if (_overlay != null) UnityEngine.Object.Destroy(_overlay.gameObject);
                _overlay = null;
                _layer = 0;
                SetLayer(_root.transform, 0);
            }
            try { if (!BuildRealisticArm()) BuildProceduralArm(); }
            catch (Exception e)
            {
                Debug.LogWarning("[AlleTo.Characters] realistic viewmodel arm failed, using the procedural one: " + e);
                if (_arm != null) UnityEngine.Object.Destroy(_arm.gameObject);
                _arm = null; _skin = _sleeve = null;
                BuildProceduralArm();
            }
            if (AvatarDevOverrides.ViewmodelShow) _visible = true;
            _content.gameObject.SetActive(_visible);
            ShowItem();
            // A dev override picks the held item regardless of the inventory.
            if (AvatarDevOverrides.Held != null) SetItem(AvatarDevOverrides.Held);

            // A driver component ticks the body every frame.
            var driver = _root.AddComponent<ViewmodelDriver>();
            driver.Viewmodel = this;
        }

        // Where the fishing rod's tip is in game space, or null when this body
        // is not holding one: the line is cast from the rod rather than
        // through the camera axis.
        public FishingPoint? FishingTip
        {
            get
            {
                if (!_visible || _released || _kind != "fishing_rod") return null;
                var head = _itemGrip.TransformPoint(new Vector3(0f, 1.8f, 0.045f));
                GameSpace.FromUnity(head, out float x, out float y, out float z);
                return new FishingPoint(x, y, z);
            }
        }

        public void SetItem(string itemId)
        {
            if (_released) return;
            // Presentation test in a live scene: the debug menu picks the
            // mesh without requiring an inventory item.
            if (AvatarDevOverrides.Held != null) itemId = AvatarDevOverrides.Held;
            itemId = itemId ?? "";
            if (itemId == _item)
            {
                // The same item again after a throw has played out: it is
                // brought back into the hand.
                if (_thrown && _thrownT >= 1f) Redraw();
                return;
            }
            _item = itemId;
            string kind = itemId.Length == 0 ? "" : HeldItemMeshes.KindFor(itemId);
            // The look is rebuilt on a new kind or while the hand is emptied by a throw; an itemId
            // that maps to the same kind keeps the current mesh and no draw-in plays.
            if (kind != _kind || _thrown)
            {
                // The hand emptied by a throw: the throw plays out and
                // nothing slides in.
                bool restore = _thrown && kind == "";
                _kind = kind; _thrown = false;
                // Switching to a different item mid-throw drops the throw pose at once; only an
                // empty hand after the throw lets the throw finish.
                if (_action == "throw" && !restore) _action = null;   // a new item ends the throw at once
                if (!restore) _drawT = 0f;                            // a new tool is brought out, not cut in
                ShowItem();
            }
        }

        // Light the torch this body is holding; it only burns while a torch
        // is the held item.
        public void SetLit(bool lit)
        {
            _lit = lit;
            if (_torch != null) _torch.SetLit((lit || HeldTorchVisual.DevLit) && _kind == "torch");
        }

        public void SetVisible(bool visible)
        {
            if (_released) return;
            if (AvatarDevOverrides.ViewmodelShow) visible = true;
            if (visible == _visible) return;
            _visible = visible;
            _content.gameObject.SetActive(visible);
            if (visible) { _hasLast = false; _drawT = 0f; }
        }

        public void Play(string action)
        {
            if (_released) return;
            if (action == "crossbowShot")
            {
                _crossbowRecoil = 1f;
                return;
            }
            if (action == "throw")
            {
                // The throw starts from the last composed pose before any gesture, so it continues
                // from wherever the charge left the hand.
                _throwFrom = _lastPose;
                // An uncharged throw starts most of the way toward the
                // drawn-back pose.
                if (_chargeShown < 0.5f) _throwFrom = Pose.Lerp(_throwFrom, ChargePose(1f), 0.6f);
                _action = "throw"; _actionT = 0;
            }
            else if (action == "swing")
            {
                // A swing requested during a throw is dropped, not queued.
                if (_action == "throw") return;   // never abandon a throw
                _action = "swing"; _actionT = 0;
            }
        }

        public void SetCharge(float charge)
        {
            if (_released) return;
            // NaN would spread through Lerp and Ease into every later pose, so it counts as no
            // charge; everything else is held to 0..1.
            _charge = float.IsNaN(charge) ? 0 : Mathf.Clamp01(charge);
            // The bow mesh is rebuilt on every call to show the string drawn by the charge; the
            // Tick dev override calls this every frame.
            if (_kind == "bow" && _items.TryGetValue(_kind, out var r) && r != null)
                r.GetComponent<MeshFilter>().sharedMesh = HeldItemMeshes.BuildBow(_kit, _charge);
        }

        public void SetCrossbow(bool loaded, float reloadProgress)
        {
            _crossbowReload = AvatarDevOverrides.CrossbowReload >= 0f
                ? AvatarDevOverrides.CrossbowReload : reloadProgress;
            loaded |= AvatarDevOverrides.CrossbowLoaded;
            _crossbowLoaded = loaded;
            // Reload progress is clamped to at least 0 here because -1 means "not reloading" and
            // is not a mesh phase.
            if (_kind == "crossbow" && _items.TryGetValue(_kind, out var r) && r != null)
                r.GetComponent<MeshFilter>().sharedMesh = HeldItemMeshes.BuildCrossbow(_kit, loaded, Mathf.Max(0f, _crossbowReload));
        }

        // ---- The overlay camera ------------------------------------------

        void SetupCameras()
        {
            if (_camera == null) return;

            // A child of the game camera: it inherits the frame's pose.
            var go = new GameObject("ViewmodelCamera");
            go.transform.SetParent(_camera.transform, false);
            _overlay = go.AddComponent<Camera>();
            // The overlay sees only the viewmodel layer and clears only depth, so it paints over
            // the finished game image and never behind world geometry.
            _overlay.cullingMask = 1 << Layer;
            _overlay.fieldOfView = Fov;
            // A 1 cm near plane lets the hand sit right in front of the eye without being clipped.
            _overlay.nearClipPlane = 0.01f;
            _overlay.farClipPlane = 20f;
            // One above the game camera's depth, so under the built-in pipeline it renders after
            // it.
            _overlay.depth = _camera.depth + 1;
            _overlay.clearFlags = CameraClearFlags.Depth;
            _overlay.allowHDR = _camera.allowHDR;
            _overlay.allowMSAA = _camera.allowMSAA;
            _overlay.useOcclusionCulling = false;

            // Under the built-in pipeline the second camera simply renders
            // after the game camera by depth.
            if (UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline == null)
            {
                // The game camera stops drawing the layer, otherwise the arm would be drawn twice
                // and the world copy could clip into walls.
                _camera.cullingMask &= ~(1 << Layer);
                _stacked = true;
                return;
            }

            var dataType = CamDataType();
            // Thrown on purpose: the constructor's catch moves everything back to layer 0 and the
            // game camera.
            if (dataType == null) throw new Exception("UniversalAdditionalCameraData not found");
            _baseData = _camera.GetComponent(dataType);
            if (_baseData == null) _baseData = _camera.gameObject.AddComponent(dataType);
            _overlayData = go.AddComponent(dataType);

            // The second camera is an Overlay camera in the game camera's
            // stack, taking the base camera's quality settings.
            SetEnum(_overlayData, dataType, "renderType", "Overlay");
            Set(_overlayData, dataType, "renderShadows", false);
            Set(_overlayData, dataType, "requiresDepthTexture", false);
            Set(_overlayData, dataType, "requiresColorTexture", false);
            foreach (var f in new[] { "antialiasing", "antialiasingQuality", "stopNaN", "dithering", "volumeLayerMask" })
                Copy(_baseData, _overlayData, dataType, f);

            var stack = dataType.GetProperty("cameraStack", BindingFlags.Instance | BindingFlags.Public)?.GetValue(_baseData) as List<Camera>;
            if (stack == null) throw new Exception("the game camera has no camera stack");
            // The Contains check keeps the overlay from being added twice.
            if (!stack.Contains(_overlay)) stack.Add(_overlay);

            _basePostProp = dataType.GetProperty("renderPostProcessing", BindingFlags.Instance | BindingFlags.Public);
            // Both cameras carry the same additional-data type, so the one property info serves
            // both.
            _overlayPostProp = _basePostProp;
            _camera.cullingMask &= ~(1 << Layer);
            _stacked = true;
            KeepPostOnOverlay();
        }

        // Post-processing belongs on the overlay, the last camera of the
        // stack: it is moved there unless the base camera is already off and
        // the overlay on.
        void KeepPostOnOverlay()
        {
            if (_basePostProp == null || _baseData == null || _overlayData == null) return;
            bool b = (bool)_basePostProp.GetValue(_baseData);
            bool o = (bool)_overlayPostProp.GetValue(_overlayData);
            // Only the state "base off, overlay on" is left as is; any other combination,
            // including both on, is forced to it, so effects run once and also cover the arm.
            if (!b && o) return;
            _overlayPostProp.SetValue(_overlayData, true);
            _basePostProp.SetValue(_baseData, false);
        }

        static Type CamDataType()
        {
            if (!_camDataLooked)
            {
                _camDataLooked = true;
                // Looked up once per process: a null result is cached too, and the flag stops the
                // lookup from being repeated.
                _camDataType = Type.GetType("UnityEngine.Rendering.Universal.UniversalAdditionalCameraData, Unity.RenderPipelines.Universal.Runtime");
            }
            return _camDataType;
        }

        static void Set(object target, Type t, string name, object value)
        {
            var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (p != null && p.CanWrite) p.SetValue(target, value);
        }

        static void SetEnum(object target, Type t, string name, string value)
        {
            var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (p == null || !p.CanWrite || !p.PropertyType.IsEnum) throw new Exception("no " + name);
            p.SetValue(target, Enum.Parse(p.PropertyType, value));
        }

        static void Copy(object from, object to, Type t, string name)
        {
            var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (p == null || !p.CanRead || !p.CanWrite) return;
            // A value the pipeline rejects on the overlay is skipped, and the remaining fields are
            // still copied.
            try { p.SetValue(to, p.GetValue(from)); } catch (Exception) { }
        }

        // ---- The arm -----------------------------------------------------

        // The world's own character: a copy of the third-person rig whose
        // right arm is cut out into skinned meshes of its own, so the first
        // person shows the same arm the third person does. Everything else of
        // the copy is hidden and its animator is switched off. Returns false
        // when the rig cannot be used; the caller falls back to the
        // procedural arm.
        bool BuildRealisticArm()
        {
            var assets = _kit != null ? _kit.Characters : null;
            if (assets == null || !assets.HumanReady) return false;

            var model = UnityEngine.Object.Instantiate(assets.HumanModel, _content, false);
            // One place to undo a half-built arm before falling back.
            bool Fail() { UnityEngine.Object.Destroy(model); _arm = null; return false; }
            model.name = "ViewmodelArm";
            var arm = model.transform;
            arm.localPosition = Vector3.zero;
            arm.localRotation = Quaternion.identity;
            _arm = arm;

            var anim = model.GetComponent<Animator>();
            if (anim == null || anim.avatar == null || !anim.avatar.isHuman || !anim.avatar.isValid) return Fail();
            anim.cullingMode = AnimatorCullingMode.CullCompletely;
            anim.applyRootMotion = false;

            SkinnedMeshRenderer body = null;
            foreach (var smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smr.sharedMesh != null && (body == null || smr.sharedMesh.vertexCount > body.sharedMesh.vertexCount)) body = smr;
            var hand = anim.GetBoneTransform(HumanBodyBones.RightHand);
            var head = anim.GetBoneTransform(HumanBodyBones.Head);
            if (body == null || hand == null) return Fail();

            var lean = assets.LeanBody(body, anim);
            if (lean != null) body.sharedMesh = lean;

            var boneRegion = ClothingBuilder.MapBones(anim, body.bones);
            var fingers = new Transform[5, 3];
            for (int f = 0; f < 5; f++)
                for (int s = 0; s < 3; s++)
                    fingers[f, s] = anim.GetBoneTransform(HumanBodyBones.RightThumbProximal + f * 3 + s);
            var forearm = anim.GetBoneTransform(HumanBodyBones.RightLowerArm);

            // The copy stands still at rest and draws nothing of its own; the
            // cut-out arm meshes added below are what is seen.
            anim.enabled = false;
            foreach (var r in model.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

            // A model whose head sits at an implausible height is rescaled to
            // a head height of 1.6.
            if (head != null)
            {
                float eyeHeight = _content.InverseTransformPoint(head.position).y;
                // For example, a head measured at 0.8 gives a scale of 2.0; heights between 0.9
                // and 2.4 are left alone, and a height near zero is ignored to avoid dividing by
                // it.
                if (eyeHeight > 1e-4f && (eyeHeight <= 0.9f || eyeHeight >= 2.4f)) arm.localScale *= 1.6f / eyeHeight;
            }
            var pinkyBase = fingers[4, 0];
            var indexBase = fingers[1, 0];
            var middleBase = fingers[2, 0];
            var thumbBase = fingers[0, 0];
            var wrist = hand.position;
            bool open = indexBase != null && pinkyBase != null;
            // The direction the fingers point, from the wrist.
            var nVec = middleBase != null ? middleBase.position - wrist
                : open ? (indexBase.position + pinkyBase.position) * 0.5f - wrist
                : forearm != null ? wrist - forearm.position : hand.right;
            // The knuckle distance sets the size of the grip offset, clamped to 5..25 cm so an odd
            // rig cannot push the grip far from the palm.
            float spread = Mathf.Clamp(nVec.magnitude, 0.05f, 0.25f);
            nVec.Normalize();
            // Across the knuckles, from the little finger to the index.
            var along = open ? indexBase.position - pinkyBase.position : thumbBase != null ? thumbBase.position - wrist : arm.forward;
            along = Vector3.ProjectOnPlane(along, nVec);
            // When the across-knuckle direction lies along the finger direction, the model's up is
            // used so the basis never collapses.
            if (along.sqrMagnitude < 1e-8f) along = Vector3.ProjectOnPlane(arm.up, nVec);
            along.Normalize();
            var palm = Vector3.Cross(nVec, along);
            float across = open
                ? Vector3.Dot((pinkyBase.position + indexBase.position) * 0.5f - wrist, along)
                : 0f;
            // The grip point sits 80% of the way out to the knuckles, centred across them, and 34%
            // of that distance toward the palm, where a held handle would be.
            var restGrip = wrist + nVec * (spread * 0.8f) + along * across + palm * (spread * 0.34f);

            _restGripPos = _content.InverseTransformPoint(restGrip);
            // The rest grip frame looks along the fingers with the knuckle line as up, in content
            // space; Apply turns the arm by how far the pose differs from this.
            _restGripRot = Quaternion.LookRotation(_content.InverseTransformDirection(nVec), _content.InverseTransformDirection(along));

            _hand = hand;
            _fingers = fingers;
            _fingerRest = new Quaternion[5, 3];
            for (int f = 0; f < 5; f++)
                for (int s = 0; s < 3; s++)
                    if (fingers[f, s] != null) _fingerRest[f, s] = fingers[f, s].localRotation;
            // The curl axes, in the hand's own space, worked out once here.
            _curlAxis = hand.InverseTransformDirection(-along).normalized;
            _thumbAxis = hand.InverseTransformDirection(nVec).normalized;

            // The skin: the body mesh's triangles that belong to the right arm.
            var arms = ArmSubset(body.sharedMesh, boneRegion, "vm-arm-skin");
            if (arms == null) return Fail();
            _skin = ArmRenderer(body, arms, assets.Skin, "ArmSkin");
            // The shirt's arm part, with the sleeve material.
            var sleeveFull = ClothingBuilder.Build(body.sharedMesh, boneRegion, ClothingBuilder.Garment.Shirt, 0.02f);
            if (sleeveFull != null)
            {
                var sleeveArms = ArmSubset(sleeveFull, boneRegion, "vm-arm-sleeve");
                // Only the arm subset is kept; the full shirt mesh is removed at once.
                UnityEngine.Object.Destroy(sleeveFull);
                if (sleeveArms != null) _sleeve = ArmRenderer(body, sleeveArms, assets.Cloth, "ArmSleeve");
            }

            _assets = assets;
            // The layer is set last so the cut-out arm parts added under the model also take the
            // viewmodel layer.
            SetLayer(model.transform, _layer);
            return true;
        }

        // The rig's right arm: upper arm, forearm, hand and the five digit
        // chains.
        static bool RightArm(HumanBodyBones b)
        {
            switch (b)
            {
                case HumanBodyBones.RightUpperArm:
                case HumanBodyBones.RightLowerArm:
                case HumanBodyBones.RightHand:
                    return true;
            }
            // The five digit chains are contiguous in enum order.
            return b >= HumanBodyBones.RightThumbProximal && b <= HumanBodyBones.RightLittleDistal;
        }

        // A copy of the mesh holding only the triangles whose vertices all
        // follow a right-arm bone most strongly; null when there are none.
        UnityEngine.Mesh ArmSubset(UnityEngine.Mesh src, HumanBodyBones[] regions, string name)
        {
            if (src == null || !src.isReadable) return null;
            var weights = src.boneWeights;
            // A mesh without per-vertex bone weights cannot be split by bone and is rejected.
            if (weights.Length != src.vertexCount) return null;
            var inArm = new bool[weights.Length];
            for (int v = 0; v < weights.Length; v++)
            {
                var w = weights[v];
                // Each vertex goes with its single strongest bone; on a tie the earlier slot wins.
                int bone = w.boneIndex0; float ws = w.weight0;
                if (w.weight1 > ws) { ws = w.weight1; bone = w.boneIndex1; }
                if (w.weight2 > ws) { ws = w.weight2; bone = w.boneIndex2; }
                if (w.weight3 > ws) bone = w.boneIndex3;
                // Bone indices outside the region map count as not arm.
                inArm[v] = bone >= 0 && bone < regions.Length && RightArm(regions[bone]);
            }
            // A working copy: the renderer uses the copy, the source keeps
            // its full mesh.
            var m = UnityEngine.Object.Instantiate(src);
            m.name = name;
            // Kept in _owned so Release removes the copy; the source mesh is shared and is never
            // touched.
            _owned.Add(m);

            int handled = 0;
            var t = new List<int>();
            for (int s = 0; s < src.subMeshCount; s++)
            {
                var tris = src.GetTriangles(s);
                t.Clear();
                // A trailing incomplete triangle is ignored by the i + 2 bound.
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    // A triangle is kept only if all three corners are arm, so the cut stops at a
                    // clean edge instead of stretching toward the body.
                    if (!inArm[tris[i]] || !inArm[tris[i + 1]] || !inArm[tris[i + 2]]) continue;
                    t.Add(tris[i]); t.Add(tris[i + 1]); t.Add(tris[i + 2]);
                }
                // Every submesh is overwritten, even when empty, so submesh indices and material
                // slots stay lined up with the source.
                m.SetTriangles(t, s, false);
                handled += t.Count / 3;
            }
            return handled == 0 ? null : m;
        }

        Renderer ArmRenderer(SkinnedMeshRenderer body, UnityEngine.Mesh mesh, UnityEngine.Material material, string name)
        {
            var part = new GameObject(name);
            // Copies the body renderer's placement under the same parent, so the shared bones
            // deform it exactly like the body.
            part.transform.SetParent(body.transform.parent, false);
            part.transform.localPosition = body.transform.localPosition;
            part.transform.localRotation = body.transform.localRotation;
            part.transform.localScale = body.transform.localScale;
            var skin = part.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = mesh;
            skin.bones = body.bones;
            skin.rootBone = body.rootBone;
            // The body's bounds are reused; the arm fits inside them, so culling never drops it.
            skin.localBounds = body.localBounds;
            skin.updateWhenOffscreen = false;

            // At least one slot, so the material is still assigned when a mesh has no submeshes.
            var mats = new UnityEngine.Material[Mathf.Max(1, mesh.subMeshCount)];
            for (int i = 0; i < mats.Length; i++) mats[i] = material;
            skin.sharedMaterials = mats;
            Configure(skin);
            return skin;
        }

        // ---- Procedural fallback -----------------------------------------

        // The arm slot: a clenched fist held before the body, and the sleeve around the wrist, behind it.
        // Both children of the arm, so the swing moves them as one rigid limb.
        void BuildProceduralArm()
        {
            _arm = new GameObject("ViewmodelArm").transform;
            _arm.SetParent(_content, false);
            // The procedural arm's grip point is its own origin, so Apply puts the arm itself at
            // the pose.
            _restGripRot = Quaternion.identity;
            _restGripPos = Vector3.zero;

            // Cached by name in the kit, so the mesh is built once and shared.
            var fist = _kit.Cached("vm-fist", b =>
            {
                // A closed fist across the back of the four fingers; the palm behind remains a block.
                b.Box(new Vector3(0.008f, 0, -0.005f), new Vector3(0.075f, 0.092f, 0.085f), Color.white);
                b.Box(new Vector3(-0.022f, 0, 0.03f), new Vector3(0.04f, 0.088f, 0.045f), Color.white * 0.96f);  // thumb, laid along the fingers
                b.Matrix = Matrix4x4.TRS(new Vector3(-0.03f, 0.04f, 0), Quaternion.Euler(0, 0, 35), Vector3.one);
                b.Box(Vector3.zero, new Vector3(0.03f, 0.055f, 0.03f), Color.white);
                b.Matrix = Matrix4x4.TRS(new Vector3(0.004f, 0, -0.05f), Quaternion.Euler(-90, 0, 0), Vector3.one);
                b.Cylinder(0.030f, 0.036f, 0.17f, 10, 2, Color.white);
                b.Matrix = UnityEngine.Matrix4x4.identity;
            });
            var sleeve = _kit.Cached("vm-sleeve", b =>
            {
                b.Matrix = Matrix4x4.TRS(new Vector3(0.004f, 0f, -0.17f), Quaternion.Euler(-90, 0, 0), Vector3.one);
                b.Cylinder(0.044f, 0.050f, 0.42f, 12, 3, Color.white);
                b.Matrix = Matrix4x4.TRS(new Vector3(0.004f, 0f, -0.165f), Quaternion.Euler(-90, 0, 0), Vector3.one);
                b.Cylinder(0.047f, 0.047f, 0.035f, 12, 1, Color.white * 0.85f);  // bound at the end
                b.Matrix = UnityEngine.Matrix4x4.identity;
            });

            _skin = Part(_arm, fist, "Fist");
            _sleeve = Part(_arm, sleeve, "Sleeve");
            SetLayer(_arm, _layer);
        }

        Renderer Part(Transform parent, UnityEngine.Mesh mesh, string name, UnityEngine.Material material = null)
        {
            var go = new GameObject(name) { layer = _layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material != null ? material : _kit.Material;
            Configure(r);
            return r;
        }

        // No shadows, no probes, no motion vectors.
        static void Configure(Renderer r)
        {
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            r.allowOcclusionWhenDynamic = false;
        }

        static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
        }

        void ShowItem()
        {
            string shown = _thrown ? "" : _kind;
            // Item renderers are built once per kind and kept; a null entry records that the kind
            // has no mesh, so it is not rebuilt every time.
            if (shown.Length > 0 && !_items.ContainsKey(shown))
            {
                var mesh = HeldItemMeshes.Build(_kit, shown);
                Renderer r = null;
                if (mesh != null)
                {
                    // Metal items take the characters' held-metal material; the others keep the kit's
                    // material.
                    var metal = HeldItemMeshes.IsMetal(shown) ? _kit.Characters?.HeldMetal : null;
                    // Each kind's renderer is parented to the grip node, so the item follows the
                    // item tilt and not the arm.
                    r = Part(_itemGrip, mesh, "Held:" + shown, metal);
                    if (shown == "torch")
                    {
                        // The torch's flame and light, travelling with the held item.
                        _torch = HeldTorchVisual.Create(r.transform, _layer);
                    }
                }
                _items[shown] = r;
            }
            foreach (var kv in _items)
                if (kv.Value != null && kv.Value.gameObject.activeSelf != (kv.Key == shown))
                    kv.Value.gameObject.SetActive(kv.Key == shown);
            // The torch light only burns while the torch is actually shown, not while it is thrown
            // or put away.
            if (_torch != null) _torch.SetLit((_lit || HeldTorchVisual.DevLit) && shown == "torch");
            ApplyColors();
        }

        // After a throw, the same item comes back into the hand.
        void Redraw()
        {
            _thrown = false;
            if (_action == "throw") _action = null;
            _drawT = 0f;
            ShowItem();
        }

        // How the held item is gripped; "" for an empty hand.
        string GripClass => !_thrown && _kind.Length > 0 ? HeldItemMeshes.GripClass(_kind) : "";

        static float ItemTilt(string cls)
        {
            switch (cls)
            {
                case "hatchet": return -36f;
                case "pickaxe": return -30f;
                case "spear": return -78f;
                case "fishing_rod": return -73f;
            }
            return 0f;
        }

        // Metal heads read as metal; hatchets are somewhat glossy, the rest matte.
        static float ItemGloss(string kind) => HeldItemMeshes.IsMetal(kind) ? 0.9f : HeldItemMeshes.GripClass(kind) == "hatchet" ? 0.6f : 0.15f;

        // ---- Motion ------------------------------------------------------

        static Pose BasePose(string cls)
        {
            switch (cls)
            {
                case "hatchet":    return new Pose(0.190f, -0.160f, 0.5f, -12f, -22, 6);
                case "pickaxe":    return new Pose(0.200f, -0.190f, 0.5f, -12f, -20, 6);
                case "spear":      return new Pose(0.190f, -0.150f, 0.48f, -8f, -16, 0);
                case "torch":      return new Pose(0.22f, -0.22f, 0.7f, 8f, -15, -6);
                case "fishing_rod":return new Pose(0.22f, -0.25f, 0.55f, -8f, -10, -6);
                case "sling":      return new Pose(0.22f, 0.06f, 0.56f, -8f, -10, -8);
                case "bow":        return new Pose(-0.22f, -0.18f, 1.05f, -8f, 25, 4);
                case "bundle":     return new Pose(0.18f, -0.15f, 0.45f, -16, -24, 10);
                default:           return new Pose(0.19f, -0.16f, 0.45f, -18, -26, 12);
            }
        }

        // The hand drawn back for a throw, by the charge fraction.
        static Pose ChargePose(float c) => new Pose(0.29f + 0.02f * c, -0.01f + 0.02f * c, 0.20f - 0.17f * c, -2f, -8, -90);

        static Pose ThrowPose(Pose from, float t)
        {
            var windUp = new Pose(0.2f, -0.02f, 0.6f, 8f, -12f, -90f);
            var follow = new Pose(0.07f, -0.33f, 0.50f, 52, -30, -55);
            var rest = BasePose("");
            // The throw times run 0 to 0.1 wind-up, 0.1 to 0.24 follow-through, 0.24 to 0.42 back
            // to rest, and the last span ends exactly at ThrowTime.
            if (t < ReleaseAt) return Pose.Lerp(from, windUp, Ease(t / ReleaseAt));
            if (t < 0.24f) return Pose.Lerp(windUp, follow, Ease((t - ReleaseAt) / 0.14f));
            return Pose.Lerp(follow, rest, Ease((t - 0.24f) / 0.18f));
        }

        // The swing starts by anticipating (lifting back before dropping
        // into the hit), strikes, and settles back to rest.
        static Pose SwingOffset(string cls, float t)
        {
            Pose start, hit;
            float anticipateEnd, strikeEnd;
            switch (cls)
            {
                case "hatchet":
                    start = new Pose(0.05f, 0.10f, -0.07f, -52f, 8, -8);
                    hit = new Pose(-0.09f, -0.09f, 0.12f, 55, -14, 14);
                    anticipateEnd = 0.16f; strikeEnd = 0.27f; break;
                case "pickaxe":
                    start = new Pose(0, 0.17f, -0.05f, -66f, 4, 0);
                    hit = new Pose(-0.07f, -0.10f, 0.13f, 60f, -8, 4);
                    anticipateEnd = 0.18f; strikeEnd = 0.29f; break;
                case "spear":
                    start = new Pose(0.02f, -0.01f, -0.10f, 2f, 0, 0);
                    hit = new Pose(-0.07f, 0.05f, 0.28f, -6, -6, 0);
                    anticipateEnd = 0.14f; strikeEnd = 0.25f; break;
                default:
                    start = new Pose(0.02f, -0.02f, -0.05f, 4, 0, 0);
                    hit = new Pose(-0.12f, 0.07f, 0.23f, 14, -10, -60);
                    anticipateEnd = 0.10f; strikeEnd = 0.22f; break;
            }
            // Offsets are added to the base pose, so the default (zero) pose means rest.
            if (t < anticipateEnd) return Pose.Lerp(default, start, Ease(t / anticipateEnd));
            if (t < strikeEnd) return Pose.Lerp(start, hit, EaseIn((t - anticipateEnd) / (strikeEnd - anticipateEnd)));
            // The settle runs to SwingTime; for example, the hatchet settles over 0.45 - 0.27 =
            // 0.18 s.
            return Pose.Lerp(hit, default, Ease((t - strikeEnd) / (SwingTime - strikeEnd)));
        }

        static float Ease(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }
        /// <summary>
        /// Starts at half speed and ends at full speed: the slope is 0.5 at t = 0 and 1.5 at t = 1,
        /// so the strike speeds up into the hit.
        /// </summary>
        static float EaseIn(float t) { t = Mathf.Clamp01(t); return t * t * (2f - t) * 0.5f + t * 0.5f; }

        internal void Tick(float dt)
        {
            if (_released || _root == null) return;
            // One long frame (a hitch or a pause) moves the animation at most 0.1 s, and negative
            // time is ignored.
            dt = Mathf.Clamp(dt, 0f, 0.1f);
            _time += dt;
            if (AvatarDevOverrides.ViewmodelCharge >= 0) SetCharge(AvatarDevOverrides.ViewmodelCharge);

            // Post-processing is kept on the overlay, checked once a second
            // (see KeepPostOnOverlay).
            _postCheckIn -= dt;
            // This runs even while hidden, so the post-processing placement holds whether or not
            // the arm is shown.
            if (_postCheckIn <= 0f && _stacked)
            {
                _postCheckIn = 1f;
                // If the pipeline rejects the reflected property, the check is given up for good
                // rather than failing once a second.
                try { KeepPostOnOverlay(); } catch (Exception) { _basePostProp = null; }
            }

            if (!_visible) return;
            MeasureCamera(dt);
            UpdateSleeve();

            if (_thrown)
            {
                _thrownT += dt;
                // A thrown item comes back into the hand a moment after the
                // throw has played out.
                if (_thrownT >= RedrawAfter && _action == null && _kind.Length > 0
                    && AvatarDevOverrides.ViewmodelAction == null) Redraw();
            }

            // A throw releases the item partway through; each gesture ends
            // after its own length.
            if (_action != null)
            {
                _actionT += dt;
                // The item leaves the hand at 0.1 s into the throw and ShowItem hides it; it comes
                // back through Redraw.
                if (_action == "throw" && !_thrown && _actionT >= ReleaseAt)
                {
                    _thrown = true; _thrownT = 0f;
                    ShowItem();
                }
                // A throw ends after 0.42 s and a swing after 0.45 s.
                if (_actionT >= (_action == "throw" ? ThrowTime : SwingTime)) _action = null;
            }

            // A dev override plays a gesture at a fixed phase, through the
            // same composing path as a live one.
            var devAction = AvatarDevOverrides.ViewmodelAction;
            float devAt = -1f;
            if (devAction != null)
            {
                float length = devAction == "throw" ? ThrowTime : SwingTime;
                // A negative phase means the middle of the gesture.
                devAt = Mathf.Clamp01(AvatarDevOverrides.ViewmodelPhase < 0f ? 0.5f : AvatarDevOverrides.ViewmodelPhase) * length;
                if (devAction == "throw")
                {
                    _throwFrom = ChargePose(1f);
                    bool swung = devAt >= ReleaseAt;
                    // While a dev throw is shown, the item's visibility follows the phase: gone
                    // after the release, in the hand before it.
                    if (swung != _thrown) { _thrown = swung; ShowItem(); }
                }
            }

            var cls = GripClass;
            // Only the spear and the sling are drawn back while charging.
            _chargeShown = Damp(_chargeShown, cls == "spear" || cls == "sling" ? _charge : 0f, 12f, dt);
            var off = BasePose(cls);
            if (_kind == "crossbow")
            {
                // Reapplied each frame so dev overrides and the reload progress reach the mesh.
                SetCrossbow(_crossbowLoaded, _crossbowReload);
                // The crossbow is swung aside through the reload and kicks
                // back on a shot.
                float kick = _crossbowReload < 0
                    ? 0f
                    : Mathf.Sin(_crossbowReload * Mathf.PI);
                off.P += new Vector3(-0.07f, -0.12f, -0.06f) * kick;
                off.E += new Vector3(22f, -15f, -25f) * kick;
                off.P.z -= _crossbowRecoil * 0.07f;
                // The recoil fades out in 1/8 s.
                _crossbowRecoil = Mathf.Max(0f, _crossbowRecoil - dt * 8f);
            }
            if (_chargeShown > 0.002f)
            {
                off = Pose.Lerp(off, cls == "sling"
                    ? new Pose(0.22f, 0.12f, 0.64f, -12f, -10, 55f * _chargeShown)
                    : ChargePose(_chargeShown), Ease(_chargeShown * 2.5f));
            }
            // Near the full charge the hand shivers with the effort of holding it.
            float shake = Mathf.Max(0f, _chargeShown - 0.85f) * 6.6f;
            if (shake > 0f)
                off.P += new Vector3(Mathf.Sin(_time * 37f), Mathf.Sin(_time * 29f + 1f), 0) * (0.0018f * shake);

            // Saved before any gesture is added, so a throw starting next frame starts from here.
            _lastPose = off;
            var played = devAction ?? _action;
            float playAt = devAction != null ? devAt : _actionT;
            // A throw replaces the pose completely, while a swing is added on top of the composed
            // one.
            if (played == "throw") off = ThrowPose(_throwFrom, playAt);
            else if (played == "swing") off += SwingOffset(cls, playAt);

            if (_drawT < 1f)
            {
                // A fresh item slides up from below, tilted forward, over 0.28 s.
                _drawT = Mathf.Min(1f, _drawT + dt / DrawTime);
                float k = 1f - Ease(_drawT);
                off.P += new Vector3(0.02f, -0.22f, -0.04f) * k;
                off.E += new Vector3(35f, 0, 0) * k;
            }

            // Idle life and a grounded step, both weighted by how still the
            // camera is.
            float still = 1f - _bobAmp;
            float breath = Mathf.Sin(_time * 1.7f);
            off.P += new Vector3(Mathf.Sin(_time * 0.9f) * 0.0025f, breath * 0.0045f, 0) * (0.4f + 0.6f * still);
            off.E += new Vector3(breath * 0.7f, Mathf.Sin(_time * 0.6f) * 0.5f, 0);
            float grounded = Mathf.Sin(_bobPhase), gp = Mathf.Cos(_bobPhase);
            off.P += new Vector3(gp * 0.011f, -Mathf.Abs(grounded) * 0.014f, 0) * _bobAmp;
            off.E += new Vector3(-Mathf.Abs(grounded) * 2f, 0, gp * 2.2f) * _bobAmp;
            // The hand trails a turn and catches up.
            off.P += new Vector3(-_lookLag.x * 0.0009f, -_lookLag.y * 0.0009f, 0);
            off.E += new Vector3(_lookLag.y * 0.12f, -_lookLag.x * 0.15f, 0);

            Apply(off, cls);
            CurlFingers();
            UpdateShade(dt);
        }

        // The grip node carries the pose and the item's tilt; the arm rotates as far as the grip does and is
        // placed so that its rest grip point lands on the pose's position.
        void Apply(Pose pose, string cls)
        {
            var rot = Quaternion.Euler(pose.E);
            _itemGrip.localPosition = pose.P;
            _itemGrip.localRotation = rot * Quaternion.Euler(-ItemTilt(cls), 0, 0);
            if (_arm != null)
            {
                var delta = rot * Quaternion.Inverse(_restGripRot);
                _arm.localRotation = delta;
                // The arm is turned by the same rotation the grip took from rest and offset so its
                // rest grip point lands exactly on pose.P.
                _arm.localPosition = pose.P - delta * _restGripPos;
            }
        }

        // Closes the hand: every finger segment is turned from its rest pose
        // about the curl axis, the thumb about its own axis, and the thumb is
        // then brought over the fingers.
        void CurlFingers()
        {
            if (_fingers == null || _hand == null) return;
            Vector3 curl = _hand.TransformDirection(_curlAxis);
            Vector3 thumb = _hand.TransformDirection(_thumbAxis);
            for (int f = 0; f < 5; f++)
            {
                bool straight = f == 0;    // the thumb is not one of those fingers
                for (int s = 0; s < 3; s++)
                {
                    var t = _fingers[f, s];
                    if (t == null) continue;
                    // Each segment is reset to rest before curling, so the rotations never pile up
                    // frame after frame.
                    t.localRotation = _fingerRest[f, s];
                    // The curl is applied in world space after the parent segment has already
                    // turned, so a finger closes step by step toward its tip.
                    if (!straight) t.rotation = Quaternion.AngleAxis(FingerCurl[s], curl) * t.rotation;
                    else if (_thumbAxis != Vector3.zero)
                        t.rotation = Quaternion.AngleAxis(ThumbCurl[s], thumb) * t.rotation;
                }
            }
            CloseThumb();
        }

        // Reaches the thumb's tip toward a point on the outside of the curled
        // index and middle fingers, away from the grip, over a few passes of
        // the three thumb bones.
        void CloseThumb()
        {
            var thumbBase = _fingers[0, 0]; var thumbMid = _fingers[0, 1]; var thumbTip = _fingers[0, 2];
            var indexMid = _fingers[1, 1]; var indexTip = _fingers[1, 2];
            var middleMid = _fingers[2, 1]; var middleTip = _fingers[2, 2];
            if (thumbBase == null || thumbMid == null || thumbTip == null || indexMid == null || indexTip == null || _itemGrip == null) return;
            // The target point is 80% of the last thumb segment beyond the tip, to get near the
            // far end of the thumb pad.
            float tipReach = Vector3.Distance(thumbMid.position, thumbTip.position) * 0.8f;
            var grip = _itemGrip.position;
            var pad = (indexMid.position + indexTip.position) * 0.5f;
            if (middleMid != null && middleTip != null)
                pad = Vector3.Lerp(pad, (middleMid.position + middleTip.position) * 0.5f, 0.3f);
            var outward = pad - grip;
            float distance = outward.magnitude;
            if (distance < 1e-5f) return;
            // The goal sits 1.3 cm outside the finger pads, away from the grip, and 12% back
            // toward the thumb base, so the thumb rests on the fingers rather than in them.
            var goal = pad + outward / distance * 0.013f + (thumbBase.position - pad) * 0.12f;
            for (int pass = 0; pass < 6; pass++)
            {
                for (int i = 2; i >= 0; i--)
                {
                    var t = i == 2 ? thumbTip : i == 1 ? thumbMid : thumbBase;
                    var from = thumbTip.position + (thumbTip.position - thumbMid.position).normalized * tipReach - t.position;
                    var to = goal - t.position;
                    if (from.sqrMagnitude < 1e-10f || to.sqrMagnitude < 1e-10f) continue;
                    // Each pass turns the bones from tip to base (a cyclic coordinate descent) by
                    // only part of the needed turn, and the base turns the least, so the thumb
                    // bends mostly at the tip and the result does not jitter.
                    t.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(from, to), i == 0 ? 0.35f : 0.6f) * t.rotation;
                }
            }
        }

        // ---- Reactions ---------------------------------------------------

        // The camera's walking speed and turn rate, read from the parent
        // camera's transform.
        void MeasureCamera(float dt)
        {
            var parent = _root.transform.parent;
            if (parent == null || dt <= 1e-5f) return;
            Vector3 pos = parent.position;
            Quaternion rot = parent.rotation;
            if (_hasLast)
            {
                var move = pos - _lastCamPos; move.y = 0;
                float speed = move.magnitude / dt;
                // More than 25 m/s in one frame is taken as a teleport or respawn and read as
                // standing still.
                if (speed > 25f) speed = 0;        // a teleport is not a walk
                _speed = Damp(_speed, speed, 8f, dt);

                var fwd = rot * Vector3.forward;
                var prevFwd = _lastCamRot * Vector3.forward;
                // Wrapped angle differences, so crossing 180° does not read as a full turn.
                float yaw = Mathf.DeltaAngle(Mathf.Atan2(prevFwd.x, prevFwd.z) * Mathf.Rad2Deg, Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg);
                float pitch = Mathf.DeltaAngle(-Mathf.Asin(Mathf.Clamp(prevFwd.y, -1, 1)) * Mathf.Rad2Deg, -Mathf.Asin(Mathf.Clamp(fwd.y, -1, 1)) * Mathf.Rad2Deg);
                var rate = new Vector2(yaw, -pitch) / dt;
                // A limit of 400 degrees per second keeps a quick flick from throwing the hand off
                // screen.
                rate = Vector2.ClampMagnitude(rate, 400f);
                _lookLag = Vector2.Lerp(_lookLag, rate * 0.05f, 1f - Mathf.Exp(-10f * dt));
            }
            _lastCamPos = pos; _lastCamRot = rot; _hasLast = true;

            // Bob starts above 0.3 m/s and reaches full strength at 3.8 m/s.
            float target = Mathf.Clamp01((_speed - 0.3f) / 3.5f);
            _bobAmp = Damp(_bobAmp, target, 6f, dt);
            // phase advances faster as it speeds up, so walking and sprinting cadences differ
            _bobPhase = Mathf.Repeat(_bobPhase + dt * Mathf.Clamp(_speed, 0, 8) * 2.1f, Mathf.PI * 2f);
        }

        void UpdateSleeve()
        {
            if (_sleeve == null || _kit == null) return;
            var look = _kit.LocalChest == ArmorLook.Mail ? ArmorLook.Mail : _kit.LocalChest == ArmorLook.Hide ? ArmorLook.Hide : ArmorLook.None;
            // Real materials show mail and hide through their own textures with a white tint; the
            // procedural arm tints hide with a fixed colour.
            var col = look == ArmorLook.Mail ? Color.white : look == ArmorLook.Hide ? (_assets != null ? Color.white : HideSleeve) : _kit.LocalShirt;
            if (look == _sleeveLook && col == _sleeveColor) return;
            _sleeveLook = look; _sleeveColor = col;
            if (_assets != null)
            {
                var m = look == ArmorLook.Mail && _assets.Mail != null ? _assets.Mail
                    : look == ArmorLook.Hide && _assets.Hide != null ? _assets.Hide : _assets.Cloth;
                var mats = _sleeve.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = m;
                _sleeve.sharedMaterials = mats;
            }
            ApplyColors();
        }

        // Cover between the arm and the sun darkens the arm: one ray toward
        // the sun, re-asked every 0.15 s, fading to 58% brightness.
        void UpdateShade(float dt)
        {
            _shadeCheckIn -= dt;
            if (_shadeCheckIn <= 0f)
            {
                _shadeCheckIn = 0.15f;
                var sun = RenderSettings.sun;
                var cam = _root.transform.parent;
                bool covered = false;
                if (sun != null && sun.isActiveAndEnabled && cam != null && sun.intensity > 0.01f)
                {
                    var toSun = -sun.transform.forward;
                    var origin = cam.position + cam.right * 0.2f - cam.up * 0.2f + cam.forward * 0.3f;
                    // The ray skips the viewmodel's own layer and triggers; a sun below the
                    // horizon never counts as covered.
                    covered = toSun.y > -0.05f && Physics.Raycast(origin, toSun, 80f, ~(1 << _layer), QueryTriggerInteraction.Ignore);
                }
                _shadeTarget = covered ? 0.58f : 1f;
            }
            // When it has settled there is nothing to change, so the property blocks are not
            // rewritten.
            if (_shade == _shadeTarget) return;
            _shade = Damp(_shade, _shadeTarget, 5f, dt);
            // Snaps to the target at the end so the early return above can take over.
            if (Mathf.Abs(_shade - _shadeTarget) < 0.003f) _shade = _shadeTarget;
            ApplyColors();
        }

        void ApplyColors()
        {
            Color k = new Color(_shade, _shade, _shade, 1f);
            Tint(_skin, (_assets != null ? SkinTone : FallbackSkin) * k, 0f);
            var sc = _sleeveColor.r < 0f ? _kit.LocalShirt : _sleeveColor;
            Tint(_sleeve, sc * k, 0f);
            foreach (var kv in _items) Tint(kv.Value, k, ItemGloss(kv.Key));
        }

        // Colour, gloss and a cleared flash, set through a property block.
        void Tint(Renderer r, Color c, float gloss)
        {
            if (r == null) return;
            c.a = 1f;
            // The single shared block is cleared on each call, so no value from one renderer
            // reaches the next.
            _mpb.Clear();
            _mpb.SetColor(BaseColorId, c);
            _mpb.SetFloat(GlossId, gloss);
            _mpb.SetFloat(FlashId, 0f);
            r.SetPropertyBlock(_mpb);
        }

        static float Damp(float current, float target, float rate, float dt)
        {
            // The step depends on the frame time: with rate r, the gap shrinks by a factor
            // exp(-r·dt) whatever the frame rate.
            return current + (target - current) * (1f - Mathf.Exp(-rate * dt));
        }

        // Dev first-person view: place the game camera at the head, matching the avatar's facing, so the
        // view can be checked without driving the camera by hand. Reasserted every frame the toggle holds.
        internal void DevFirstPerson()
        {
            if (!AvatarDevOverrides.ViewmodelFirstPerson || _camera == null || _kit == null || _kit.LocalAvatar == null) return;
            var av = _kit.LocalAvatar;
            var flat = av.forward; flat.y = 0;
            if (flat.sqrMagnitude < 1e-6f) flat = Vector3.forward;
            var yaw = Quaternion.LookRotation(flat.normalized);
            const float Eye = 1.62f;   // standing eye height
            // The camera is placed 0.10 ahead of the head along the flattened facing; a facing
            // that points straight up or down falls back to world forward, so LookRotation never
            // gets a zero vector.
            _camera.transform.SetPositionAndRotation(
                av.position + Vector3.up * Eye + yaw * new Vector3(0f, 0f, 0.10f),
                yaw * Quaternion.Euler(-AvatarDevOverrides.ViewmodelPitch, 0f, 0f));
        }

        internal void Release()
        {
            if (_released) return;
            _released = true;
            // The overlay is taken out of the game camera's stack, and
            // post-processing goes back to the game camera.
            try
            {
                if (_overlay != null && _baseData != null)
                {
                    var stack = _baseData.GetType().GetProperty("cameraStack", BindingFlags.Instance | BindingFlags.Public)?.GetValue(_baseData) as List<Camera>;
                    if (stack != null) stack.Remove(_overlay);
                    // Post-processing goes back to the game camera only if the overlay had it.
                    if (_basePostProp != null && _overlayData != null && (bool)_basePostProp.GetValue(_overlayData)) _basePostProp.SetValue(_baseData, true);
                }
            }
            catch (Exception) { }
            // The overlay camera is parented to the game camera and must not
            // outlive this body.
            if (_overlay != null) UnityEngine.Object.Destroy(_overlay.gameObject);
            // Only meshes this body created are removed; the cached kit meshes are shared and are
            // left alone.
            foreach (var o in _owned) if (o != null) UnityEngine.Object.Destroy(o);
            _owned.Clear();
        }

        struct Pose
        {
            public Vector3 P, E;
            public Pose(float x, float y, float z, float pitch, float yaw, float roll) { P = new Vector3(x, y, z); E = new Vector3(pitch, yaw, roll); }
            public static Pose Lerp(Pose a, Pose b, float t) => new Pose { P = Vector3.Lerp(a.P, b.P, t), E = Vector3.Lerp(a.E, b.E, t) };
            public static Pose operator +(Pose a, Pose b) => new Pose { P = a.P + b.P, E = a.E + b.E };
        }
    }
}
