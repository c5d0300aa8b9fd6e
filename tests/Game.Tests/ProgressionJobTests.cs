/*
 * Checks player and weapon progression by playing signed-up accounts through matches, then
 * restarting the host, logging in again and reading the menus. Before each restart, the tests wait
 * for the log line that confirms a save, so they do not read progress back before it was written.
 * SavingPlayer returns the character only after its stats are initialised and the save delay has
 * passed. ShootDead turns the player's held weapon into a reliable kill. Carried and Skin read the
 * inventory and the skin database so the tests can compare against them.
 */
using System.Linq;
using FirstGearGames.FPSLand.Characters.Stats;
using FirstGearGames.FPSLand.Characters.Vitals;
using FirstGearGames.FPSLand.Characters.Weapons;
using FirstGearGames.FPSLand.Weapons;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Game.Tests.World;

namespace Game.Tests
{
    /// <summary>
    /// Progression through the host (issue 11): player XP and level (J30), weapon XP and skin
    /// unlocks (J31), the in-match loadout and weapon unlocks (J32), in-match skins (J33) and career
    /// stats (J34), each saved over the cloud-save stand-in and there again after a restart.
    /// </summary>
    public class ProgressionJobTests
    {
        /// <summary>
        /// One password is shared by every SignedUp and LogIn pair in this class.
        /// </summary>
        private const string Password = "Passw0rd!";
        [Fact]
        public void KillsRaiseXpAndLevelOnCanvasAndHudAndKeepThemAfterRestart()
        {
            using var host = HostSession.SignedUp("xpplayer", Password);
            host.PlayMatch("Free For All");
            GameObject player = SavingPlayer(host);

            // A free-for-all kill gives 75 XP, halved for an unowned victim (38); level 2 needs 100,
            // level 3 150 more.
            for (int i = 0; i < 3; i++)
                ShootDead(host, player, Target(player, 4f));

            // Three kills at 38 XP each make 114; level 2 takes 100 of them and leaves 14 of the
            // 150 needed for level 3.
            string shown = host.WaitForShow("LevelText \"Level 2\"");
            Assert.Contains("XpText \"14 / 150 XP\"", shown);
            Assert.Contains("XpSlider [slider 14]", shown);
            Assert.Contains("PlayerLevelText \"Level: 2\"", shown);
            Assert.Contains("PlayerXPText \"XP: 14/150\"", shown);
            // Restarting before this log line appears could lose the save the assertions after the
            // restart depend on.
            Assert.True(host.WaitFor(() => host.Log.Contains("Saved successfully: XP=14, Level=2"), 5));

            host.Restart();
            host.LogIn("xpplayer", Password);
            // After logging in, the main menu shows the saved level and XP.
            Assert.Contains("Level 2 | XP: 14", host.Show());
        }

        [Fact]
        public void WeaponHitsAndKillsLevelWeaponUnlockingSkinKeptAfterRestart()
        {
            using var host = HostSession.SignedUp("weaponxp", Password);
            host.PlayMatch("Free For All");
            GameObject player = SavingPlayer(host);
            var progression = player.GetComponent<WeaponProgression>();
            var skins = player.GetComponent<WeaponSkinManager>();
            WeaponSkinData arctic = Skin(WeaponNames.M5A1, "Arctic");
            Assert.False(skins.IsSkinUnlocked(arctic));

            // Weapon XP: 1 a shot, damage / 10 a hit, 25 a kill (19 for an unowned victim); two
            // head shots kill (2 + 2 x 6 + 19); level 2 at 50.
            ShootDead(host, player, Target(player, 4f));
            // The first kill gives 2 for shots + 12 for two head hits + 19 for the kill, which is
            // 33 XP, still level 1.
            Assert.Equal((1, 33), (progression.GetWeaponLevel(WeaponNames.M5A1), progression.GetWeaponXP(WeaponNames.M5A1)));
            ShootDead(host, player, Target(player, 4f));
            // The second kill brings the total to 66, which passes 50; level 2 unlocks Arctic but
            // not Gold.
            Assert.Equal(2, progression.GetWeaponLevel(WeaponNames.M5A1));
            Assert.True(skins.IsSkinUnlocked(arctic));
            Assert.False(skins.IsSkinUnlocked(Skin(WeaponNames.M5A1, "Gold")));
            host.Wait(0.5);
            // Back at the main menu its loadout screen saves what it has loaded.
            host.Do("press Escape", "click QuitGameButton");
            Assert.True(host.WaitFor(() => SceneManager.GetActiveScene().name == "MainMenu", 10));
            // Waits for the menu stats text, which shows that the main menu has finished loading
            // before the restart.
            host.WaitForShow("Matches\"", 10);

            host.Restart();
            host.LogIn("weaponxp", Password);
            host.Do("click LoadoutButton");
            Assert.Contains("CurrentWeaponLevelText \"Level 2\"", host.WaitForShow("CurrentWeaponNameText"));
            string shown = host.Do("click CustomizeSkinsButton", "show");
            Assert.Contains("Text \"Arctic\"", shown);
            // A locked skin is shown with a lock after its name.
            Assert.Contains("Text \"Gold 🔒\"", shown);
        }

