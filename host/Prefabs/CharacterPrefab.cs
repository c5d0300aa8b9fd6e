using FirstGearGames.FPSLand.Audios;
using FirstGearGames.FPSLand.Characters.Motors;
using FirstGearGames.FPSLand.Characters.Stats;
using FirstGearGames.FPSLand.Characters.Vitals;
using FirstGearGames.FPSLand.Characters.Weapons;
using FirstGearGames.FPSLand.Teams;
using FirstGearGames.FPSLand.UI;
using FirstGearGames.FPSLand.Weapons;
using FirstGearGames.Managers.Global;
using FishNet.Object;
using System.Collections.Generic;
using UnityEngine;
using static Host.SceneKit;

namespace Host
{
    /// <summary>
    /// The project's prefabs, built in code in their plainest working form: templates that
    /// Instantiate copies (never woken themselves), made once and made again after Engine.Reset
    /// destroyed them.
    /// </summary>
    public static partial class Prefabs
    {
        private static GameObject _character;
        private static GameObject _tracer;
        private static GameObject _shotAudio;

        /// <summary>
        /// One weapon the loadouts can name: its slot, the player level that unlocks it (0 for a
        /// starting weapon) and its numbers.
        /// </summary>
        internal struct WeaponSpec
        {
            public WeaponNames Name;
            public WeaponCategory Category;
            public int UnlockLevel;
            public int Damage;
            public float FireRate;
            public bool Automatic;
            public int ClipSize;
            public int ReserveSize;
            public float ReloadDuration;
            public float Range;
            public bool Scoped;
        }

        /// <summary>
        /// Every weapon a loadout can name, primaries first; the unlock and skin databases list
        /// the same weapons.
        /// </summary>
        internal static readonly WeaponSpec[] Weapons =
        {
            Gun(WeaponNames.M5A1, WeaponCategory.Primary, 0, 25, 0.1f, true, 30, 90, 2f),
            Gun(WeaponNames.M4A1, WeaponCategory.Primary, 1, 25, 0.09f, true, 30, 90, 2f),
            Gun(WeaponNames.UZI, WeaponCategory.Primary, 3, 18, 0.06f, true, 32, 128, 1.5f),
            Gun(WeaponNames.AK47, WeaponCategory.Primary, 5, 34, 0.11f, true, 30, 90, 2.2f),
            Gun(WeaponNames.Intervention, WeaponCategory.Primary, 8, 100, 1.2f, false, 5, 20, 3f, 300f, true),
            Gun(WeaponNames.Glock19, WeaponCategory.Secondary, 0, 20, 0.15f, false, 15, 45, 1.5f),
            Gun(WeaponNames.Glock, WeaponCategory.Secondary, 1, 20, 0.12f, false, 17, 51, 1.5f),
            Gun(WeaponNames.DesertEagle, WeaponCategory.Secondary, 4, 50, 0.3f, false, 7, 21, 1.8f),
            Gun(WeaponNames.Knife, WeaponCategory.Melee, 0, 50, 0.5f, false, 0, 0, -1f, 2f),
            Gun(WeaponNames.Scythe, WeaponCategory.Melee, 6, 70, 0.8f, false, 0, 0, -1f, 2.5f),
        };

        private static WeaponSpec Gun(WeaponNames name, WeaponCategory category, int unlockLevel, int damage, float fireRate,
            bool automatic, int clipSize, int reserveSize, float reloadDuration, float range = 100f, bool scoped = false)
        {
            return new WeaponSpec
            {
                Name = name, Category = category, UnlockLevel = unlockLevel, Damage = damage, FireRate = fireRate,
                Automatic = automatic, ClipSize = clipSize, ReserveSize = reserveSize, ReloadDuration = reloadDuration,
                Range = range, Scoped = scoped,
            };
        }

        /// <summary>
        /// The player character: a NetworkObject tagged "Player" on the character layer, with
        /// vitals, team, stats, nameplate, weapons and their progression, loadout, unlocks, motor,
        /// mouse look, aiming, animation, head and body hitboxes and a first-person camera.
        /// </summary>
        public static GameObject Character()
        {
            if (_character == null)
                _character = BuildCharacter();
            return _character;
        }

