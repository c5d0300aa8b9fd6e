using System;
using System.Collections.Generic;
using FirstGearGames.FPSLand.Characters.Vitals;
using FirstGearGames.FPSLand.Characters.Weapons;
using FirstGearGames.FPSLand.Weapons;
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;
using Xunit;
using static Game.Tests.World;

namespace Game.Tests
{
    /// <summary>
    /// The rules the character's classes carry (issue 4), on the host's player character in a
    /// test scene with a floor, under a host-mode network: shots, hitbox multipliers, clip and
    /// reload, sprint and stamina, mouse look, weapon unlocks by level.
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

        // ---------- shots ----------

        [Fact]
        public void ShotHitsFirstHitboxInLineOnly()
        {
            WeaponHandler shooter = Shooter();
            Health first = Target(new Vector3(0f, 0.4f, 5f));
            Health behind = Target(new Vector3(0f, 0.4f, 8f));
            Health aside = Target(new Vector3(3f, 0.4f, 5f));

            shooter.TriggerPull();

            Assert.Equal(first.MaximumHealth - shooter.Weapon.Damage, first.CurrentHealth);
            Assert.Equal(behind.MaximumHealth, behind.CurrentHealth);
            Assert.Equal(aside.MaximumHealth, aside.CurrentHealth);
        }

        [Fact]
        public void WallStopsShot()
        {
            WeaponHandler shooter = Shooter();
            Box("Wall", new Vector3(0f, 1.5f, 3f), new Vector3(4f, 3f, 0.5f));
            Health target = Target(new Vector3(0f, 0.4f, 6f));

            shooter.TriggerPull();

            Assert.Equal(target.MaximumHealth, target.CurrentHealth);
            Assert.Equal(shooter.Weapon.ReturnClipSize() - 1, shooter.Weapon.ReturnClipRemaining());
        }

        [Fact]
        public void HeadHitboxMultipliesDamage()
        {
            WeaponHandler shooter = Shooter();
            // Feet on the floor: the camera's line (1.6 m) crosses the head, not the body.
            Health target = Target(new Vector3(0f, 0f, 5f));

            shooter.TriggerPull();

            int damage = shooter.Weapon.Damage;
            Assert.Equal(target.MaximumHealth - Mathf.CeilToInt(damage * 2.5f), target.CurrentHealth);
        }

        // ---------- clip and reload ----------

        [Fact]
        public void ReloadMovesRoundsFromReserveToClip()
        {
            WeaponHandler shooter = Shooter();
            Weapon weapon = shooter.Weapon;
            int reserve = weapon.ReturnReserveAmmunitionRemaining();
            FireRounds(shooter, 3);

            Engine.SetKey(KeyCode.R, true);
            Engine.Frame(Step);
            Engine.SetKey(KeyCode.R, false);
            Assert.True(weapon.IsReloading);
            Assert.Equal(weapon.ReturnClipSize() - 3, weapon.ReturnClipRemaining());

            Run(weapon.ReturnReloadDuration() + 0.1f);

            Assert.False(weapon.IsReloading);
            Assert.Equal(weapon.ReturnClipSize(), weapon.ReturnClipRemaining());
            Assert.Equal(reserve - 3, weapon.ReturnReserveAmmunitionRemaining());
        }

        [Fact]
        public void EmptyClipDoesNotFire()
        {
            WeaponHandler shooter = Shooter();
            Weapon weapon = shooter.Weapon;
            FireRounds(shooter, weapon.ReturnClipSize());
            Assert.True(weapon.IsClipEmpty());
            Health target = Target(new Vector3(0f, 0.4f, 5f));

            Engine.SetKey(KeyCode.Mouse0, true);
            Run(0.5f);
            Engine.SetKey(KeyCode.Mouse0, false);

            Assert.Equal(target.MaximumHealth, target.CurrentHealth);
            Assert.Equal(0, weapon.ReturnClipRemaining());
        }

        // ---------- movement ----------