        [Fact]
        public void InMatchLoadoutAndLevelUnlocksGiveExactlyLoadoutWeapons()
        {
            using var host = HostSession.InMatch("Free For All");
            GameObject player = SavingPlayer(host);
            var unlocks = player.GetComponent<WeaponUnlockManager>();
            // Weapon unlock state must be loaded before the unlock screen is read.
            Assert.True(host.WaitFor(() => unlocks.IsInitialized, 5));

            host.Do("press Escape", "click OpenWeaponCustomizationButton", "click SecondaryCategoryButton",
                "click ChangeWeaponButton");
            string shown = host.Show();
            Assert.Contains("Text \"Glock\\n✓ Unlocked\"", shown);
            // A locked weapon shows the player's current level and the level it needs, here 1 out
            // of 4.
            Assert.Contains("Text \"Desert Eagle\\n🔒 Level 1/4\"", shown);
            // The second weapon button is expected to be the Glock, as the inventory check below
            // shows.
            host.Do("click WeaponButton(Clone)#2", "click EquipWeaponButton");

            // Carried sorts by weapon category, which gives primary, secondary and knife.
            Assert.Equal(new[] { WeaponNames.M5A1, WeaponNames.Glock, WeaponNames.Knife }, Carried(player));
            Assert.Contains("WeaponNameText \"Glock\"", host.Show());
            Assert.True(host.WaitFor(() => host.Log.Contains("Loadout successfully saved to cloud"), 3));

            // Level 3 unlocks the UZI, which takes the starter primary's place.
            var announced = new System.Collections.Generic.List<WeaponNames>();
            unlocks.OnWeaponUnlocked += (weapon, data) => announced.Add(weapon);
            PlayerStats stats = player.GetComponent<PlayerStats>();
            // 250 XP is 100 for level 2 plus 150 for level 3, so one gain goes straight from level
            // 1 to level 3.
            stats.GainXP(100 + 150);
            Engine.Frame(Step);
            // Exactly one weapon is announced, so a two-level jump does not announce any unlock
            // twice.
            Assert.Equal(new[] { WeaponNames.UZI }, announced);
            Assert.Equal(new[] { WeaponNames.UZI, WeaponNames.Glock, WeaponNames.Knife }, Carried(player));
        }

        [Fact]
        public void EquippedSkinPutsItsMaterialOnBothModelsAndIsSaved()
        {
            using var host = HostSession.SignedUp("skinner", Password);
            host.PlayMatch("Free For All");
            GameObject player = SavingPlayer(host);
            // The debug context menu unlocks every skin, so the skin can be equipped without
            // earning it.
            Assert.Contains("DebugUnlockAllSkins", host.Do("menu Character(Clone) Debug: Unlock All Skins"));

            // The second skin button is expected to be the Arctic skin.
            host.Do("press Escape", "click OpenWeaponCustomizationButton", "click CustomizeSkinsButton",
                "click SkinButton(Clone)#2", "click EquipSkinButton");

            Weapon held = player.GetComponent<WeaponHandler>().Weapon;
            Material arctic = Skin(WeaponNames.M5A1, "Arctic").skinMaterials[0];
            Assert.Equal(WeaponNames.M5A1, held.WeaponName);
            Renderer[] renderers = held.GetFirstPersonModel().GetComponentsInChildren<Renderer>(true)
                .Concat(held.GetThirdPersonModel().GetComponentsInChildren<Renderer>(true)).ToArray();
            // There is one renderer for each model, first person and third person.
            Assert.Equal(2, renderers.Length);
            // Unity names a renderer's own material copy after its source with " (Instance)",
            // which shows the Arctic material was applied to each renderer.
            Assert.All(renderers, r => Assert.Equal(arctic.name + " (Instance)", r.material.name));
            Assert.True(host.WaitFor(() => host.Log.Contains("Cloud save successful - preserved player stats"), 3));

            host.Restart();
            host.LogIn("skinner", Password);
            host.Do("click LoadoutButton");
            Assert.Contains("CurrentSkinNameText \"Arctic\"", host.WaitForShow("CurrentSkinNameText"));
        }