        private static GameObject BuildCharacter()
        {
            var layers = GlobalManager.LayerManager;
            var root = Prefab("Character");
            root.tag = "Player";
            root.layer = LayerManager.CHARACTER_LAYER_NUMBER;
            root.AddComponent<NetworkObject>();
            var controller = root.AddComponent<CharacterController>();
            controller.center = new Vector3(0f, 1f, 0f);
            controller.height = 2f;
            controller.radius = 0.4f;

            // Body model: the team colour goes on material slot 1 of the "Ch15" renderer.
            var model = Child(root, "Model");
            var animator = model.AddComponent<Animator>();
            var body = Child(model, "Ch15_Body").AddComponent<SkinnedMeshRenderer>();
            body.materials = new[] { Assets.Art<Material>("CharacterSkin"), Assets.Art<Material>("TeamDefault") };

            AddHitboxes(root);

            // First-person camera at eye height; weapons hang from its right hand bone.
            var cameraObject = Child(root, "Camera");
            cameraObject.tag = "MainCamera";
            cameraObject.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            cameraObject.AddComponent<Camera>();
            var hand = Child(cameraObject, "RightHandBone");
            hand.transform.localPosition = new Vector3(0.25f, -0.25f, 0.4f);
            var adsObject = Child(hand, "WeaponADS");
            var arms = Child(adsObject, "Arms").AddComponent<MeshRenderer>();
            foreach (var spec in Weapons)
                BuildWeapon(adsObject, spec);

            root.AddComponent<Health>();
            root.AddComponent<Stamina>();
            var team = root.AddComponent<PlayerTeam>();
            Set(team, "_characterRenderer", body);
            Set(team, "_redTeamMaterial", Assets.Art<Material>("TeamRed"));
            Set(team, "_blueTeamMaterial", Assets.Art<Material>("TeamBlue"));
            Set(team, "_defaultMaterial", Assets.Art<Material>("TeamDefault"));
            root.AddComponent<PlayerStats>();
            var nameplate = root.AddComponent<PlayerNameplate>();
            var anchor = Child(root, "NameplateAnchor");
            anchor.transform.localPosition = new Vector3(0f, 2.2f, 0f);
            Set(nameplate, "_nameplateAnchor", anchor.transform);
            Set(nameplate, "_lineOfSightLayers", layers.MovementBlockingLayers);
            root.AddComponent<PlayerCareerStats>();
            var weaponHandler = root.AddComponent<WeaponHandler>();
            Set(weaponHandler, "_cameraTransform", cameraObject.transform);
            root.AddComponent<WeaponProgression>();
            root.AddComponent<WeaponSkinManager>().sharedSkinDatabase = Assets.SkinDatabase;
            var loadout = root.AddComponent<LoadoutManager>();
            Set(loadout, "availablePrimaryWeapons", Names(WeaponCategory.Primary));
            Set(loadout, "availableSecondaryWeapons", Names(WeaponCategory.Secondary));
            Set(loadout, "availableMeleeWeapons", Names(WeaponCategory.Melee));
            Set(root.AddComponent<WeaponUnlockManager>(), "_unlockDatabase", Assets.UnlockDatabase);
            root.AddComponent<Motor>();
            Set(root.AddComponent<Looking>(), "_cameraTransform", cameraObject.transform);
            var ads = adsObject.AddComponent<WeaponADS>();
            Set(ads, "_rightHandBone", hand.transform);
            Set(ads, "_armRenderers", new Renderer[] { arms });
            Set(root.AddComponent<AnimatorController>(), "_animator", animator);
            return root;
        }

        /// <summary>
        /// A Weapon with its aiming data and first- and third-person models (each with an exit
        /// point), a pooled tracer and a pooled shot sound.
        /// </summary>
        private static void BuildWeapon(GameObject parent, WeaponSpec spec)
        {
            var go = Child(parent, spec.Name.ToString());
            var weapon = go.AddComponent<Weapon>();
            bool melee = spec.Category == WeaponCategory.Melee;
            Set(weapon, "_weaponName", spec.Name);
            Set(weapon, "_weaponType", melee ? WeaponTypes.Melee : WeaponTypes.Raycast);
            Set(weapon, "_weaponCategory", spec.Category);
            Set(weapon, "_damage", spec.Damage);
            Set(weapon, "_fireRate", spec.FireRate);
            Set(weapon, "_automatic", spec.Automatic);
            Set(weapon, "_range", spec.Range);
            Set(weapon, "_clipSize", spec.ClipSize);
            Set(weapon, "_reserveSize", spec.ReserveSize);
            Set(weapon, "_reloadDuration", spec.ReloadDuration);
            Set(weapon, "_firstPersonModel", WeaponModel(go, "FirstPersonModel"));
            Set(weapon, "_thirdPersonModel", WeaponModel(go, "ThirdPersonModel"));
            Set(weapon, "_fireClip", Assets.Clip(spec.Name + (melee ? "Swing" : "Shot"), 0.3f));
            Set(weapon, "_audioPrefab", ShotAudio());
            if (!melee)
                Set(weapon, "_tracerPrefab", Tracer());

            go.AddComponent<WeaponData>().adsProfile = spec.Scoped ? ScopeProfile : SightsProfile;
        }

