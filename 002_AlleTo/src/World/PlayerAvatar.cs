using System;
using System.Collections.Generic;
using UnityEngine;
using AlleTo.Core;
using AlleTo.World.Characters;

namespace AlleTo.World
{
    // The humanoid for one player. A human `Rig` does the mesh + bone animation; when none is present
    // it falls back to a procedural box avatar driven by pivots. Armor and the held item are shown on
    // either body; the crossbow pose is layered on top of the base pose every frame.
    internal sealed class PlayerAvatar : AvatarBase
    {
        public PlayerAvatar(AvatarKit kit, string name, Color color, bool isLocal, bool noNameTag = false)
            : base(kit, "Player:" + name)
        {
            _color   = color;
            _isLocal = isLocal;

            Transform root = Go.transform;
            CharacterAssets chars = kit.Characters;
            // A rig is only attempted when character assets exist; otherwise the box avatar is
            // built.
            _rig = chars != null ? HumanRig.TryCreate(chars, root) : null;
            if (_rig != null)
            {
                RegisterRig(chars);
            }
            else
            {
                BuildProcedural(kit, color);
            }
            // the brightest presets get long hair
            if (IsPreset && _color.r > 0.92f) AddAgarthaHair(kit);
            // dev panel (rig): freeze the strike phase for a specific pose.
            if (_rig != null && isLocal) _rig.StrikePhase = AvatarDevOverrides.Phase;
            // dev panel: show the requested item in hand (equipment button takes over after).
            if (isLocal && AvatarDevOverrides.Held != null) _heldKind = HeldItemMeshes.KindFor(AvatarDevOverrides.Held);

            // Remote players get a name tag and a health bar; the local player gets neither.
            if (!isLocal && !noNameTag)
            {
                NameTag    = kit.CreateNameTag(root, name);
                _healthBar = kit.CreateHealthBar(NameTag);
            }
            if (isLocal)
            {
                // In rig mode the shirt renderer is tinted by ShirtTone, so overlays copy that
                // rather than the raw color.
                kit.LocalShirt  = _rig != null ? ShirtTone : color;   // cosmetic overlays track their owner's shirt
                kit.LocalAvatar = root;                                // first-person viewmodel source
                // dev panel: first-person mode - hide the third-person body.
                if (AvatarDevOverrides.ViewmodelFirstPerson)
                {
                    ForceHidden = true;
                    SetVisible(false);
                }
            }
            // ShowHeld needs _grip, which is only set by RegisterRig or BuildProcedural above.
            ShowHeld();
            if (isLocal && AvatarDevOverrides.Armor != null) SetArmorItems(AvatarDevOverrides.Armor);
            if (isLocal && AvatarDevOverrides.Scale != 1f)   root.localScale = Vector3.one * AvatarDevOverrides.Scale;
            // slot-editor preview - only meaningful on the local player
            if (isLocal) CharacterPreview.Attach(kit, this);
        }

        internal void DevForceHide() { ForceHidden = true; SetVisible(false); }   // dev panel (static rig)

        // ---- appearance colors (server-assigned hex -> tones) --------------------------------------------

        private Color SkinTone
            => IsPreset ? new Color(_color.r / 0.85f,
                                    _color.g / 0.68f,
                                    _color.b / 0.55f)
                        : new Color(0.9f, 0.86f, 0.85f);
        // index of the appearance preset, or -1 for a picked/legacy color
        private int PresetIndex
            => SocialRules.AppearanceIndex(Mathf.RoundToInt(_color.r * 255f) << 16
                                         | Mathf.RoundToInt(_color.g * 255f) << 8
                                         |  Mathf.RoundToInt(_color.b * 255f));
        private bool IsPreset => PresetIndex >= 0;
        private Color HairTone => IsPreset ? WorldPalette.Srgb(SocialRules.HairColors[PresetIndex])
                                           : new Color(0.40f, 0.30f, 0.23f);

        private Color ShirtTone
        {
            get
            {
                Color.RGBToHSV(_color, out float h, out float s, out float v);
                if (IsPreset) return SkinTone;
                // Hues near red (under 0.16 or over 0.96) that are bright get a deeper, more
                // saturated shirt; other colors are muted and darkened.
                if ((h < 0.16f || h > 0.96f) && v > 0.55f)    // bright reds/oranges -> a deeper shirt
                    return Color.HSVToRGB(h, Mathf.Clamp(s * 1.1f, 0.5f, 0.72f), 0.52f);
                return Color.HSVToRGB(h, Mathf.Clamp(s * 0.6f, 0.12f, 0.5f), Mathf.Clamp(v * 0.78f, 0.25f, 0.7f));
            }
        }

        // ---- rig mode ------------------------------------------------------------------------------------

