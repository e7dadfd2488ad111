using UnityEngine;

namespace AlleTo.World.Characters
{
    /// <summary>
    ///     A wild animal: wolf, bear, deer, hare or goat.
    ///     <para>
    ///         When the species' rigged model ships in Resources/AlleToAnimals it is the shared
    ///         <see cref="AnimalAvatar"/>, held under this avatar's root. Without it the animal is built
    ///         from the lofted boar body, head and legs of <see cref="BoarMeshes"/>, sized and coated per
    ///         species, and walked the way AnimalAvatar walks a rig.
    ///     </para>
    /// </summary>
    internal sealed class WildlifeAvatar : AvatarBase, AlleTo.View.IAvatar
    {
        /// <summary>
        /// Body scale (width, height, length) against the boar, leg length against the boar's, and the
        /// coat the flank-relative vertex colours are tinted with.
        /// </summary>
        private struct Build
        {
            public Vector3 Body;
            public float Legs;
            public Color Coat;
        }

        private readonly AnimalAvatar _rigged;
        private readonly Transform _model, _head;
        private readonly Transform[] _legs = new Transform[4], _knees = new Transform[4];
        private readonly bool _hare;
        private readonly float _deathLift;
        private float _phase, _idle, _gait, _death;

        private static Build For(string species)
        {
            switch (species)
            {
                case "wolf": return new Build { Body = new Vector3(0.62f, 0.70f, 0.95f), Legs = 1.35f, Coat = WorldPalette.Srgb(0x8C857A) };
                case "bear": return new Build { Body = new Vector3(1.30f, 1.20f, 1.35f), Legs = 1.15f, Coat = WorldPalette.Srgb(0x4A3526) };
                case "deer": return new Build { Body = new Vector3(0.65f, 0.75f, 1.00f), Legs = 1.90f, Coat = WorldPalette.Srgb(0x9C6B40) };
                case "hare": return new Build { Body = new Vector3(0.30f, 0.32f, 0.38f), Legs = 0.42f, Coat = WorldPalette.Srgb(0x8E7B60) };
                default:     return new Build { Body = new Vector3(0.68f, 0.78f, 0.90f), Legs = 1.30f, Coat = WorldPalette.Srgb(0xCFC6B4) };   // goat
            }
        }

        public WildlifeAvatar(AvatarKit kit, string species) : base(kit, species)
        {
            if (Resources.Load<GameObject>("AlleToAnimals/" + species) != null)
            {
                _rigged = new AnimalAvatar(kit, species);
                _rigged.Root.transform.SetParent(Go.transform, false);
                return;
            }
            Build s = For(species);
            _hare = species == "hare";
            // Hip height is the boar's leg length scaled; the boar's belly, about 0.36 up its
            // unscaled body, rests on the hips.
            float hip = (BoarMeshes.UpperLength + BoarMeshes.LowerLength) * s.Legs;
            _model = Pivot(Go.transform, "Body", 0f, 0f, 0f);
            Transform body = Part(_model, kit.CachedMesh("wild-body", () => BoarMeshes.Body(true)), s.Coat);
            body.localPosition = new Vector3(0f, hip - 0.36f * s.Body.y, 0f);
            body.localScale = s.Body;
            // The head pivots at the front of the body, at the height of its spine centre (0.645).
            _head = Pivot(_model, "Head", 0f, hip + 0.285f * s.Body.y, 0.36f * s.Body.z);
            Part(_head, kit.CachedMesh("wild-head", () => BoarMeshes.Head(true)), s.Coat).localScale = s.Body;

            // Legs in AnimalAvatar's order: front left, front right, back left, back right.
            for (int i = 0; i < 4; i++)
            {
                bool front = i < 2;
                float side = i % 2 == 0 ? -1f : 1f;
                _legs[i] = Pivot(_model, "Leg" + i, side * 0.12f * s.Body.x, hip, (front ? 0.28f : -0.34f) * s.Body.z);
                LegPart(_legs[i], kit.CachedMesh(front ? "wild-uleg-front" : "wild-uleg-back", () => BoarMeshes.UpperLeg(true, front)), s);
                _knees[i] = Pivot(_legs[i], "Knee" + i, 0f, -BoarMeshes.UpperLength * s.Legs, 0f);
                LegPart(_knees[i], kit.CachedMesh(front ? "wild-lleg-front" : "wild-lleg-back", () => BoarMeshes.LowerLeg(true, front)), s);
            }
            // Rolled onto its side the animal rests on its flank, about the body's half width out.
            _deathLift = 0.3f * s.Body.x;
            _phase = Random.value * TwoPi; _idle = Random.value * TwoPi;
        }

        // The leg meshes are lofted along z: turned to hang down, lengthened by the species' legs and
        // thickened with its body.
        private void LegPart(Transform pivot, Mesh mesh, Build s)
        {
            Transform part = Part(pivot, mesh, s.Coat);
            part.localRotation = BoarMeshes.LegRotation;
            part.localScale = new Vector3(s.Body.x, s.Body.x, s.Legs);
        }

        public override void SetVisible(bool visible)
        {
            base.SetVisible(visible);
            _rigged?.SetVisible(visible);
        }

        // FlashHit is not virtual: the interface is taken again here so a hit also flashes the rig.
        void AlleTo.View.IAvatar.FlashHit()
        {
            FlashHit();
            _rigged?.FlashHit();
        }

        protected override void OnDispose() => _rigged?.Dispose();

        protected override void OnAnimate(string anim, float dt)
        {
            if (_rigged != null)
            {
                _rigged.Animate(anim, dt);
                return;
            }
            bool dead = anim == "dead";
            bool moving = !dead && (anim == "walk" || anim == "run" || anim == "flee");
            _gait = Damp(_gait, moving ? 1f : 0f, 9f, dt);
            _phase += dt * (anim == "flee" || anim == "run" ? 11f : 6f);
            _idle += dt;
            _death = Damp(_death, dead ? 1f : 0f, 5f, dt);
            _model.localRotation = Quaternion.Euler(0f, 0f, _death * 85f);
            _model.localPosition = Vector3.up * (_deathLift * _death);
            float life = 1f - _death;
            _head.localRotation = Quaternion.Euler((Mathf.Sin(_idle * 0.8f) * 2f + (anim == "attack" ? Mathf.Sin(_idle * 12f) * 18f : 0f)) * life, 0f, 0f);
            for (int i = 0; i < 4; i++)
            {
                // Diagonal pairs step together; a hare bounds, front pair against back pair.
                float lead = _hare ? (i < 2 ? 0f : Mathf.PI) : (i == 0 || i == 3 ? 0f : Mathf.PI);
                float swing = Mathf.Sin(_phase + lead);
                _legs[i].localRotation = Quaternion.Euler(swing * 22f * _gait * life, 0f, 0f);
                _knees[i].localRotation = Quaternion.Euler(Mathf.Max(0f, -swing) * 25f * _gait * life, 0f, 0f);
            }
        }
    }
}
