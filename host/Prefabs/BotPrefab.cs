using FirstGearGames.FPSLand.AI;
using FirstGearGames.FPSLand.Characters.Motors;
using FirstGearGames.FPSLand.Characters.Vitals;
using FirstGearGames.FPSLand.Characters.Weapons;
using FirstGearGames.FPSLand.Teams;
using FirstGearGames.FPSLand.UI;
using FirstGearGames.FPSLand.Weapons;
using FirstGearGames.Managers.Global;
using FishNet.Component.Transforming;
using FishNet.Object;
using UnityEngine;
using UnityEngine.AI;
using static Host.SceneKit;

namespace Host
{
    public static partial class Prefabs
    {
        /// <summary>
        /// Most bots a lobby can ask for (AISpawner clamps its count to 16, one config a bot).
        /// </summary>
        public const int MaxBots = 16;

        /// <summary>
        /// The weapon every bot carries.
        /// </summary>
        private const WeaponNames BotWeapon = WeaponNames.M5A1;

        private static GameObject _bot;

        /// <summary>
        /// The AI bot: a NetworkObject on the character layer with a body capsule, Rigidbody and
        /// NavMeshAgent, vitals with head and body hitboxes, team, nameplate, a rifle held by
        /// WeaponHandler and aimed along its "AI_FakeCamera", the AI scripts, and an Animator driven
        /// through AnimatorController by BotAnimationBridge.
        /// </summary>
        public static GameObject Bot()
        {
            if (_bot == null)
                _bot = BuildBot();
            return _bot;
        }

        /// <summary>
        /// AISpawner's _aiSpawnConfigs: one entry a bot, each naming the bot prefab, respawning
        /// five seconds after a death. A new array each call, as each spawner keeps its own.
        /// </summary>
        public static AISpawner.AISpawnSettings[] BotSpawnSettings()
        {
            var settings = new AISpawner.AISpawnSettings[MaxBots];
            for (int i = 0; i < settings.Length; i++)
            {
                settings[i] = new AISpawner.AISpawnSettings
                {
                    aiCharacterPrefab = Bot(),
                    displayName = "Bot " + (i + 1),
                    autoRespawn = true,
                    respawnDelay = 5f,
                    skillMultiplier = 1f,
                };
            }
            return settings;
        }

        private static GameObject BuildBot()
        {
            var root = Prefab("Bot");
            root.layer = LayerManager.CHARACTER_LAYER_NUMBER;
            root.AddComponent<NetworkObject>();
            var body = root.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 1f, 0f);
            body.height = 2f;
            body.radius = 0.4f;
            root.AddComponent<Rigidbody>().isKinematic = true;
            var agent = root.AddComponent<NavMeshAgent>();
            agent.speed = 3.5f;

            // Body model: the team colour goes on material slot 1 of the "Ch15" renderer.
            var model = Child(root, "Model");
            var skin = Child(model, "Ch15_Body").AddComponent<SkinnedMeshRenderer>();
            skin.materials = new[] { Assets.Art<Material>("BotSkin"), Assets.Art<Material>("TeamDefault") };

            var head = AddHitboxes(root);

            // The eye SimpleAIShooter and AIShootingDebugger look for by name; the rifle hangs
            // from it, so shots leave where the bot aims.
            var eye = Child(root, "AI_FakeCamera");
            eye.transform.localPosition = new Vector3(0f, 1.7f, 0.3f);
            var hand = Child(eye, "WeaponHolder");
            hand.transform.localPosition = new Vector3(0.25f, -0.25f, 0.4f);
            BuildWeapon(hand, System.Array.Find(Weapons, w => w.Name == BotWeapon));

            var anchor = Child(root, "NameplateAnchor");
            anchor.transform.localPosition = new Vector3(0f, 2.2f, 0f);

            root.AddComponent<Health>();
            var team = root.AddComponent<PlayerTeam>();
            Set(team, "_characterRenderer", skin);
            Set(team, "_redTeamMaterial", Assets.Art<Material>("TeamRed"));
            Set(team, "_blueTeamMaterial", Assets.Art<Material>("TeamBlue"));
            Set(team, "_defaultMaterial", Assets.Art<Material>("TeamDefault"));
            var nameplate = root.AddComponent<PlayerNameplate>();
            Set(nameplate, "_nameplateAnchor", anchor.transform);
            Set(nameplate, "_lineOfSightLayers", GlobalManager.LayerManager.MovementBlockingLayers);
            root.AddComponent<NetworkTransform>();

            var animator = root.AddComponent<Animator>();
            var animatorController = root.AddComponent<AnimatorController>();
            Set(animatorController, "_animator", animator);
            Set(root.AddComponent<WeaponHandler>(), "_cameraTransform", eye.transform);
            root.AddComponent<AIWeaponHandlerConfiguration>();
            root.AddComponent<AIPlayerIdData>();
            root.AddComponent<SimpleAIShooter>();
            root.AddComponent<SimpleNavMeshBot>();
            var bridge = root.AddComponent<BotAnimationBridge>();
            Set(bridge, "_animatorController", animatorController);
            Set(bridge, "_navAgent", agent);
            Set(bridge, "_headTransform", head.transform);
            return root;
        }
    }
}