        private void RegisterRig(CharacterAssets assets)
        {
            // Skin renderers take the skin tone, those sharing the hair material take the hair tone.
            // The player's cloth still carries the chosen color.
            foreach (Renderer r in _rig.SkinRenderers)
            {
                bool hair = r.sharedMaterial == assets.Hair;
                // bright presets: bright blue eyes (a runtime copy of the eye material with blue emission)
                if (IsPreset && _color.r > 0.92f && r.sharedMaterial == assets.Eyes)
                {
                    if (_agarthaEyes == null)
                    {
                        _agarthaEyes = new Material(assets.Eyes);
                        _agarthaEyes.SetColor("_EmissionColor", new Color(0.0f, 1.50f, 7.00f));  // blue iris, bloom-bright
                    }
                    r.sharedMaterial = _agarthaEyes;
                    AddRenderer(r, new Color(0.0f, 0.40f, 1.00f), 0f);
                }
                else AddRenderer(r, hair ? HairTone : SkinTone, 0f);
            }
            if (_rig.Hair   != null) AddRenderer(_rig.Hair,   HairTone,       0f);
            if (_rig.Shirt  != null) AddRenderer(_rig.Shirt,  ShirtTone,      0f);
            if (_rig.Pants  != null) AddRenderer(_rig.Pants,  PantsTone,      0f);
            if (_rig.Boots  != null) AddRenderer(_rig.Boots,  BootTone,       0f);
            if (_rig.Hood   != null) AddRenderer(_rig.Hood,   Color.white,    0f);   // hide-armor piece

            _grip = _rig.Grip;
            // Renderers the rig creates later, such as armor meshes, are registered untinted.
            _rig.RendererCreated = r => AddRenderer(r, Color.white, 0f);
            // Applying empty armor once at join lets the rig set up its unworn slots.
            _rig.ApplyArmor(0, assets);                                   // expose unworn slots once, at join
        }

        // Long hair: five strands on the head bone (or the box head) in unscaled space, the middle
        // one longest. The box avatar also gets two small blue eye planes.
        private void AddAgarthaHair(AvatarKit kit)
        {
            Animator animator = _rig?.Root.GetComponentInChildren<Animator>();
            Transform headBone = animator != null ? animator.GetBoneTransform(HumanBodyBones.Head) : _head;
            if (headBone == null) return;

            Transform hair = new GameObject("Agartha long hair").transform;
            hair.SetParent(headBone, false);
            // The hair container is aligned to the body's facing rather than the head bone's own
            // rotation.
            hair.SetPositionAndRotation(headBone.position, Go.transform.rotation);
            Vector3 scale = headBone.lossyScale;
            // Dividing by the head's world scale, floored at 0.001 to avoid dividing by zero,
            // keeps strand sizes in world units on a scaled bone.
            hair.localScale = new Vector3(1f / Mathf.Max(0.001f, Mathf.Abs(scale.x)),
                                          1f / Mathf.Max(0.001f, Mathf.Abs(scale.y)),
                                          1f / Mathf.Max(0.001f, Mathf.Abs(scale.z)));
            // Five strands at i = -2..2, 0.05 apart; lengths are 0.35, 0.375, 0.4, 0.375, 0.35, so
            // the middle is longest.
            for (int i = -2; i <= 2; i++)
                Part(hair, kit.Box(0.055f, 0.4f - Mathf.Abs(i) * 0.025f, 0.045f, -0.08f, -0.1f), HairTone, 0f)
                    .localPosition = new Vector3(i * 0.05f, 0f, 0f);
            if (_rig == null)
            {
                for (int side = -1; side <= 1; side += 2)
                    Part(hair, kit.Box(0.025f, 0.018f, 0.012f, 0f, 0f), new Color(0f, 0.5f, 1f), 0f)
                        .localPosition = new Vector3(side * 0.06f, 0.04f, 0.145f);
            }
        }

        // ---- procedural mode -------------------------------------------------------------------------------

