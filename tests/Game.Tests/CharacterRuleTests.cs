using FirstGearGames.FPSLand.Characters.Vitals;
using FirstGearGames.FPSLand.Characters.Weapons;
using FirstGearGames.FPSLand.Weapons;
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;
using Xunit;
using static Game.Tests.World;
using static Host.MapScene;

namespace Game.Tests
{
    /// <summary>
    /// The rules a character's shot carries (issue 4), on the host's player character in a test
    /// scene with a floor, under a host-mode network: a shot hits the first hitbox in line only,
    /// and a wall stops it.
    /// </summary>
    public class CharacterRuleTests
    {
        private const string SceneName = "CharacterRules";

        private readonly NetworkConnection _owner;

        /// <summary>
        /// A fresh world: the test scene loaded (a floor, and the cloud save the player stats wait
        /// for), then a host started (server and local client).
        /// </summary>
        public CharacterRuleTests()
        {
            World.Fresh();
            Engine.RegisterScene(SceneName, () =>
            {
                Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
                new GameObject("CloudSaveManager").AddComponent<CloudSaveManager>();
            });
            UnityEngine.SceneManagement.SceneManager.LoadScene(SceneName);
            Engine.Frame(Step);

            NetworkManager manager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            // Port 0: any free port; the client joins this process's server on the same number.
            Assert.True(manager.ServerManager.StartConnection(0));
            Assert.True(manager.ClientManager.StartConnection("localhost", 0));
            _owner = manager.ClientManager.Connection;
        }

        [Fact]
        public void ShotHitsFirstHitboxInLineOnly()
        {
            WeaponHandler shooter = Shooter();
            Health first = Target(shooter.gameObject, 5f);
            Health behind = Target(shooter.gameObject, 8f);
            Health aside = Target(shooter.gameObject, 5f);
            aside.transform.position += new Vector3(3f, 0f, 0f);

            shooter.TriggerPull();

            // Feet on the floor: the camera's line crosses the head.
            Assert.Equal(first.MaximumHealth - Mathf.CeilToInt(shooter.Weapon.Damage * 2.5f), first.CurrentHealth);
            Assert.Equal(behind.MaximumHealth, behind.CurrentHealth);
            Assert.Equal(aside.MaximumHealth, aside.CurrentHealth);
        }

        [Fact]
        public void WallStopsShot()
        {
            WeaponHandler shooter = Shooter();
            Box("Wall", new Vector3(0f, 1.5f, 3f), new Vector3(4f, 3f, 0.5f));
            Health target = Target(shooter.gameObject, 6f);

            shooter.TriggerPull();

            Assert.Equal(target.MaximumHealth, target.CurrentHealth);
            Assert.Equal(shooter.Weapon.ReturnClipSize() - 1, shooter.Weapon.ReturnClipRemaining());
        }

        /// <summary>
        /// A copy of the host's player character owned by the local client, at the origin facing
        /// +z, holding a loaded M5A1 with a full reserve.
        /// </summary>
        private WeaponHandler Shooter()
        {
            GameObject character = Object.Instantiate(Host.Prefabs.Character());
            FishNet.InstanceFinder.ServerManager.Spawn(character, _owner);
            WeaponHandler handler = character.GetComponent<WeaponHandler>();
            handler.AddToWeaponReserve(new WeaponReserveData(WeaponNames.M5A1, 90, true));
            Engine.Frame(Step);
            Assert.Equal(WeaponNames.M5A1, handler.Weapon.WeaponName);
            return handler;
        }
    }
}
