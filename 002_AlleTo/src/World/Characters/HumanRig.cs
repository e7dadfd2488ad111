using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlleTo.World.Characters
{
    /// <summary>
    /// The realistic humanoid: the human model of <see cref="CharacterAssets"/> with its hair and beard
    /// on the head, clothing shells grown from the body mesh, plate armor made on first wear, and the
    /// named clips sampled for each animation. <see cref="TryCreate"/> gives null when the model or its
    /// clips are not shipped, and the player keeps the box avatar.
    /// </summary>
    internal sealed class HumanRig
    {
        public readonly Transform Root;
        /// <summary>The model's own renderers (body, eyes, brows) and the beard, on the skin, eye and hair materials.</summary>
        public readonly List<Renderer> SkinRenderers = new List<Renderer>();
        public readonly Renderer Hair, Shirt, Pants, Boots, Hood;
        /// <summary>The held item's anchor in the right hand: +Y across the fist, +Z along the fingers.</summary>
        public readonly Transform Grip;
        /// <summary>Told of every renderer the rig makes after it was built (armor plates).</summary>
        public Action<Renderer> RendererCreated;
        /// <summary>0..1 holds the chop or throw at that point of its clip; below 0 they play.</summary>
        public float StrikePhase = -1f;
        /// <summary>True once a throw has let go of the held item.</summary>
        public bool HeldReleased { get; private set; }

        private readonly Animator _animator;
        private readonly SkinnedMeshRenderer _body;
        private readonly HumanBodyBones[] _regions;
        private readonly Dictionary<ClothingBuilder.Garment, Renderer> _plates = new Dictionary<ClothingBuilder.Garment, Renderer>();
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        private readonly CharacterAssets _assets;
        private string _clip;
        private float _time;

        public static HumanRig TryCreate(CharacterAssets assets, Transform root)
        {
            if (assets == null || !assets.HumanReady) return null;
            GameObject model = UnityEngine.Object.Instantiate(assets.HumanModel, root, false);
            Animator animator = model.GetComponent<Animator>();
            SkinnedMeshRenderer body = null;
            foreach (var smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smr.sharedMesh != null && (body == null || smr.sharedMesh.vertexCount > body.sharedMesh.vertexCount)) body = smr;
            if (animator == null || animator.avatar == null || !animator.avatar.isHuman || body == null
                || animator.GetBoneTransform(HumanBodyBones.RightHand) == null)
            {
                UnityEngine.Object.Destroy(model);
                return null;
            }
            return new HumanRig(assets, model, animator, body);
        }

        private HumanRig(CharacterAssets assets, GameObject model, Animator animator, SkinnedMeshRenderer body)
        {
            _assets = assets;
            _animator = animator;
            _body = body;
            Root = model.transform;
            model.name = "HumanRig";
            animator.applyRootMotion = false;
            Mesh lean = assets.LeanBody(body, animator);
            if (lean != null) body.sharedMesh = lean;
            _regions = ClothingBuilder.MapBones(animator, body.bones);

            // The imported surfaces are swapped for the runtime ones by name.
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    string name = mats[i] != null ? mats[i].name.ToLowerInvariant() : "";
                    mats[i] = name.Contains("eye") ? assets.Eyes
                            : name.Contains("hair") || name.Contains("brow") || name.Contains("lash") ? assets.Hair : assets.Skin;
                }
                r.sharedMaterials = mats;
                SkinRenderers.Add(r);
            }
            Transform head = animator.GetBoneTransform(HumanBodyBones.Head);
            Hair = Attach(assets.HairModel, head);
            Renderer beard = Attach(assets.BeardModel, head);
            if (beard != null) SkinRenderers.Add(beard);

            Shirt = Garment(ClothingBuilder.Garment.Shirt, 0.02f, assets.Cloth);
            Pants = Garment(ClothingBuilder.Garment.Pants, 0.025f, assets.Trousers);
            Boots = Garment(ClothingBuilder.Garment.Boots, 0.03f, assets.Leather);
            Hood = Garment(ClothingBuilder.Garment.Hood, 0.035f, assets.Hide);
            if (Hood != null) Hood.gameObject.SetActive(false);

            // The grip sits 80% of the way from the wrist to the knuckles and a third of that
            // toward the palm, taken in the rest pose and carried by the hand from then on.
            Transform hand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            Transform middle = animator.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
            Transform index = animator.GetBoneTransform(HumanBodyBones.RightIndexProximal);
            Transform little = animator.GetBoneTransform(HumanBodyBones.RightLittleProximal);
            Vector3 fingers = middle != null ? middle.position - hand.position : -Root.up * 0.09f;
            Vector3 across = index != null && little != null ? index.position - little.position : Root.forward;
            Grip = new GameObject("Grip").transform;
            Grip.SetParent(hand, false);
            Grip.SetPositionAndRotation(hand.position + fingers * 0.8f + Vector3.Cross(fingers, across.normalized) * 0.34f,
                                        Quaternion.LookRotation(fingers, across));
        }

        // A hair or beard model laid on in the rest pose, then carried by the head bone.
        private Renderer Attach(GameObject prefab, Transform head)
        {
            if (prefab == null || head == null) return null;
            GameObject part = UnityEngine.Object.Instantiate(prefab, Root, false);
            part.transform.SetParent(head, true);
            Renderer r = part.GetComponentInChildren<Renderer>(true);
            if (r != null) r.sharedMaterial = _assets.Hair;
            return r;
        }

        // A shell of the body mesh skinned to the body's bones, or null when it cannot be grown.
        private Renderer Garment(ClothingBuilder.Garment garment, float thickness, Material material)
        {
            Mesh mesh = ClothingBuilder.Build(_body.sharedMesh, _regions, garment, thickness);
            if (mesh == null) return null;
            _owned.Add(mesh);
            var go = new GameObject(garment.ToString());
            Transform t = go.transform, b = _body.transform;
            t.SetParent(b.parent, false);
            t.localPosition = b.localPosition;
            t.localRotation = b.localRotation;
            t.localScale = b.localScale;
            var skin = go.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = mesh;
            skin.bones = _body.bones;
            skin.rootBone = _body.rootBone;
            skin.localBounds = _body.localBounds;
            skin.sharedMaterial = material;
            return skin;
        }

        /// <summary>The legacy armor mask (head 1, chest 2, legs 4, feet 8): hide on each set bit.</summary>
        public void ApplyArmor(int mask, CharacterAssets assets)
        {
            ArmorLook Bit(int bit) => (mask & bit) != 0 ? ArmorLook.Hide : ArmorLook.None;
            ApplyArmor(Bit(1), Bit(2), Bit(4), Bit(8), assets);
        }

        /// <summary>Hide and mail are the clothing's material; copper and steel are plates over it.</summary>
        public void ApplyArmor(ArmorLook head, ArmorLook chest, ArmorLook legs, ArmorLook feet, CharacterAssets assets)
        {
            if (Hood != null) Hood.gameObject.SetActive(head == ArmorLook.Hide);
            // Any head armor covers the hair.
            if (Hair != null) Hair.gameObject.SetActive(head == ArmorLook.None);
            Plate(ClothingBuilder.Garment.Helmet, head, 0.05f, assets);
            Plate(ClothingBuilder.Garment.Cuirass, chest, 0.04f, assets);
            Plate(ClothingBuilder.Garment.Greaves, legs, 0.035f, assets);
            if (Shirt != null) Shirt.sharedMaterial = chest == ArmorLook.Hide ? assets.Hide : chest == ArmorLook.Mail ? assets.Mail : assets.Cloth;
            if (Pants != null) Pants.sharedMaterial = legs == ArmorLook.Hide ? assets.Hide : assets.Trousers;
            if (Boots != null)
                Boots.sharedMaterial = feet == ArmorLook.Hide ? assets.Hide : feet == ArmorLook.Copper ? assets.Copper
                                     : feet == ArmorLook.Steel ? assets.Steel : assets.Leather;
        }

        // A plate is grown on first wear (once: a failed build is not retried), then shown or hidden.
        private void Plate(ClothingBuilder.Garment garment, ArmorLook look, float thickness, CharacterAssets assets)
        {
            bool on = look == ArmorLook.Copper || look == ArmorLook.Steel;
            if (on && !_plates.ContainsKey(garment))
            {
                Renderer made = _plates[garment] = Garment(garment, thickness, null);
                if (made != null) RendererCreated?.Invoke(made);
            }
            if (!_plates.TryGetValue(garment, out Renderer plate) || plate == null) return;
            plate.gameObject.SetActive(on);
            if (on) plate.sharedMaterial = look == ArmorLook.Steel ? assets.Steel : assets.Copper;
        }

        /// <summary>
        /// Arms raised to hold the crossbow, eased while reloading (0..1; below 0 not reloading).
        /// Called after <see cref="Animate"/>, on top of the sampled pose.
        /// </summary>
        public void ApplyCrossbowPose(float reload)
        {
            float rot = reload < 0f ? 0f : Mathf.Sin(reload * Mathf.PI);
            Raise(HumanBodyBones.LeftUpperArm, 55f - rot * 25f);
            Raise(HumanBodyBones.RightUpperArm, 60f - rot * 20f);
        }

        // Swings a bone forward about the body's right axis.
        private void Raise(HumanBodyBones bone, float degrees)
        {
            Transform t = _animator.GetBoneTransform(bone);
            if (t != null) t.rotation = Quaternion.AngleAxis(-degrees, Root.right) * t.rotation;
        }

        /// <summary>
        /// Samples the clip for the animation, the speed (m/s), the held item and the stance.
        /// Loops repeat; death and the throw play once and hold; a missing clip falls back to idle.
        /// </summary>
        public void Animate(string anim, float dt, float speed, string heldKind, string stance)
        {
            bool crouch = stance == "crouch";
            string clip;
            switch (anim)
            {
                case "dead": clip = HumanClips.Death; break;
                case "swim": clip = speed > 0.5f ? HumanClips.SwimFwd : HumanClips.SwimIdle; break;
                case "jump": clip = HumanClips.Jump; break;
                // A spear is thrust; everything else is swung.
                case "chop": clip = HeldItemMeshes.GripClass(heldKind ?? "") == HeldItemMeshes.Spear ? HumanClips.Thrust : HumanClips.Chop; break;
                case "aim":
                case "throw": clip = HumanClips.Thrust; break;
                case "walk":
                case "run": clip = crouch ? HumanClips.CrouchFwd : speed > 5.5f ? HumanClips.Sprint : speed > 2.6f ? HumanClips.Jog : HumanClips.Walk; break;
                default: clip = crouch ? HumanClips.CrouchIdle : HumanClips.Idle; break;
            }
            if (!_assets.Clips.ContainsKey(clip)) clip = HumanClips.Idle;
            if (clip != _clip) { _clip = clip; _time = 0f; }
            else _time += dt;
            AnimationClip c = _assets.Clips[clip];
            float t = (anim == "chop" || anim == "throw") && StrikePhase >= 0f ? StrikePhase * c.length
                    : anim == "aim" ? 0f                                              // held at the wind-up
                    : anim == "dead" || anim == "throw" ? Mathf.Min(_time, c.length)
                    : Mathf.Repeat(_time, c.length);
            c.SampleAnimation(Root.gameObject, t);
            // The item leaves the hand a third of the way into the throw.
            HeldReleased = anim == "throw" && t >= c.length * 0.325f;
            // Prone has no clip: the standing pose is laid face down, centred over the root.
            bool prone = stance == "prone" && anim != "swim" && anim != "dead";
            Root.localRotation = prone ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity;
            Root.localPosition = prone ? new Vector3(0f, 0.15f, -0.9f) : Vector3.zero;
        }

        public void Dispose()
        {
            // The model itself goes with the avatar's root; the grown meshes are the rig's own.
            foreach (var o in _owned) if (o != null) UnityEngine.Object.Destroy(o);
            _owned.Clear();
        }
    }
}