        private void BuildProcedural(AvatarKit kit, Color color)
        {
            // shirt, pants and boot renderers are kept so armor can re-tint them
            Color face = IsPreset ? _color : WorldPalette.Srgb(0xD9A37E);
            Color leg = WorldPalette.Srgb(0x2F3238), boot = WorldPalette.Srgb(0x3B2B20);
            Transform root = Go.transform;
            // The body pivot sits at 1.15, the same height as the idle bodyT, so the resting pose
            // needs no offset.
            _body = AvatarBase.Pivot(root, "Body", 0f, 1.15f, 0f);    // pivot at the waist: rotation tips the chest
            _torso = Part(_body, kit.Box(0.50f, 0.62f, 0.28f, 0.12f, 0f), color, 0f); _shirtParts.Add(_torso.GetComponent<Renderer>());
            _pantsParts.Add(Part(_body, kit.Box(0.52f, 0.10f, 0.30f, -0.22f, 0f), leg, 0f).GetComponent<Renderer>());   // belt at the waist
            _head = AvatarBase.Pivot(_body, "Head", 0f, 0.6f, 0f);
            Part(_head, kit.Box(0.27f, 0.30f, 0.28f, 0f, 0f), face, 0f);
            _hair = Part(_head, kit.Box(0.29f, 0.08f, 0.30f, 0.15f, -0.01f), boot, 0f);   // dark brown top strip
            _hood = Part(_head, kit.Box(0.33f, 0.24f, 0.30f, 0.08f, -0.035f), HideColor, 0f);
            // The hood starts inactive and is shown only while the head slot holds a hide piece;
            // it is a child of the head pivot so it follows head rotation.
            _hood.gameObject.SetActive(false);                                            // hidden until hide armor is worn

            Mesh upperArm = kit.Box(0.14f, 0.60f, 0.15f, -0.28f, 0f);
            Mesh handM    = kit.Box(0.12f, 0.12f, 0.12f, -0.62f, 0f);
            _armL  = AvatarBase.Pivot(_body, "ArmL", -0.33f, 0.37f, 0f);   // at the shoulder
            _shirtParts.Add(Part(_armL, upperArm, color, 0f).GetComponent<Renderer>());
            Part(_armL, handM, face, 0f);
            _armR  = AvatarBase.Pivot(_body, "ArmR", 0.33f, 0.37f, 0f);
            _shirtParts.Add(Part(_armR, upperArm, color, 0f).GetComponent<Renderer>());
            Part(_armR, handM, face, 0f);
            _grip  = AvatarBase.Pivot(_armR, "Grip", 0f, -0.62f, 0f);              // hand position: the held item follows the arm
            // The grip points the item forward out of a downward-hanging hand, tipped by 14.32
            // degrees (0.25 radian); this becomes the rest rotation.
            _grip.localRotation = Quaternion.Euler(14.323945f, 0f, 0f) * Quaternion.LookRotation(Vector3.down, Vector3.forward);
            _gripRest = _grip.localRotation;

            Mesh upperLeg = kit.Box(0.19f, 0.80f, 0.21f, -0.4f, 0f);
            Mesh foot     = kit.Box(0.20f, 0.14f, 0.27f, -0.8f, 0.03f);
            _legL = AvatarBase.Pivot(_body, "LegL", -0.13f, -0.3f, 0f);
            _pantsParts.Add(Part(_legL, upperLeg, leg, 0f).GetComponent<Renderer>());
            _bootParts.Add(Part(_legL, foot, boot, 0f).GetComponent<Renderer>());
            _legR = AvatarBase.Pivot(_body, "LegR", 0.13f, -0.3f, 0f);
            _pantsParts.Add(Part(_legR, upperLeg, leg, 0f).GetComponent<Renderer>());
            _bootParts.Add(Part(_legR, foot, boot, 0f).GetComponent<Renderer>());
        }

        // ---- state -----------------------------------------------------------------------------------------

        public override void SetHealth(float fraction)
        {
            if (Disposed) return;
            AvatarKit.SetHealthBar(_healthBar, fraction);
        }

        public override void SetHeld(string itemId)
        {
            if (Disposed) return;
            if (_isLocal && AvatarDevOverrides.Held != null) itemId = AvatarDevOverrides.Held;  // dev panel override
            string kind = HeldItemMeshes.KindFor(itemId);
            // Unchanged item kinds return early so the held models are not toggled each update.
            if (kind == _heldKind) return;
            _heldKind = kind;
            ShowHeld();
        }

        public override void SetCrossbow(bool loaded, float reloadProgress)
        {
            _crossbowLoaded = loaded;
            _crossbowReload = reloadProgress;
        }

        // The held crossbow: rebuild its model for the loaded/reload state and pose the arms while
        // reloading. Called per frame after the base pose animation.
        private void AnimateCrossbow(float dt)
        {
            if (_heldKind != "crossbow") return;
            if (_isLocal && AvatarDevOverrides.CrossbowReload >= 0f) _crossbowReload = AvatarDevOverrides.CrossbowReload;
            else if (_crossbowReload >= 0f)
                _crossbowReload = Mathf.Min(1f, _crossbowReload + dt / GameConfig.CrossbowReloadSeconds);
            bool loaded = _crossbowLoaded || (_isLocal && AvatarDevOverrides.CrossbowLoaded);
            if (_held.TryGetValue(_heldKind, out Transform model))
                model.GetComponent<MeshFilter>().sharedMesh =
                    HeldItemMeshes.BuildCrossbow(Kit, loaded, Mathf.Max(0f, _crossbowReload));

            if (_rig != null)
            {
                _rig.ApplyCrossbowPose(_crossbowReload);
                return;
            }
            if (_armL == null || _armR == null) return;                       // procedural avatar reload pose
            float rot = _crossbowReload < 0f ? 0f : Mathf.Sin(_crossbowReload * Mathf.PI);
            // These rotations are applied on top of the pose set this frame; rot = sin(progress *
            // PI) peaks at mid-reload (0.5) and is 0 at start and end.
            _armL.localRotation *= Quaternion.Euler(-55f + rot * 25f, 0f, -20f);
            _armR.localRotation *= Quaternion.Euler(-60f + rot * 20f, 0f, 10f);
        }

        // the held torch lights when the server bit (or the dev toggle) says so, while visible
        public override void SetHeldLit(bool lit)
        {
            _heldLit = lit;
            // The torch glows only while it is the shown item and the avatar is visible, so hiding
            // the body also puts the light out.
            if (_torch != null) _torch.SetLit((lit || HeldTorchVisual.DevLit) && Visible && _heldKind == "torch");
        }

        public override void SetVisible(bool visible)
        {
            base.SetVisible(visible);
            // Re-evaluates the torch light, since it depends on visibility.
            SetHeldLit(_heldLit);
        }

        public override void SetStance(string stance)
        {
            if (Disposed) return;
            // Any unknown stance string falls back to "stand".
            _stance = stance == "crouch" || stance == "prone" ? stance : "stand";
        }