        [Fact]
        public void SprintStopsWhenStaminaRunsOut()
        {
            GameObject character = Spawn(Vector3.zero, _owner);
            Stamina stamina = character.GetComponent<Stamina>();
            Engine.SetKey(KeyCode.W, true);
            Engine.SetKey(KeyCode.LeftShift, true);
            float sprintSpeed = Speed(character, Step);

            for (int i = 0; i < 1000 && stamina.CanSprint(); i++)
                Engine.Frame(Step);
            Assert.False(stamina.CanSprint());
            Engine.Frame(Step);
            float tiredSpeed = Speed(character, Step);
            float recharged = stamina.CurrentStamina;

            Assert.True(sprintSpeed > tiredSpeed * 1.5f, $"sprint {sprintSpeed}, after {tiredSpeed}");
            Assert.True(tiredSpeed > 0f);
            Assert.True(recharged > 0f, "stamina recharges once the sprint stopped");
        }

        [Fact]
        public void MouseXTurnsOwnedCharacter()
        {
            GameObject character = Spawn(Vector3.zero, _owner);
            Engine.Frame(Step);

            Engine.SetAxis("Mouse X", 5f);
            Engine.Frame(Step);
            Engine.SetAxis("Mouse X", 0f);

            Assert.Equal(10f, character.transform.eulerAngles.y, 3);
        }

        // ---------- unlocks ----------

        [Fact]
        public void WeaponsUnlockAtTheirLevel()
        {
            GameObject character = Spawn(Vector3.zero, _owner);
            WeaponUnlockManager unlocks = character.GetComponent<WeaponUnlockManager>();
            PlayerStats stats = character.GetComponent<PlayerStats>();
            var announced = new List<WeaponNames>();
            unlocks.OnWeaponUnlocked += (weapon, data) => announced.Add(weapon);
            for (int i = 0; i < 300 && !unlocks.IsInitialized; i++)
                Engine.Frame(Step);
            Assert.True(unlocks.IsInitialized);
            Assert.True(unlocks.IsWeaponUnlocked(WeaponNames.M4A1));
            Assert.False(unlocks.IsWeaponUnlocked(WeaponNames.UZI));

            stats.GainXP(stats.GetXPToLevelUp());
            stats.GainXP(stats.GetXPToLevelUp());
            Engine.Frame(Step);

            Assert.Equal(3, stats.GetLevel());
            Assert.True(unlocks.IsWeaponUnlocked(WeaponNames.UZI));
            Assert.False(unlocks.IsWeaponUnlocked(WeaponNames.DesertEagle));
            Assert.Contains(WeaponNames.UZI, announced);
        }

        // ---------- helpers ----------

        /// <summary>
        /// The owner's character at the origin facing +z, holding a loaded M5A1 with a full reserve.
        /// </summary>
        private WeaponHandler Shooter()
        {
            WeaponHandler handler = Spawn(Vector3.zero, _owner).GetComponent<WeaponHandler>();
            handler.AddToWeaponReserve(new WeaponReserveData(WeaponNames.M5A1, 90, true));
            Engine.Frame(Step);
            Assert.Equal(WeaponNames.M5A1, handler.Weapon.WeaponName);
            return handler;
        }

        /// <summary>
        /// An unowned character standing at position; returns its Health.
        /// </summary>
        private static Health Target(Vector3 position)
        {
            return Spawn(position, null).GetComponent<Health>();
        }

        /// <summary>
        /// A copy of the host's player character, spawned on the server with the owner given.
        /// </summary>
        private static GameObject Spawn(Vector3 position, NetworkConnection owner)
        {
            GameObject character = UnityEngine.Object.Instantiate(Host.Prefabs.Character());
            character.transform.position = position;
            FishNet.InstanceFinder.ServerManager.Spawn(character, owner);
            return character;
        }

        /// <summary>
        /// Pulls the trigger until count rounds have left the clip.
        /// </summary>
        private static void FireRounds(WeaponHandler handler, int count)
        {
            Weapon weapon = handler.Weapon;
            int target = weapon.ReturnClipRemaining() - count;
            for (int i = 0; i < 10000 && weapon.ReturnClipRemaining() > target; i++)
            {
                handler.TriggerPull();
                Engine.Frame(Step);
            }
            Assert.Equal(target, weapon.ReturnClipRemaining());
        }

        /// <summary>
        /// A static box on the default layer, which blocks movement and shots.
        /// </summary>
        private static void Box(string name, Vector3 position, Vector3 size)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<BoxCollider>().size = size;
        }
    }
}