        private static WeaponModel WeaponModel(GameObject weapon, string name)
        {
            var go = Child(weapon, name);
            go.AddComponent<MeshRenderer>().material = Assets.Art<Material>(weapon.name + "Material");
            var model = go.AddComponent<WeaponModel>();
            var exit = Child(go, "ExitPoint");
            exit.transform.localPosition = new Vector3(0f, 0.05f, 0.5f);
            Set(model, "_exitPoint", exit.transform);
            return model;
        }

        private static List<WeaponNames> Names(WeaponCategory category)
        {
            var names = new List<WeaponNames>();
            foreach (var spec in Weapons)
            {
                if (spec.Category == category)
                    names.Add(spec.Name);
            }
            return names;
        }

        /// <summary>
        /// Iron-sights aiming: closer to the eye, slower look.
        /// </summary>
        private static WeaponADSProfile SightsProfile => Assets.Asset<WeaponADSProfile>("SightsADSProfile", p =>
        {
            p.adsPosition = new Vector3(-0.25f, 0.1f, -0.1f);
            p.sensitivityMultiplier = 0.6f;
        });

        /// <summary>
        /// Scoped aiming: much slower look, arms hidden.
        /// </summary>
        private static WeaponADSProfile ScopeProfile => Assets.Asset<WeaponADSProfile>("ScopeADSProfile", p =>
        {
            p.adsPosition = new Vector3(-0.25f, 0.1f, -0.2f);
            p.sensitivityMultiplier = 0.25f;
            p.hideArmsWhileAiming = true;
        });

        /// <summary>
        /// The shot tracer: a trail flying to where the shot ends, back to the pool when it meets
        /// something or after a second.
        /// </summary>
        private static GameObject Tracer()
        {
            if (_tracer != null)
                return _tracer;
            _tracer = Prefab("Tracer");
            _tracer.AddComponent<TrailRenderer>();
            _tracer.AddComponent<Tracer>();
            var expiry = _tracer.AddComponent<DestroyAfterDelay>();
            Set(expiry, "_delay", 1f);
            Set(expiry, "_usePool", true);
            return _tracer;
        }

        /// <summary>
        /// The shot sound: a pooled AudioSource played once by OneShotAudio.
        /// </summary>
        private static GameObject ShotAudio()
        {
            if (_shotAudio != null)
                return _shotAudio;
            _shotAudio = Prefab("ShotAudio");
            var source = _shotAudio.AddComponent<AudioSource>();
            Set(_shotAudio.AddComponent<OneShotAudio>(), "_audioSource", source);
            return _shotAudio;
        }

        /// <summary>
        /// Head (multiplier at Health's headshot threshold) and body hitboxes on the hitbox layer;
        /// returns the head.
        /// </summary>
        internal static GameObject AddHitboxes(GameObject root)
        {
            var head = Child(root, "HeadHitbox");
            head.layer = LayerManager.HITBOX_LAYER_NUMBER;
            head.transform.localPosition = new Vector3(0f, 1.7f, 0f);
            head.AddComponent<SphereCollider>().radius = 0.2f;
            Set(head.AddComponent<Hitbox>(), "_multiplier", 2.5f);
            var chest = Child(root, "BodyHitbox");
            chest.layer = LayerManager.HITBOX_LAYER_NUMBER;
            chest.transform.localPosition = new Vector3(0f, 0.75f, 0f);
            chest.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1.5f, 0.4f);
            Set(chest.AddComponent<Hitbox>(), "_multiplier", 1f);
            return head;
        }
    }
}