        // ---- armor visuals ---------------------------------------------------------------------------------
        // Per-slot looks: a hide-tier piece is a hide TINT on the body part it covers, a copper or
        // steel piece is a plate group over it. The legacy bitmask (head 1, chest 2, legs 4, feet 8)
        // means hide per set bit until item ids have been seen; after that a set bit keeps the
        // item-derived look.
        public override void SetArmor(int mask)
        {
            // Maps one bit of the legacy mask to a slot look. Before item ids arrive, a set bit
            // means hide; afterwards a cleared bit empties the slot and a set bit keeps the item
            // look, or hide if the slot was empty.
            ArmorLook M(ArmorLook cur, int bit)
            {
                bool has = (mask & bit) != 0;
                if (!_armorItemsSeen)                   // legacy bitmask: hide-tier per bit
                    return has ? ArmorLook.Hide : ArmorLook.None;
                if (!has) return ArmorLook.None;
                return cur != ArmorLook.None ? cur : ArmorLook.Hide;   // item wins, bit recovers it
            }
            if (Disposed) return;
            // A dev armor override replaces the mask entirely on the local player.
            if (_isLocal && AvatarDevOverrides.Armor != null) { SetArmorItems(AvatarDevOverrides.Armor); return; }
            ApplyArmor(M(_aHead, 1), M(_aChest, 2), M(_aLegs, 4), M(_aFeet, 8));
        }

        // authoritative per-slot item ids (head/chest/legs/feet; nulls = empty)
        public override void SetArmorItems(IReadOnlyList<string> items)
        {
            // A shorter list leaves the remaining slots empty.
            string At(int i) => i < items.Count ? items[i] : null;
            if (Disposed || items == null) return;
            if (_isLocal && AvatarDevOverrides.Armor != null) items = AvatarDevOverrides.Armor;
            _armorItemsSeen = true;
            ApplyArmor(ArmorLooks.For(At(0)), ArmorLooks.For(At(1)),
                       ArmorLooks.For(At(2)), ArmorLooks.For(At(3)));
        }

        private void ApplyArmor(ArmorLook head, ArmorLook chest, ArmorLook legs, ArmorLook feet)
        {
            // Nothing is rebuilt or re-tinted if all four slots are unchanged.
            if (head == _aHead && chest == _aChest && legs == _aLegs && feet == _aFeet) return;
            _aHead = head; _aChest = chest; _aLegs = legs; _aFeet = feet;
            if (_isLocal) Kit.LocalChest = chest;

            if (_rig != null)
            {
                _rig.ApplyArmor(head, chest, legs, feet, Kit.Characters);
                if (_rig.Shirt != null)
                    SetRendererColor(_rig.Shirt, chest == ArmorLook.Hide || chest == ArmorLook.Mail ? Color.white : ShirtTone);
                if (_rig.Pants != null)
                    SetRendererColor(_rig.Pants, legs == ArmorLook.Hide ? Color.white : PantsTone);
                if (_rig.Boots != null)
                {
                    SetRendererColor(_rig.Boots,
                        feet == ArmorLook.Hide ? new Color(0.80f, 0.75f, 0.70f) :      // tan hide
                        feet == ArmorLook.Copper ? Color.white :                       // the Rig's own copper mesh
                        feet == ArmorLook.Steel ? Color.white : BootTone);
                }
                // The rig handles its own plates, so the box-avatar plate groups below are never
                // built in rig mode.
                return;
            }
            foreach (Renderer r in _shirtParts)
                SetRendererColor(r, chest == ArmorLook.Mail ? WorldPalette.Srgb(0x929BA3) : chest == ArmorLook.Hide ? HideColor : _color);
            foreach (Renderer r in _pantsParts) SetRendererColor(r, legs == ArmorLook.Hide ? HideColor : WorldPalette.Srgb(0x2F3238));
            foreach (Renderer r in _bootParts)
                SetRendererColor(r, feet == ArmorLook.Steel ? WorldPalette.Srgb(0x9AA9B7)   // steel boots
                                  : feet == ArmorLook.Hide ? HideDark
                                  : feet == ArmorLook.Copper ? CopperColor : WorldPalette.Srgb(0x3B2B20));
            if (_hood != null) _hood.gameObject.SetActive(head == ArmorLook.Hide);
            // The hair strip shows only with no head armor at all.
            if (_hair != null) _hair.gameObject.SetActive(head == ArmorLook.None);   // any helmet hides the hair strip

            // Copper and steel share one plate group; TintPlate afterwards picks the color.
            ShowCopper(ref _cuHelmet, head == ArmorLook.Copper || head == ArmorLook.Steel, BuildCopperHelmet);
            ShowCopper(ref _cuChest,  chest == ArmorLook.Copper || chest == ArmorLook.Steel, BuildCopperChest);
            ShowCopper(ref _cuGreaves,  legs == ArmorLook.Copper || legs == ArmorLook.Steel, () => BuildCopperGreave(_legL));
            ShowCopper(ref _cuGreavesR, legs == ArmorLook.Copper || legs == ArmorLook.Steel, () => BuildCopperGreave(_legR));
            TintPlate(_cuHelmet, head); TintPlate(_cuChest, chest);
            TintPlate(_cuGreaves, legs); TintPlate(_cuGreavesR, legs);
        }