        [Fact]
        public void CareerStatsPerWeaponAndModeSavedAtMatchEndShowInStats()
        {
            using var host = HostSession.SignedUp("veteran", Password);
            host.PlayMatch("Free For All");
            GameObject player = SavingPlayer(host);
            var career = player.GetComponent<PlayerCareerStats>();

            // The number of shots is read after the kill, because ShootDead may fire more than
            // once.
            ShootDead(host, player, Target(player, 4f));
            int shots = career.GetCareerWeaponStats(WeaponNames.M5A1).shotsFired;
            // Moving the player into the kill zone gives it one death while it still holds the
            // only kill.
            player.transform.position = Named("KillZone").transform.position;
            Assert.True(host.WaitFor(() => player.GetComponent<Health>().CurrentHealth <= 0, 3));

            HostSession.Match._gameTimer = 1f;
            host.WaitForShow("GameOverPanel", 5);
            // The match result is saved 10 s after the end (scaled time).
            for (int i = 0; i < 11; i++)
                Engine.Frame(1f);
            // The career save must be logged after the last "Saving critical match results" line,
            // which shows it belongs to this match end.
            Assert.True(host.WaitFor(() => host.Log.Contains("Saving critical match results")
                && host.Log.LastIndexOf("Career stats saved") > host.Log.LastIndexOf("Saving critical match results"), 3));

            host.Restart();
            host.LogIn("veteran", Password);
            host.Do("click StatsButton");
            string overview = host.WaitForShow("OverviewStatsText");
            Assert.Contains("Kills: 1 ", overview);
            Assert.Contains("Deaths: 1 ", overview);
            Assert.Contains("Matches: 1", overview);
            Assert.Contains("Wins: 1", overview);
            string weapons = host.Do("click WeaponsTabButton", "show");
            // The stats screen text shows line breaks as a literal \n.
            Assert.Contains("--- M5A1 ---\\nKills: 1\\nDeaths: 1\\n", weapons);
            // Shots Hit is 2 because the kill took two head hits.
            Assert.Contains($"Shots Fired: {shots}\\nShots Hit: 2\\n", weapons);
            string modes = host.Do("click GameModeTabButton", "show");
            Assert.Contains("--- FreeForAll ---\\nMatches: 1\\nWins: 1\\n", modes);
        }

        [Fact]
        public void UnlockDatabaseWithEmptySlotValidatesFromMenu()
        {
            using var host = HostSession.AtMainMenu();
            // Registers a copy of the unlock database, named SparseUnlockDatabase, with an empty
            // entry added at the end.
            Host.Assets.Asset<WeaponUnlockDatabase>("SparseUnlockDatabase", db => Host.SceneKit.Set(db, "allWeaponUnlocks",
                Host.Assets.UnlockDatabase.AllWeaponUnlocks.Append(null).ToArray()));

            // Initialize skips an empty slot; validation does too, and runs to its end.
            Assert.StartsWith("menu: ran", host.Do("menu SparseUnlockDatabase Validate Database"));
            // The completion message shows that validation reached its end and did not stop at the
            // empty slot.
            Assert.Contains("[WeaponUnlockDatabase] Validation complete", host.Log);
        }

        // ---------- helpers ----------

        /// <summary>
        /// The host player's character, once its stats are loaded and saving is on.
        /// </summary>
        private static GameObject SavingPlayer(HostSession host)
        {
            GameObject player = Player(host);
            Assert.True(host.WaitFor(() => player.GetComponent<PlayerStats>().IsInitialized, 10));
            // PlayerStats saves only from 2 s after it is initialised.
            host.Wait(2.2);
            return player;
        }

        /// <summary>
        /// Fires the held weapon at the target, kept ahead of the player, until it dies.
        /// </summary>
        private static void ShootDead(HostSession host, GameObject player, Health target)
        {
            // Each of at most 20 rounds places the target 4 units ahead of the player, fires once,
            // then runs 9 frames so the shot can land.
            for (int i = 0; i < 20 && target.CurrentHealth > 0; i++)
            {
                target.transform.position = player.transform.position + player.transform.forward * 4f;
                host.Do("press Mouse0");
                for (int f = 0; f < 9; f++)
                    Engine.Frame(Step);
            }
            // The test fails if 20 rounds were not enough to kill the target.
            Assert.True(target.CurrentHealth <= 0);
        }

        /// <summary>
        /// The weapons in the player's inventory, in slot order.
        /// </summary>
        private static WeaponNames[] Carried(GameObject player)
        {
            // Only weapons in the inventory are included, sorted by category so the result does
            // not depend on the handler's list order.
            return player.GetComponent<WeaponHandler>().Weapons.Where(w => w.InInventory)
                .OrderBy(w => w.WeaponCategory).Select(w => w.WeaponName).ToArray();
        }

        private static WeaponSkinData Skin(WeaponNames weapon, string name)
        {
            // Single fails the test if no skin, or more than one, has that weapon and name.
            return Host.Assets.SkinDatabase.AllSkins.Single(s => s.weaponType == weapon && s.skinName == name);
        }
    }
}
