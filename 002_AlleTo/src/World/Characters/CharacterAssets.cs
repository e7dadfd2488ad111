using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlleTo.World.Characters
{
    /// <summary>
    /// Everything a humanoid character is made of, loaded once from
    /// Resources/AlleToCharacters: the rigged model, its hair and beard, the
    /// animation clips and one runtime material per surface. It also caches the animal
    /// materials, fur coats and the offsets used when an animal dies.
    /// </summary>
    internal sealed class CharacterAssets
    {
        public const string Folder = "AlleToCharacters/";
        public const string HumanModelName = "HumanMale";
        public const string HumanAnimsName = "HumanAnims";

        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int NormalMapId = Shader.PropertyToID("_NormalMap");
        private static readonly int RoughnessMapId = Shader.PropertyToID("_RoughnessMap");
        private static readonly int DetailNormalId = Shader.PropertyToID("_DetailNormalMap");

        public GameObject? HumanModel { get; private set; }
        /// <summary>The scalp hair and beard models, loaded beside the body.</summary>
        public GameObject? HairModel { get; private set; }
        public GameObject? BeardModel { get; private set; }
        /// <summary>The animation clips, keyed by their <see cref="HumanClips"/> name.</summary>
        public readonly Dictionary<string, AnimationClip> Clips = new();
        public Material? Skin;
        public Material? Eyes;
        public Material? Hair;
        public Material? Cloth;
        public Material? Leather;
        /// <summary>
        /// The hide armour: the shipped HideArmor material when there is one, otherwise
        /// procedural leather on the character shader.
        /// </summary>
        public Material? Hide;
        /// <summary>
        /// A second cloth for the trousers, from the hessian textures; the shirt cloth
        /// when those are missing.
        /// </summary>
        public Material? Trousers;
        /// <summary>
        /// Copper and steel, sharing the procedural copper normal and roughness maps.
        /// </summary>
        public Material? Copper;
        public Material? Steel;
        /// <summary>Steel with the procedural ring texture.</summary>
        public Material? Mail;
        /// <summary>
        /// Plain metal for held weapons: white base, vertex colours, no patina.
        /// </summary>
        public Material? HeldMetal;
        /// <summary>Dense fish-scale surface.</summary>
        public Material? FishSkin;

        /// <summary>
        /// The idle clip is required; other clips may be missing.
        /// </summary>
        public bool HumanReady => HumanModel != null && Skin != null && Cloth != null
                                  && Clips.ContainsKey(HumanClips.Idle);

        public static CharacterAssets Load()
        {
            var assets = new CharacterAssets();
            try { assets.LoadHuman(); }
            catch (Exception e)
            {
                Debug.LogWarning("[AlleTo.Characters] realistic player assets unavailable, " +
                                 "using the procedural avatar: " + e.Message);
                // A failure part-way can leave some materials set. Clearing the model alone is
                // enough to make HumanReady false.
                assets.HumanModel = null;
            }
            return assets;
        }

        private void LoadHuman()
        {
            HumanModel = Resources.Load<GameObject>(Folder + HumanModelName);
            if (HumanModel == null)
            {
                Debug.Log("[AlleTo.Characters] no " + Folder + HumanModelName +
                          " model in Resources: procedural player avatars.");
                return;
            }
            HairModel = Resources.Load<GameObject>(Folder + "HumanHair");
            BeardModel = Resources.Load<GameObject>(Folder + "HumanBeard");

            // Every clip in the animations file whose name maps to a HumanClips key;
            // the first one found for a key wins.
            var clips = Resources.LoadAll<AnimationClip>(Folder + HumanAnimsName);
            // A folder with no clips leaves Clips empty, so HumanReady stays false.
            if (clips != null)
                foreach (var clip in clips)
                    if (clip != null && !clip.legacy && !clip.name.StartsWith("__preview__")
                        && HumanClips.KeyFor(clip.name) is { } key && !Clips.ContainsKey(key))
                        Clips[key] = clip;

            var lit = Resources.Load<Material>(Folder + "CharacterLit");
            if (lit == null)
            {
                // Fall back to the shader itself when the material is missing.
                var shader = Shader.Find("AlleTo/CharacterLit");
                if (shader != null) { lit = new Material(shader) { name = "CharacterLit (fallback)" }; }
                // Only objects created here go into _owned. A Resources-loaded material is never
                // added, so Dispose never destroys a loaded asset.
                if (lit != null) _owned.Add(lit);
            }
            if (lit == null)
            {
                Debug.LogWarning("[AlleTo.Characters] material Resources/" + Folder
                                 + "CharacterLit missing: procedural player avatars.");
                return;
            }

            Skin = Make(lit, "HumanSkin", m =>
            {
                SetTex(m, BaseMapId, Tex("T_HumanSkin_Graded") ?? Tex("T_HumanSkin"));
                SetTex(m, NormalMapId, Tex("T_HumanSkin_Normal"));
                SetTex(m, RoughnessMapId, Tex("T_HumanSkin_Roughness"));
                SetTex(m, DetailNormalId, Tex("T_SkinDetail_Normal"));
                m.SetFloat("_DetailScale", 14f);            // the finest wrinkle, tiled over the body
                m.SetFloat("_DetailStrength", 0.45f);
                m.SetFloat("_Roughness", 1.2f);
                m.SetFloat("_Specular", 0.36f);
                m.SetFloat("_Subsurface", 1f);
                m.SetColor("_SubsurfaceColor", new Color(0.9f, 0.38f, 0.28f));
                m.SetFloat("_Transmission", 0.35f);
                m.SetFloat("_EnvReflection", 0.45f);     // skin is too rough a lobe for a strong ambient
            });
            Eyes = Make(lit, "HumanEyes", m =>
            {
                SetTex(m, BaseMapId, Tex("T_HumanEye_Graded") ?? Tex("T_HumanEye"));
                m.SetFloat("_Roughness", 0.12f);             // a wet ball
                m.SetFloat("_Specular", 0.8f);
                m.SetFloat("_EnvReflection", 0.85f);
            });

            Hair = Make(lit, "HumanHair", m =>
            {
                SetTex(m, BaseMapId, Tex("T_HumanHair"));
                SetTex(m, NormalMapId, Tex("T_HumanHair_Normal"));
                m.SetFloat("_Roughness", 0.5f);
                m.SetFloat("_Specular", 0.75f);              // the anisotropic lobe carries the key light
                m.SetFloat("_Anisotropy", 1f);               // highlights broaden crosswise on strands
                m.SetFloat("_AnisoDir", 1f);
                m.SetFloat("_HairShift", -0.12f);            // the highlight a touch up the strand
                m.SetFloat("_EdgeBreak", 1f);
                m.SetFloat("_Sheen", 0f);                    // specular fibres, not velvet cloth
                m.SetFloat("_EnvReflection", 0.4f);
                m.SetFloat("_Cull", 0f);                     // both faces of the hair cards
            });

            var linen = Tex("T_ClothLinen");
            Cloth = Make(lit, "Cloth", m =>
            {
                // Without the shipped linen, a procedural texture is used. It tiles 6 times
                // instead of 7.
                SetTex(m, BaseMapId, linen != null ? linen : ProceduralTextures.Linen(_owned));
                SetTex(m, NormalMapId, Tex("T_ClothLinen_Normal"));
                SetTex(m, RoughnessMapId, Tex("T_ClothLinen_Roughness"));
                Folds(m, 0.4f);
                m.SetFloat("_DetailScale", 1.8f);
                m.SetFloat("_UVScale", linen != null ? 7f : 6f);
                m.SetFloat("_NormalStrength", 1.6f);
                m.SetFloat("_Roughness", 1.15f);
                m.SetFloat("_Specular", 0.22f);
                m.SetFloat("_Sheen", 0.55f);
                m.SetFloat("_Occlusion", 0.9f);
                m.SetFloat("_EnvReflection", 0.5f);
                m.SetFloat("_Dirt", 0.35f);
                m.SetFloat("_DirtHeight", 1.05f);
            });
            var hessian = Tex("T_ClothHessian");
            // When the hessian texture is missing, Trousers is the same instance as Cloth, so a
            // change to one shows on both.
            Trousers = hessian == null ? Cloth : Make(lit, "Trousers", m =>
            {
                SetTex(m, BaseMapId, hessian);
                SetTex(m, NormalMapId, Tex("T_ClothHessian_Normal"));
                SetTex(m, RoughnessMapId, Tex("T_ClothHessian_Roughness"));
                Folds(m, 0.6f);
                m.SetFloat("_UVScale", 6f);
                m.SetFloat("_NormalStrength", 1.3f);
                m.SetFloat("_Roughness", 1.2f);
                m.SetFloat("_Specular", 0.2f);
                m.SetFloat("_Sheen", 0.45f);
                m.SetFloat("_Occlusion", 0.9f);
                m.SetFloat("_EnvReflection", 0.4f);
                m.SetFloat("_Dirt", 0.75f);
                m.SetFloat("_DirtHeight", 0.62f);
            });
            var leather = Tex("T_Leather");
            Leather = Make(lit, "Leather", m =>
            {
                SetTex(m, BaseMapId, leather != null ? leather : ProceduralTextures.Leather(_owned));
                SetTex(m, NormalMapId, Tex("T_Leather_Normal"));
                SetTex(m, RoughnessMapId, Tex("T_Leather_Roughness"));
                m.SetFloat("_UVScale", 5f);
                m.SetFloat("_NormalStrength", 1.2f);
                m.SetFloat("_Roughness", 0.95f);
                m.SetFloat("_Specular", 0.4f);
                m.SetFloat("_Sheen", 0.1f);
                m.SetFloat("_EnvReflection", 0.7f);
                m.SetFloat("_Dirt", 0.85f);
                m.SetFloat("_DirtHeight", 0.32f);
            });
            // These three maps are shared by Copper, Steel and HeldMetal. They are owned once,
            // through _owned.
            ProceduralTextures.Copper(_owned, out var cuAlbedo, out var cuNormal, out var cuRough);
            Copper = Make(lit, "CopperArmor", m =>
            {
                SetTex(m, BaseMapId, cuAlbedo);
                SetTex(m, NormalMapId, cuNormal);
                SetTex(m, RoughnessMapId, cuRough);
                m.SetFloat("_UVScale", 9f);
                m.SetFloat("_NormalStrength", 0.45f);
                m.SetFloat("_Roughness", 1.05f);
                m.SetFloat("_EnvReflection", 1.5f);
                m.SetFloat("_Specular", 0.5f);
                m.SetFloat("_Sheen", 0f);
                m.SetFloat("_Metallic", 1f);
                m.SetFloat("_VertexColor", 1f);
                m.SetColor("_PatinaColor", new Color(0.25f, 0.31f, 0.22f, 0.9f));
                m.SetFloat("_Dirt", 0.45f);
                m.SetFloat("_DirtHeight", 0.3f);
            });
            Steel = Make(lit, "SteelArmor", m =>
            {
                // With a white base map, the _BaseColor below alone decides the steel's colour.
                SetTex(m, BaseMapId, Texture2D.whiteTexture);
                SetTex(m, NormalMapId, cuNormal);
                SetTex(m, RoughnessMapId, cuRough);
                m.SetColor("_BaseColor", new Color(0.62f, 0.67f, 0.72f));
                m.SetFloat("_VertexColor", 0f);
                m.SetFloat("_Metallic", 1f);
                m.SetFloat("_Specular", 0.5f);
                m.SetFloat("_Roughness", 0.7f);              // plate wears slicker than a jerkin
                m.SetFloat("_EnvReflection", 1.5f);
                m.SetColor("_PatinaColor", new Color(0.25f, 0.28f, 0.31f, 0.9f));
            });
            // A procedural ring pattern for the mail: 64 px, repeating.
            var mailTexture = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "IronMail", wrapMode = TextureWrapMode.Repeat };
            var mailPixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // one ring per 16 px cell, every other row of cells shifted by half a cell
                    float row = Mathf.Floor(y / 16f);
                    // u and v are offsets from the cell centre, each in [-8, 8). For odd rows of
                    // cells, x is pushed by 8 px. For example, at y = 20, row is 1, so x = 0 maps
                    // to u = Repeat(8, 16) - 8 = 0, a ring centre.
                    float u = Mathf.Repeat(x + row % 2f * 8f, 16f) - 8f, v = Mathf.Repeat(y, 16f) - 8f;
                    // Each pixel is lit when its distance from the cell centre lies within 1.5 of
                    // a 5.5 px radius. Scaling v by 0.65 stretches the ring vertically. Ring
                    // brightness runs from 0.62 - 8 * 0.018 = 0.476 at the cell's top to just
                    // under 0.764 at its bottom, which gives each link a shaded gradient. Pixels
                    // between the rings sit at 0.16.
                    float s = Mathf.Abs(Mathf.Sqrt(u * u + v * v * 0.65f) - 5.5f) < 1.5f ? 0.62f + v * 0.018f : 0.16f;
                    mailPixels[y * 64 + x] = new Color(s, s * 1.03f, s * 1.06f);
                }
            mailTexture.SetPixels(mailPixels);
            // This builds the mipmaps and then drops the CPU-side copy. After this call the
            // texture can no longer be read or written with SetPixels.
            mailTexture.Apply(true, true);
            _owned.Add(mailTexture);
            // The mail is the steel with the ring texture and no tint.
            Mail = Make(Steel, "IronMail", m =>
            {
                SetTex(m, BaseMapId, mailTexture);
                m.SetFloat("_UVScale", 12f);                 // links, not plates
                m.SetColor("_BaseColor", Color.white);
                m.SetFloat("_Roughness", 0.85f);
            });
            HeldMetal = Make(lit, "HeldMetal", m =>
            {
                SetTex(m, BaseMapId, Texture2D.whiteTexture);
                SetTex(m, RoughnessMapId, cuRough);
                m.SetFloat("_UVScale", 12f);
                m.SetFloat("_NormalStrength", 0f);
                m.SetFloat("_Roughness", 1.3f);
                m.SetFloat("_Specular", 0.4f);
                m.SetFloat("_Sheen", 0f);
                m.SetFloat("_Metallic", 1f);
                m.SetFloat("_VertexColor", 1f);              // unpainted: white
                m.SetColor("_PatinaColor", new Color(0, 0, 0, 0));
            });

            ProceduralTextures.FishScales(_owned, out var scales, out var scalesN);
            FishSkin = Make(lit, "FishSkin", m =>
            {
                SetTex(m, BaseMapId, scales);
                SetTex(m, NormalMapId, scalesN);
                SetTex(m, RoughnessMapId, Texture2D.whiteTexture);
                m.SetFloat("_UVScale", 24f);
                m.SetFloat("_NormalStrength", 0.5f);
                m.SetFloat("_Roughness", 0.32f);
                m.SetFloat("_Specular", 0.9f);
                m.SetFloat("_Metallic", 0.55f);              // sheens across the whole scale
                m.SetFloat("_VertexColor", 1f);
                m.SetFloat("_Sheen", 0f);                    // metal-sized highlights, not velvet
                m.SetFloat("_EnvReflection", 1.3f);          // mirror-smooth scales: strong ambient sheen
                m.SetColor("_PatinaColor", new Color(0, 0, 0, 0));
            });

            // The shipped HideArmor material when present, otherwise procedural leather
            // on the character shader.
            var hide = Resources.Load<Material>(Folder + "HideArmor");
            if (hide != null)
                Hide = Make(hide, "HideArmor", m =>
                {
                    // A texture already on the shipped material is kept. Procedural leather only
                    // fills an empty slot.
                    if (m.GetTexture(BaseMapId) == null) SetTex(m, BaseMapId, ProceduralTextures.Leather(_owned));
                    m.SetFloat("_Dirt", 0.6f);
                    m.SetFloat("_DirtHeight", 0.5f);
                    Folds(m, 0.4f);
                    // This raises the sheen to at least 0.3 but never lowers a higher value set on
                    // the shipped material.
                    m.SetFloat("_Sheen", Mathf.Max(m.GetFloat("_Sheen"), 0.3f));
                    m.SetFloat("_EnvReflection", 0.5f);
                });
            // This only runs when no HideArmor material shipped.
            Hide ??= Make(lit, "HideArmor", m =>
            {
                SetTex(m, BaseMapId, ProceduralTextures.Leather(_owned));
                m.SetFloat("_UVScale", 3f);
                m.SetFloat("_Roughness", 0.75f);
                m.SetFloat("_Sheen", 0.35f);
            });
        }

        private Material Make(Material source, string name, Action<Material>? setup)
        {
            // new Material copies the source, so loaded assets stay untouched and each surface can
            // be changed on its own.
            var m = new Material(source) { name = name + " (runtime)" };
            // Instanced, so characters sharing a material can be batched.
            m.enableInstancing = true;
            _owned.Add(m);
            setup?.Invoke(m);
            return m;
        }

        private static Texture2D? Tex(string name) =>
            Resources.Load<Texture2D>(Folder + name);

        // Lays the cloth folds normal map on as the detail normal, when it ships.
        private static void Folds(Material m, float strength)
        {
            var folds = Tex("T_ClothFolds_Normal");
            if (folds == null) return;
            SetTex(m, DetailNormalId, folds);
            // This sets _DetailScale to 2.5. Cloth sets it again to 1.8 after calling Folds, so
            // cloth ends at 1.8 while Trousers and Hide keep 2.5.
            m.SetFloat("_DetailScale", 2.5f);
            m.SetFloat("_DetailStrength", strength);
        }

        private static void SetTex(Material m, int id, Texture? t)
        {
            // Null textures and properties the shader lacks are skipped, so a missing file leaves
            // the shader's default in place rather than failing.
            if (t != null && m.HasProperty(id)) m.SetTexture(id, t);
        }

        public void Dispose()
        {
            // Destroy is deferred to the end of the frame, so objects still work until then.
            // Cached entries in the dictionaries are not cleared and would point at destroyed
            // objects.
            foreach (var m in _owned) { if (m != null) UnityEngine.Object.Destroy(m); }
            _owned.Clear();
        }

        private readonly List<UnityEngine.Object> _owned = new();

        private readonly Dictionary<string, Material> _animalMaterials = new();

        /// <summary>
        /// One lit material per animal surface, keyed by the source name up to its first
        /// dot, with the texture of that name from Resources/AlleToAnimals.
        /// </summary>
        public Material AnimalMaterial(string sourceName)
        {
            // The key is the part before the first dot, so "Wolf.001" and "Wolf.002" share one
            // material. A name without a dot is used whole.
            var key = sourceName.Split('.')[0];
            if (_animalMaterials.TryGetValue(key, out var known)) return known;
            var lit = Resources.Load<Material>(Folder + "CharacterLit");
            // Unlike the humanoid load, a missing shader throws here instead of falling back.
            if (lit == null) throw new InvalidOperationException("Missing animal surface shader");
            var material = Make(lit, key, m =>
            {
                var texture = Resources.Load<Texture2D>("AlleToAnimals/" + key);
                // Eye surfaces may ship without a texture and fall back to white. Any other
                // missing texture throws, and nothing is cached for that key.
                if (texture == null && !key.EndsWith("-eye"))
                    throw new InvalidOperationException("Missing animal texture for material: " + sourceName + " (key " + key + ")");
                m.SetTexture("_BaseMap", texture != null ? texture : Texture2D.whiteTexture);
                m.SetFloat("_VertexColor", 0f);
                m.SetFloat("_Roughness", 0.92f);
                m.SetFloat("_Specular", 0.2f);
                m.SetFloat("_EnvReflection", 0.2f);
            });
            _animalMaterials[key] = material;
            return material;
        }

        /// <summary>
        /// How far to lift a dead animal, rolled 85 degrees onto its side, so that its
        /// lowest vertex stays above the ground; measured once per species.
        /// </summary>
        private readonly Dictionary<string, float> _animalDeathLifts = new();

        public float AnimalDeathLift(Transform model, string species) =>
            _animalDeathLifts.TryGetValue(species, out var known) ? known : _animalDeathLifts[species] = MeasureAnimalDeathLift(model);

        private static float MeasureAnimalDeathLift(Transform model)
        {
            var fall = Quaternion.Euler(0, 0, 85);
            var lift = 0f;
            // GetComponentsInChildren skips inactive renderers here, so their vertices never
            // count.
            foreach (var skinned in model.GetComponentsInChildren<SkinnedMeshRenderer>())
                foreach (var v in skinned.sharedMesh.vertices)
                {
                    var world = skinned.transform.TransformPoint(v);
                    // The roll happens in the space of the model's parent, about its z axis. The
                    // model must therefore have a parent, or this line throws. The vertices come
                    // from sharedMesh, so this is the mesh as stored, placed by each renderer's
                    // transform, not any animated pose.
                    var body = fall * model.parent.InverseTransformPoint(world);
                    // lift starts at 0, so a model whose rolled vertices all lie above the
                    // parent's origin gets a lift of 0, never a negative one. For example, a
                    // lowest rolled vertex at y = -0.3 gives a lift of 0.3.
                    lift = Mathf.Min(lift, body.y);
                }
            return -lift;
        }

        // Fur shells baked once per mesh and shell count.
        private readonly Dictionary<(Mesh mesh, int shells), Mesh> _animalCoats = new();

        public Mesh AnimalCoat(Mesh source, int shells, Material[] materials, Transform[] bones, string species)
        {
            // With zero shells, the source mesh itself comes back. It is neither cached nor owned,
            // so Dispose never destroys it.
            if (shells == 0) return source;
            // Coats are cached per mesh instance and shell count, so the same mesh with a
            // different shell count bakes again. Each baked coat is owned and destroyed by
            // Dispose.
            if (_animalCoats.TryGetValue((source, shells), out var known)) return known;
            var coat = FurMesh.BakeAnimal(source, shells, materials, bones, species);
            _animalCoats[(source, shells)] = coat;
            _owned.Add(coat);
            return coat;
        }

        private readonly Dictionary<Material, Material> _furMaterials = new();

        // One derived fur material per surface, cached; its length depends on the species.
        public Material AnimalFur(Material surface, string species)
        {
            // This matches by name. Any material whose name contains "-eye", including derived
            // ones, is returned unchanged and never furred.
            if (surface.name.Contains("-eye")) return surface;      // the cornea keeps its own shading
            // The cache is keyed by the surface material, not the species. A surface shared by two
            // species keeps the fur length of whichever asked first.
            if (_furMaterials.TryGetValue(surface, out var known)) return known;
            var template = Resources.Load<Material>(Folder + "BoarFur");
            if (template == null) throw new InvalidOperationException("Missing fur material template");
            // The fur copies the surface's base map onto the BoarFur template. It is owned like
            // every other Make result.
            return _furMaterials[surface] = Make(template, surface.name + "-fur", m =>
            {
                m.SetTexture(BaseMapId, surface.GetTexture("_BaseMap"));
                // Lengths: bear 0.085, wolf 0.065, goat 0.045, and hare or any other species
                // 0.025.
                var length = species == "bear" ? 0.085f : species == "wolf" ? 0.065f
                    : species == "hare" ? 0.025f : species == "goat" ? 0.045f : 0.025f;
                m.SetFloat("_FurLength", length);
                m.SetFloat("_RootOcclusion", 0.38f);
                m.SetFloat("_TipLighten", 0.12f);
                m.SetFloat("_StrandSpec", 0.65f);
                m.SetFloat("_Backlight", 0.4f);            // backlit fur's lit strands
                m.SetFloat("_NoiseScale", 3f);
                m.SetFloat("_WindStrength", 0.15f);
            });
        }

        /// <summary>
        /// The body mesh reshaped to a leaner build, made once; null when the reshape
        /// fails, and the imported mesh is used instead.
        /// </summary>
        public Mesh? LeanBody(SkinnedMeshRenderer body, Animator animator)
        {
            // The reshape is tried only once. After a failure or a null result, every later call
            // returns null without trying again, whatever body is passed.
            if (_leanTried) return _leanBody;
            _leanTried = true;
            try
            {
                _leanBody = BodyShape.Slim(body, animator);
                if (_leanBody != null) _owned.Add(_leanBody);
            }
            catch (Exception error)
            {
                Debug.LogWarning("[AlleTo.Characters] body reshape failed, using the imported mesh: " + error.Message);
                _leanBody = null;
            }
            return _leanBody;
        }

        private Mesh? _leanBody;
        private bool _leanTried;
    }

    internal static class HumanClips
    {
        public const string Idle = "Idle_Loop";
        public const string Walk = "Walk_Loop";
        public const string Jog = "Jog_Fwd_Loop";
        public const string Sprint = "Sprint_Loop";
        public const string Jump = "Jump_Loop";
        public const string SwimFwd = "Swim_Fwd_Loop";
        public const string SwimIdle = "Swim_Idle_Loop";
        public const string Death = "Death01";
        public const string Chop = "Sword_Attack";
        public const string Thrust = "Punch_Cross";
        public const string Hit = "Hit_Chest";
        public const string CrouchIdle = "Crouch_Idle_Loop";
        public const string CrouchFwd = "Crouch_Fwd_Loop";

        /// <summary>
        /// The key a clip is stored under: its name after any layer prefix, when that is
        /// one of <see cref="All"/>; otherwise null.
        /// </summary>
        public static string? KeyFor(string clipName)
        {
            // Null or empty names never map to a key.
            if (string.IsNullOrEmpty(clipName)) return null;
            // Clips may carry a layer prefix before a pipe ("Body|Idle_Loop"): the name follows it.
            var cut = clipName.LastIndexOf('|');
            var name = cut >= 0 ? clipName.Substring(cut + 1) : clipName;
            foreach (var key in All)
                if (name == key) return key;
            return null;
        }

        public static readonly string[] All =
        {
            Idle, Walk, Jog, Sprint, Jump, SwimFwd, SwimIdle, Death, Chop, Thrust, Hit, CrouchIdle, CrouchFwd,
        };
    }
}