        // steel pieces re-tint the copper plate groups
        private void TintPlate(GameObject group, ArmorLook look)
        {
            if (group == null) return;
            foreach (Renderer r in group.GetComponentsInChildren<Renderer>())
                SetRendererColor(r, look == ArmorLook.Steel ? WorldPalette.Srgb(0x9AA9B7) : CopperColor);
        }

        // cache built on first wear, then just toggled (no per-frame cost)
        private static void ShowCopper(ref GameObject group, bool on, Func<GameObject> build)
        {
            // A group is built only the first time it is needed and never destroyed here; later
            // changes only toggle it.
            if (on && group == null) group = build();
            // activeSelf is checked first so SetActive is not called when nothing changes.
            if (group != null && group.activeSelf != on) group.SetActive(on);
        }

        // a named child holding one plate group
        private GameObject CopperGroup(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        private void Plate(Transform parent, Mesh mesh, bool patina = false)
        {
            // Patina bands are less glossy than the shiny plate blocks.
            Part(parent, mesh, patina ? CopperPatina : CopperColor, patina ? 0.1f : 0.9f);   // shiny metal blocks
        }

        // copper head armor: cap, patina brow band, crest ridge and nose bar over the head
        private GameObject BuildCopperHelmet()
        {
            var g = CopperGroup(_head, "CopperHelmet");
            var t = g.transform;
            Plate(t, Kit.Box(0.31f, 0.16f, 0.32f, 0.12f, -0.01f));            // cap
            Plate(t, Kit.Box(0.33f, 0.035f, 0.34f, 0.05f, -0.01f), true);     // brow band
            Plate(t, Kit.Box(0.045f, 0.15f, 0.025f, -0.01f, 0.15f));          // crest ridge
            Plate(t, Kit.Box(0.07f, 0.030f, 0.21f, 0.215f, -0.01f));          // nose bar
            return g;
        }

        // copper chest over the shirt block: front plate, hem and collar, rear plate and rear collar
        private GameObject BuildCopperChest()
        {
            var g = CopperGroup(_body, "CopperChest");
            var t = g.transform;
            Plate(t, Kit.Box(0.54f, 0.34f, 0.33f, 0.26f, 0f));                 // front plate
            Plate(t, Kit.Box(0.53f, 0.10f, 0.32f, 0.04f, 0f));                 // plate hem
            Plate(t, Kit.Box(0.52f, 0.02f, 0.31f, 0.095f, 0f), true);          // collar
            Plate(t, Kit.Box(0.535f, 0.10f, 0.325f, -0.065f, 0f));             // rear plate
            Plate(t, Kit.Box(0.525f, 0.02f, 0.315f, -0.012f, 0f), true);       // rear collar
            return g;
        }

        // copper greave: child of a leg pivot
        private GameObject BuildCopperGreave(Transform leg)
        {
            var g = CopperGroup(leg, "CopperGreave");
            var t = g.transform;
            Plate(t, Kit.Box(0.215f, 0.30f, 0.235f, -0.56f, 0.006f));          // z-thickness 0.235 clears the shin block (0.21)
            Plate(t, Kit.Box(0.205f, 0.09f, 0.240f, -0.37f, 0.010f));          // knee flare
            Plate(t, Kit.Box(0.20f, 0.02f, 0.235f, -0.42f, 0.008f), true);     // patina band
            return g;
        }

        // ---- held item ---------------------------------------------------------------------------------------

        private void ShowHeld()
        {
            if (_grip == null) return;
            // Each kind's model is built once and cached in _held; a kind whose mesh builder
            // returns null is left unbuilt and can be retried on a later call.
            if (!string.IsNullOrEmpty(_heldKind) && !_held.ContainsKey(_heldKind))
            {
                Mesh mesh = HeldItemMeshes.Build(Kit, _heldKind);
                if (mesh != null)
                {
                    string cls = HeldItemMeshes.GripClass(_heldKind);
                    // metal items take the rig's held-metal material when there is one
                    Material metalMaterial = HeldItemMeshes.IsMetal(_heldKind) ? Kit.Characters?.HeldMetal : null;
                    // Metal items glow most, hatchets middle, everything else slightly.
                    float gloss = HeldItemMeshes.IsMetal(_heldKind) ? 0.9f
                                   : cls == "hatchet" ? 0.6f : 0.15f;
                    Transform part = Part(_grip, mesh, Color.white, gloss, true, metalMaterial);
                    _held[_heldKind] = part;
                    if (_heldKind == "torch")
                        _torch = HeldTorchVisual.Create(part, part.gameObject.layer);
                }
            }
            // refresh the torch light for the newly shown item
            if (_torch != null) _torch.SetLit((_heldLit || HeldTorchVisual.DevLit) && Visible && _heldKind == "torch");
            // Exactly one cached model, the current kind, stays active.
            foreach (var kv in _held)
                if (kv.Value != null) kv.Value.gameObject.SetActive(kv.Key == _heldKind);
        }

        // shows or hides everything at the hand anchor
        private void SetHeldVisible(bool visible)
        {
            if (_grip != null && _grip.gameObject.activeSelf != visible) _grip.gameObject.SetActive(visible);
        }

        // ---- animation -------------------------------------------------------------------------------------

        protected override void OnAnimate(string anim, float dt)
        {
            // dev panel: force the animation and the facing (relative to the camera) on the local player
            if (_isLocal)
            {
                if (AvatarDevOverrides.Anim != null) anim = AvatarDevOverrides.Anim;
                if (AvatarDevOverrides.Yaw.HasValue)
                {
                    // Falls back to the first camera when none is tagged main; the yaw override
                    // applies only when a camera exists and its forward is not straight up or
                    // down.
                    Camera cam = Camera.main ?? (Camera.allCamerasCount > 0 ? Camera.allCameras[0] : null);
                    if (cam != null)
                    {
                        Vector3 f = cam.transform.forward; f.y = 0f;
                        if (f.sqrMagnitude > 1e-6f)
                            Go.transform.rotation = Quaternion.LookRotation(f) * Quaternion.Euler(0f, AvatarDevOverrides.Yaw.Value, 0f);
                    }
                }
            }

            // horizontal speed from position spacing (smoothed)
            Vector3 p = Go.transform.position;
            // The first frame only records a position, and a near-zero dt is skipped to avoid
            // dividing by it.
            if (_hasLastPos && dt > 1e-5f)
            {
                Vector3 d = p - _lastPos; d.y = 0f;
                // Instant speed is capped at 12 so a teleport or position snap cannot spike the
                // walk blend.
                float inst = Mathf.Min(d.magnitude / dt, 12f);
                _speed = AvatarBase.Damp(_speed, inst, 6f, dt);
            }
            _lastPos = p;
            _hasLastPos = true;

            string stance = _isLocal && AvatarDevOverrides.Stance != null ? AvatarDevOverrides.Stance : _stance;
            if (_rig != null)
            {
                _rig.Animate(anim, dt, _speed, _heldKind, stance);
                // The crossbow pose multiplies onto the base pose, so it must run after the rig or
                // box pose for this frame.
                if (anim != "dead" && anim != "swim") AnimateCrossbow(dt);
                // While the rig reports the item as released, the whole hand anchor stays hidden.
                SetHeldVisible((anim != "swim" || _heldKind == "torch" || _heldKind == "fishing_rod") && !_rig.HeldReleased);
                return;
            }
            AnimateProcedural(anim, stance, dt);
            if (anim != "dead" && anim != "swim") AnimateCrossbow(dt);
        }

        protected override void OnDispose()
        {
            // The eye material is a runtime copy owned by this avatar and must be destroyed with
            // it.
            if (_agarthaEyes != null) UnityEngine.Object.Destroy(_agarthaEyes);
            _rig?.Dispose();
        }

        // procedural limb poses (damped) driving the box-avatar's pivots
        private void AnimateProcedural(string anim, string stance, float dt)
        {
            _time += dt;
            float armLT = 0f, armRT = 0f, legLT = 0f, legRT = 0f, spreadT = 0f, tiltT = 0f, bodyT = 1.15f, headT = 0f;
            float twistT = 0f, scaleT = 1f;
            bool armOwn = false; float armROwn = 0f, armSpeed = 0f, aimT = 0f; bool aiming = false;

            switch (anim)
            {
                case "walk":
                case "run": {
                    bool run = anim == "run";
                    _phase += dt * (run ? 11.5f : 7.5f);
                    float amp = run ? 0.95f : 0.55f;
                    float s = Mathf.Sin(_phase);
                    legLT = s * amp; legRT = -s * amp;                  // left leg forward = right leg back
                    armLT = -s * amp * 0.85f; armRT = s * amp * 0.85f;  // arms swing opposite their legs
                    tiltT = run ? -0.18f : -0.04f;
                    bodyT = 1.15f + Mathf.Abs(Mathf.Cos(_phase)) * (run ? 0.07f : 0.035f);   // walk bob
                    break;
                }
                case "jump": {
                    legLT = 0.75f; legRT = 0.35f;
                    armLT = armRT = -0.40f;
                    spreadT = 0.7f; bodyT = 1.25f;
                    break;
                }
                case "swim": {
                    _phase += dt * 4.5f;
                    tiltT = -1.25f; bodyT = 1.05f;
                    // _phase % TwoPi keeps the arm angle within one turn so it does not grow
                    // without bound; the left arm is half a turn ahead of the right.
                    armLT = (_phase % TwoPi) + Mathf.PI;                 // arms cycle a full circle (paddling)
                    armRT = (_phase % TwoPi);
                    legLT = Mathf.Sin(_phase * 2.2f) * 0.35f;            // leg kick
                    legRT = -legLT;
                    headT = 1f;
                    break;
                }
                case "chop": {
                    // One strike cycle lasts 0.40 s; the timer wraps at 1 so holding the strike
                    // loops it.
                    _chopT = (_chopT + dt / 0.40f) % 1f;
                    float cc = _chopT;                                   // loops while the strike is held
                    // Wind-up over 0..0.55 rises from 0.7 to 2.85, downswing to 0.45 by 0.75, then
                    // recovery back to 0.7 at 1, so the cycle joins up seamlessly when it wraps.
                    float swing = cc < 0.55f ? 0.7f + 2.15f * Mathf.Sin(cc / 0.55f * Mathf.PI * 0.5f)   // 0.7 up -> 2.85
                                : cc < 0.75f ? 2.85f - 2.40f * ((cc - 0.55f) / 0.20f)                  // downswing
                                : 0.45f + 0.25f * ((cc - 0.75f) / 0.25f);                              // recover
                    armOwn = true; armROwn = swing;
                    armLT = swing * 0.45f;
                    // Twist follows the swing: -0.25 at no swing up to +0.25 at the 2.85 peak.
                    twistT = -0.25f + 0.5f * (swing / 2.85f);
                    tiltT = cc > 0.55f && cc < 0.80f ? -0.12f : 0f;
                    break;
                }
                case "aim":
                case "throw": {
                    if (anim == "throw")
                    {
                        // With a dev phase in 0..1, the throw timer is pinned to phase * 0.4 s,
                        // the full throw length, so one pose can be frozen.
                        _throwT = _isLocal && AvatarDevOverrides.Phase >= 0f ? AvatarDevOverrides.Phase * 0.4f : _throwT + dt;
                        // e ramps 0 to 1 between 15% and 55% of the 0.4 s throw; for example at
                        // _throwT = 0.14 s, e = (0.35 - 0.15) / 0.40 = 0.5, and smoothstep gives
                        // aimT = 0.5.
                        float e = Mathf.Clamp01((_throwT / 0.4f - 0.15f) / 0.40f);
                        aimT = e * e * (3f - 2f * e);
                    }
                    aiming = true; armOwn = true;
                    armROwn = Mathf.Lerp(3.55f, 0.85f, aimT);
                    armSpeed = anim == "throw" ? 30f : 12f;              // a real release snap
                    armLT = Mathf.Lerp(1.45f, -0.35f, aimT);
                    twistT = Mathf.Lerp(0.38f, -0.30f, aimT);
                    tiltT = Mathf.Lerp(0.04f, -0.20f, aimT);             // lean into the release
                    spreadT = 0.12f;
                    if (_speed > 0.6f)                                   // moving aim: legs step, arms hold the draw
                    {
                        _phase += dt * 7.5f;
                        float sw = Mathf.Sin(_phase);
                        legLT = sw * 0.45f; legRT = -sw * 0.45f;
                    }
                    break;
                }
                case "dead":
                    tiltT = 1.45f; bodyT = 0.30f;
                    armLT = armRT = 0.35f; spreadT = 0.55f;
                    legLT = 0.05f; legRT = -0.08f;
                    headT = -0.20f;
                    break;
                default: {                                           // idle: gentle breathing, arms resting at the sides
                    float br = Mathf.Sin(_time * 2.1f);
                    scaleT = 1f + br * 0.015f;
                    armLT = 0.04f + br * 0.02f;
                    armRT = armLT;
                    spreadT = 0.05f;
                    break;
                }
            }

            // The timers reset whenever their animation stops, so the next chop or throw starts
            // from the beginning.
            if (anim != "chop") _chopT = 0f;
            if (anim != "throw") _throwT = 0f;

            // Stance layers over the pose: crouch lowers the body and bends the legs, prone lays it flat.
            if (anim != "swim" && anim != "dead" && anim != "jump" && stance != "stand")
            {
                bool wk = anim == "walk" || anim == "run";
                float s = wk ? Mathf.Sin(_phase) : 0f;
                if (stance == "crouch")
                {
                    bodyT = 0.78f; tiltT = -0.30f;
                    legLT = 1.0f + s * 0.30f; legRT = 1.0f - s * 0.30f;
                    // Crouched arm swing is skipped while chopping or aiming so those poses keep
                    // their arms.
                    if (anim != "chop" && !aiming) { armLT = 0.30f - s * 0.30f; armRT = 0.30f + s * 0.30f; }
                }
                else if (stance == "prone")
                {
                    // Subtracting part of the phase advance already added by walk/run slows the
                    // crawl cycle; for example walking adds 7.5 per second and this takes 4.5 off,
                    // leaving 3.
                    if (wk) _phase -= dt * (anim == "run" ? 8f : 4.5f);   // slower limb cycle when crawling
                    bodyT = 0.20f; tiltT = -1.45f; headT = 1f;
                    legLT = s * 0.2f; legRT = -s * 0.2f;
                    armLT = 2.5f + s * 0.45f; armRT = 2.5f - s * 0.45f;  // arms reach into the crawl
                    spreadT = 0.25f;
                    // Prone takes the right arm back from an owned chop or aim pose so both arms
                    // follow the crawl.
                    armOwn = false;
                }
            }

            // k is a per-frame blend factor capped at 1 so a long frame lands exactly on the
            // target instead of overshooting; at 60 fps dt*14 is about 0.23 of the remaining gap
            // per frame.
            float k = Mathf.Min(1f, dt * 14f);
            _legLx += (legLT - _legLx) * k;
            _legRx += (legRT - _legRx) * k;
            if (anim == "swim")
            {
                // Swim arms are set directly, not damped, because the target jumps from about 2*PI
                // back to 0 each paddle cycle and damping would spin the arm backwards.
                _armLx = armLT; _armRx = armRT;
            }
            else
            {
                // Wrapping the current angle by TwoPi before damping keeps it in step with swim
                // targets, which can grow up to about 2*PI + PI; without it, leaving swim would
                // unwind the arm through whole turns.
                _armLx = AvatarBase.Damp(_armLx % TwoPi, armLT, 14f, dt);
                // an owned right arm eases at its own speed, or snaps when the speed is 0
                _armRx = armOwn
                    ? (armSpeed > 0f ? AvatarBase.Damp(_armRx % TwoPi, armROwn, armSpeed, dt) : armROwn)
                    : AvatarBase.Damp(_armRx % TwoPi, armRT, 14f, dt);
            }
            _armLz = AvatarBase.Damp(_armLz, -spreadT, 10f, dt);
            _armRz = AvatarBase.Damp(_armRz, spreadT, 10f, dt);
            _tilt = AvatarBase.Damp(_tilt, tiltT, 8f, dt);
            _twist = AvatarBase.Damp(_twist, twistT, 18f, dt);
            _bodyY = AvatarBase.Damp(_bodyY, bodyT, 12f, dt);
            _headX = AvatarBase.Damp(_headX, headT, 8f, dt);

            _torso.localScale = new Vector3(1f, scaleT, 1f);    // breathing scales the torso only
            _body.localPosition = new Vector3(0f, _bodyY, 0f);
            _body.localRotation = Quaternion.Euler(-_tilt * RadToDeg, -_twist * RadToDeg, 0f);
            _head.localRotation = Quaternion.Euler(-_headX * RadToDeg, 0f, 0f);
            _legL.localRotation = Quaternion.Euler(-_legLx * RadToDeg, 0f, 0f);
            _legR.localRotation = Quaternion.Euler(-_legRx * RadToDeg, 0f, 0f);
            _armL.localRotation = Quaternion.Euler(-_armLx * RadToDeg, 0f, _armLz * RadToDeg);
            _armR.localRotation = Quaternion.Euler(-_armRx * RadToDeg, 0f, _armRz * RadToDeg);

            // while aiming, the held item points along the throw direction; afterwards it returns to rest
            if (aiming && _grip != null)
            {
                Vector3 up = Vector3.Lerp(new Vector3(0f, 0.12f, 1f), new Vector3(0f, -0.5f, 0.85f), aimT).normalized;
                // forward is perpendicular to up and the body's right axis, so LookRotation gets a
                // valid, non-parallel pair.
                Vector3 forward = Vector3.Cross(up, Vector3.right).normalized;
                // The arm's rotation is divided out so the grip points along the world-facing
                // throw direction in body space regardless of how far the right arm is raised.
                _grip.localRotation = Quaternion.Inverse(_armR.localRotation) * Quaternion.LookRotation(forward, up);
                _gripAimed = true;
            }
            else if (_gripAimed && _grip != null)
            {
                // Restores the grip rotation captured at build time, once, so non-aiming poses do
                // not keep rewriting it every frame.
                _grip.localRotation = _gripRest;
                _gripAimed = false;
            }
            // the thrown item leaves the hand once the throw is under way
            SetHeldVisible((anim != "swim" || _heldKind == "torch" || _heldKind == "fishing_rod")
                           && !(anim == "throw" && _throwT >= 0.13f));
        }

        // ---- fields ----------------------------------------------------------------------------------------

        private static readonly Color HideColor = WorldPalette.Srgb(0x8A6644);
        private static readonly Color HideDark = WorldPalette.Srgb(0x5C4128);
        private static readonly Color CopperColor = WorldPalette.Srgb(0xB8693D);
        private static readonly Color CopperPatina = WorldPalette.Srgb(0x4F8A74);
        private static readonly Color PantsTone = new Color(0.88f, 0.84f, 0.78f);
        private static readonly Color BootTone = new Color(0.95f, 0.90f, 0.85f);

        private RectTransform _healthBar;
        private readonly Color _color;
        private readonly bool _isLocal;
        private Transform _grip;
        private string _heldKind = "hatchet";
        private string _stance = "stand";   // "stand" | "crouch" | "prone"
        private readonly Dictionary<string, Transform> _held = new Dictionary<string, Transform>();
        private HeldTorchVisual _torch;             // light of the held torch
        private bool _heldLit;                      // server bit: the held torch is lit
        private float _crossbowReload = -1f;        // -1 = not reloading · 0..1 = reload progress
        private bool _crossbowLoaded;
        private readonly List<Renderer> _shirtParts = new List<Renderer>();
        private readonly List<Renderer> _pantsParts = new List<Renderer>();
        private readonly List<Renderer> _bootParts = new List<Renderer>();
        private Vector3 _lastPos;
        private bool _hasLastPos;
        private float _speed;
        private Quaternion _gripRest = Quaternion.identity;
        private bool _gripAimed;
        private ArmorLook _aHead, _aChest = ArmorLook.None, _aLegs, _aFeet;
        private bool _armorItemsSeen;                  // set once per-slot item ids have arrived
        private GameObject _cuHelmet, _cuChest, _cuGreaves, _cuGreavesR;

        private readonly HumanRig _rig;
        private Material _agarthaEyes;              // runtime copy with the bright eye emission

        private Transform _body, _torso, _head, _armL, _armR, _legL, _legR;
        private Transform _hood, _hair;              // hood (hide helmet) / hair strip
        private float _phase, _time, _bodyY = 1.15f;
        private float _tilt, _twist, _headX, _legLx, _legRx, _armLx, _armRx, _armLz, _armRz;
        private float _chopT, _throwT;   // strike and throw timers
    }
}
