/*
 * Plays a hosted match through HostSession's input commands (hold, press, release, axis, click)
 * and checks the player's motion and stamina, the weapons' clip and reserve, health, scores, team
 * colours and the HUD text that host.Show returns. Targets come from Target, placed a given
 * distance ahead of a character, or from the match's bots; tests move a target 50 m down or in
 * front of the player to decide whether a shot can land. Time advances by Engine.Frame or Run
 * between inputs, and polling loops capped by a frame count stop as soon as the awaited state
 * appears. The helpers at the end read a character's team, the match's single bot and the HUD slot
 * drawn as selected.
 */
using System.Linq;
using System.Text.RegularExpressions;
using FirstGearGames.FPSLand.AI;
using FirstGearGames.FPSLand.Audios;
using FirstGearGames.FPSLand.Characters.Motors;
using FirstGearGames.FPSLand.Characters.Vitals;
using FirstGearGames.FPSLand.Characters.Weapons;
using FirstGearGames.FPSLand.Clients;
using FirstGearGames.FPSLand.GameModes;
using FirstGearGames.FPSLand.Managers.Gameplay.Canvases;
using FirstGearGames.FPSLand.Teams;
using FirstGearGames.FPSLand.UI;
using FirstGearGames.FPSLand.Weapons;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.World;

namespace Game.Tests
{
    /// <summary>
    /// Combat in a match through the host (issue 10): move (J21), shoot (J22), die and respawn
    /// (J23), kill zone (J24), teams (J25), nameplates (J28), hit feedback (J29), pause (J35) and
    /// aim (J36). Targets are bots or unowned copies of the player character.
    /// </summary>
    public class CombatJobTests
    {
        [Fact]
        public void KeysMoveSprintDrainsStaminaAndMouseTurns()
        {
            // No bot count is given, so the player is alone in the match.
            using var host = HostSession.InMatch("Free For All");
            GameObject player = Player(host);
            Stamina stamina = player.GetComponent<Stamina>();

            host.Do("hold W");
            // Speed measures the player's speed over half a second; a sprint must beat a walk by
            // more than 30 %.
            float walk = Speed(player, 0.5f);
            host.Do("hold LeftShift");
            float sprint = Speed(player, 0.5f);
            Assert.True(walk > 3f && sprint > walk * 1.3f, $"walk {walk}, sprint {sprint}");
            Assert.True(stamina.CurrentStamina < stamina.MaxStamina);

            // Sprints until CanSprint turns false, capped at 600 frames; one more frame lets the
            // motor notice and log the stop.
            for (int i = 0; i < 600 && stamina.CanSprint(); i++)
                Engine.Frame(Step);
            Engine.Frame(Step);
            Assert.Contains("[Motor] Out of stamina; sprint stopped.", host.Log);
            float tired = stamina.CurrentStamina;
            // A full second with Shift still held: stamina must rise by over 0.5, so an exhausted
            // sprint does not restart on its own.
            Run(1f);
            host.Do("release LeftShift", "release W");
            Assert.True(stamina.CurrentStamina > tired + 0.5f, "with Shift still held the sprint stays stopped and stamina recharges");

            float yaw = player.transform.eulerAngles.y;
            // An axis value of 5 for one command, then 0, turns the player by 10 degrees; the
            // aiming test reuses this input to compare.
            host.Do("axis Mouse X 5", "axis Mouse X 0");
            Assert.Equal(10f, Mathf.DeltaAngle(yaw, player.transform.eulerAngles.y), 2);
        }

        [Fact]
        public void SprintAtHighFrameRateReportsStaminaChange()
        {
            using var host = HostSession.InMatch("Free For All");
            Stamina stamina = Player(host).GetComponent<Stamina>();
            float shown = stamina.MaxStamina;
            // Records the last value the event reported, to compare with the real stamina
            // afterwards.
            stamina.OnStaminaChanged += (current, max) => shown = current;

            host.Do("hold W", "hold LeftShift");
            // 120 frames of 1/120 s each make one second of small per-frame drains, and each drain
            // must still reach the event.
            for (int i = 0; i < 120; i++)
                Engine.Frame(1f / 120f);
            Assert.True(stamina.CurrentStamina < stamina.MaxStamina - 0.5f);
            Assert.Equal(stamina.CurrentStamina, shown);
            host.Do("release LeftShift", "release W");
        }

        [Fact]
        public void MouseFiresAtTargetClipEmptiesReloadsAndKeysSwitch()
        {
            using var host = HostSession.InMatch("Free For All");
            GameObject player = Player(host);
            WeaponHandler handler = player.GetComponent<WeaponHandler>();
            // The starting weapon may not be equipped yet when the match begins, so it is waited
            // for.
            Assert.True(host.WaitFor(() => handler.Weapon != null));
            Weapon gun = handler.Weapon;

            // One press fires exactly one round, with a visible tracer and a playing shot sound.
            host.Do("press Mouse0");
            Assert.Equal(gun.ReturnClipSize() - 1, gun.ReturnClipRemaining());
            Assert.Contains(Object.FindObjectsOfType<Tracer>(), t => t.gameObject.activeInHierarchy);
            Assert.Contains(Object.FindObjectsOfType<OneShotAudio>(), a => a.GetComponent<AudioSource>().isPlaying);

            Health target = Target(player, 5f);
            Run(0.2f);
            host.Do("press Mouse0");
            // The eye line crosses the target's head: its multiplier applies. No teams in FFA.
            Assert.Equal(target.MaximumHealth - Mathf.CeilToInt(gun.Damage * 2.5f), target.CurrentHealth);
            Assert.Equal(TeamType.None, player.GetComponent<PlayerTeam>().CurrentTeam);

            // Moved 50 m down, out of the line of fire, so holding the trigger empties the clip
            // without hitting the target.
            target.transform.position += Vector3.down * 50f;
            host.Do("hold Mouse0");
            for (int i = 0; i < 600 && !gun.IsClipEmpty(); i++)
                Engine.Frame(Step);
            // Back in line with the trigger still held: an empty clip must deal no damage.
            target.transform.position += Vector3.up * 50f;
            int health = target.CurrentHealth;
            Run(0.3f);
            host.Do("release Mouse0");
            Assert.True(gun.IsClipEmpty());
            Assert.Equal(health, target.CurrentHealth);
            int reserve = gun.ReturnReserveAmmunitionRemaining();
            // R starts the reload; after its duration plus 0.2 s the clip is full and, since it
            // was empty, the reserve has lost a whole clip, e.g. 90 to 60 for a 30-round clip.
            host.Do("press R");
            Assert.True(gun.IsReloading);
            Run(gun.ReturnReloadDuration() + 0.2f);
            Assert.Equal(gun.ReturnClipSize(), gun.ReturnClipRemaining());
            Assert.Equal(reserve - gun.ReturnClipSize(), gun.ReturnReserveAmmunitionRemaining());

            // Alpha2 selects the Glock19 in the secondary slot; the HUD's weapon names, read from
            // host.Show in order, list all three slots.
            host.Do("press Alpha2");
            Assert.Equal(WeaponNames.Glock19, handler.Weapon.WeaponName);
            Assert.Equal(new[] { "M5A1", "G19", "Knife" }, Regex.Matches(host.Show(), "WeaponNameText \"(.*?)\"").Select(m => m.Groups[1].Value));
            Assert.Equal(WeaponCategory.Secondary, SelectedSlot());
        }

        [Fact]
        public void BotKillShowsKillerRespawnRestoresAndPlayerKillIsCredited()
        {
            using var host = HostSession.InMatch("Free For All", 1);
            GameObject player = Player(host);
            Health health = player.GetComponent<Health>();

            // Waits up to 40 s for the bot to kill the player and the death panel to show.
            string shown = host.WaitForShow("You were killed by", 40);
            Assert.True(health.CurrentHealth <= 0);
            string botName = Bot().GetComponent<PlayerNameplate>().GetPlayerName();
            Assert.Contains($"KillerNameText \"{botName}\"", shown);
            Assert.Contains("RespawnButton [button]", shown);

            // A second of sprinting drains stamina, so the respawn's refill can be seen.
            player.GetComponent<Stamina>().StartSprinting();
            Run(1f);
            player.GetComponent<Stamina>().StopSprinting();
            // The respawn button restores health and stamina, moves the player to a spawn point
            // and hides the panel.
            host.Do("click RespawnButton");
            Assert.Equal(health.MaximumHealth, health.CurrentHealth);
            Assert.Equal(player.GetComponent<Stamina>().MaxStamina, player.GetComponent<Stamina>().CurrentStamina);
            Assert.True(AtSpawnPoint(player));
            Assert.DoesNotContain("RespawnPanel", host.Show());

            PlayerStats stats = player.GetComponent<PlayerStats>();
            int xp = stats.GetTotalXPEarned();
            Health bot = Bot();
            // Up to ten shots; the bot is put 4 m in front of the player before each, since it
            // keeps moving.
            for (int i = 0; i < 10 && bot.CurrentHealth > 0; i++)
            {
                bot.transform.position = player.transform.position + player.transform.forward * 4f;
                host.Do("press Mouse0");
                Run(0.15f);
            }
            Assert.True(bot.CurrentHealth <= 0);
            // A further hit before the bot respawns is no second kill.
            bot.Hitboxes[0].Hit(player, 10);
            Assert.Equal(1, HostSession.Match.PlayerScores.Single(s => !s.isBot).kills);
            Assert.True(stats.GetTotalXPEarned() > xp, "the kill gives XP");
        }

        [Fact]
        public void KillZoneKillsAtOnceAsEnvironmentalDeath()
        {
            using var host = HostSession.InMatch("Free For All");
            GameObject player = Player(host);
            Health health = player.GetComponent<Health>();
            // At x = -14 facing +z, holding A strafes toward -x, into the kill zone the loop waits
            // for.
            player.transform.SetPositionAndRotation(new Vector3(-14f, 0f, 0f), Quaternion.identity);

            host.Do("hold A");
            for (int i = 0; i < 120 && health.CurrentHealth > 0; i++)
                Engine.Frame(Step);
            Assert.True(health.CurrentHealth <= 0);
            // The dead stay where they fell until they respawn.
            Vector3 fell = player.transform.position;
            Run(0.5f);
            host.Do("release A");
            Assert.Equal(fell, player.transform.position);

            Assert.Contains("KillerNameText \"Environmental Hazard\"", host.Show());
            var score = HostSession.Match.PlayerScores.Single(s => !s.isBot);
            // Compared as a tuple: zero kills, one death.
            Assert.Equal((0, 1), (score.kills, score.deaths));
        }

        [Fact]
        public void KillZoneAfterRespawnForgetsEarlierLifesAttacker()
        {
            using var host = HostSession.InMatch("Free For All");
            GameObject player = Player(host);
            Health health = player.GetComponent<Health>();
            Health other = Target(player, 3f);
            // A hit from the other character makes it the attacker, then RemoveHealth(1000) kills
            // the player and the respawn follows.
            player.GetComponentsInChildren<Hitbox>()[0].Hit(other.gameObject, 10);
            health.RemoveHealth(1000);
            host.Do("click RespawnButton");
            Assert.Equal(health.MaximumHealth, health.CurrentHealth);

            player.transform.SetPositionAndRotation(new Vector3(-14f, 0f, 0f), Quaternion.identity);
            host.Do("hold A");
            for (int i = 0; i < 120 && health.CurrentHealth > 0; i++)
                Engine.Frame(Step);
            host.Do("release A");

            Assert.True(health.CurrentHealth <= 0);
            // The kill-zone death after the respawn must credit the environment, not the attacker
            // from the earlier life.
            Assert.Null(health.LastAttacker);
            Assert.Contains("KillerNameText \"Environmental Hazard\"", host.Show());
        }

        [Theory]
        [InlineData("Team Deathmatch")]
        [InlineData("Domination")]
        public void TeamModeGivesRedAndBlueWithMaterialsAndNoFriendlyFire(string mode)
        {
            // Two bots, one for each team.
            using var host = HostSession.InMatch(mode, 2);
            GameObject player = Player(host);
            // The player's team may still be None at first, so the wait covers both the bots and
            // the assignment.
            Assert.True(host.WaitFor(() => Bots().Length == 2 && Team(player) != TeamType.None));

            // Sorted by the enum, the check holds whichever team was spawned first.
            Assert.Equal(new[] { TeamType.Red, TeamType.Blue }, Bots().Select(b => Team(b.gameObject)).OrderBy(t => t));
            Assert.Contains(Team(player), new[] { TeamType.Red, TeamType.Blue });
            foreach (GameObject character in Bots().Select(b => b.gameObject).Append(player))
                Assert.StartsWith("Team" + Team(character), character.GetComponentInChildren<SkinnedMeshRenderer>().materials[1].name);

            Health mate = Target(player, 4f);
            // The target is put on the player's team, so the shot that follows must do nothing.
            mate.GetComponent<PlayerTeam>().SetTeam(Team(player));
            host.Do("press Mouse0");
            Assert.Equal(mate.MaximumHealth, mate.CurrentHealth);
            // A refused hit leaves no attacker to credit a later death to.
            Assert.Null(mate.LastAttacker);
        }

        [Fact]
        public void TeamAssignedBeforeSpawnIsTheCharactersTeam()
        {
            using var host = HostSession.HostingInLobby();
            // Only the locally owned spawner is assigned Blue, before the match starts.
            Object.FindObjectsOfType<CustomPlayerSpawner>().Single(s => s.IsOwner).AssignTeam(TeamType.Blue);
            host.Do("click StartGameButton");
            Assert.Equal(TeamType.Blue, Team(Player(host)));
        }

        [Fact]
        public void BotNameplateShowsTeamNameInColourAndFadesWithDistance()
        {
            using var host = HostSession.InMatch("Team Deathmatch", 2);
            GameObject player = Player(host);
            Assert.True(host.WaitFor(() => Bots().Length == 2));
            Health bot = Bots().First(b => Team(b.gameObject) == TeamType.Blue);
            string name = bot.GetComponent<PlayerNameplate>().GetPlayerName();
            TeamType team = Team(bot.gameObject);

            // The nameplate shows the team in capitals before the name, as "[BLUE] name".
            string shown = host.WaitForShow($"[{team.ToString().ToUpper()}] {name}");
            Assert.Contains($"NameText \"[{team.ToString().ToUpper()}] {name}\"", shown);
            Image background = bot.GetComponentsInChildren<Image>().First();
            // Only the red channel is compared, to two decimals.
            Assert.Equal(PlayerTeam.GetTeamColor(team).r, background.color.r, 2);

            CanvasGroup plate = bot.GetComponentInChildren<CanvasGroup>();
            // Frozen after the match start's own resume, which would wake the bot again.
            Assert.True(host.WaitFor(() => bot.GetComponent<SimpleNavMeshBot>().enabled, 10));
            Freeze(bot);
            // Five metres in front, after a 3 s fade the plate is fully opaque.
            bot.transform.position = player.transform.position + player.transform.forward * 5f;
            Run(3f);
            float near = plate.alpha;
            Assert.Equal(1f, near, 2);
            // Forty-five metres up, the plate must fade by more than 0.1 from its near value.
            bot.transform.position = player.transform.position + Vector3.up * 45f;
            Run(3f);
            Assert.True(plate.alpha < near - 0.1f, $"near {near}, far {plate.alpha}");
        }

        [Fact]
        public void HitShowsHitmarkerRedOnKillAndXpPopup()
        {
            using var host = HostSession.InMatch("Free For All", 1);
            GameObject player = Player(host);
            Health bot = Bot();
            Freeze(bot);
            Image marker = Named("HitmarkerImage").GetComponent<Image>();

            // The one-shot count is recorded so that Skip checks only the sounds played after it.
            int played = AudioSource.PlayedOneShots.Count;
            bot.transform.position = player.transform.position + player.transform.forward * 4f;
            host.Do("press Mouse0");
            // A hit turns the marker visible and green-dominant; a kill below turns it red with
            // green near zero.
            Assert.True(marker.color.a > 0.5f && marker.color.g > 0.9f, $"hit {marker.color}");
            Assert.Contains(AudioSource.PlayedOneShots.Skip(played), c => c.name == "HitmarkerHit");

            Run(0.3f);
            host.Do("press Mouse0");
            Assert.True(bot.CurrentHealth <= 0);
            Assert.True(marker.color.a > 0.5f && marker.color.r > 0.9f && marker.color.g < 0.1f, $"kill {marker.color}");
            Assert.Contains(AudioSource.PlayedOneShots.Skip(played), c => c.name == "HitmarkerKill");
            // The XP popup reads like "+50 XP" and is awaited for up to 3 s.
            Assert.Matches(@"\+\d+ XP", host.WaitForShow(" XP\"", 3));
        }

        [Fact]
        public void EscapePausesInputResumeRestoresAndExitGoesToLobby()
        {
            using var host = HostSession.InMatch("Free For All");
            GameObject player = Player(host);

            // Escape opens the pause panel; W held while paused must not move the player.
            Assert.Contains("ResumeButton [button]", host.Do("press Escape", "show"));
            Vector3 at = player.transform.position;
            host.Do("hold W");
            Run(0.5f);
            Assert.Equal(at, player.transform.position);

            // Resume gives input back: with W still held the player moves.
            host.Do("click ResumeButton");
            Run(0.5f);
            host.Do("release W");
            Assert.NotEqual(at, player.transform.position);
            Assert.DoesNotContain("PausePanel", host.Show());

            // Exit to lobby waits up to 15 s for the Lobby scene to become active.
            host.Do("press Escape", "click ExitToLobbyButton");
            Assert.True(host.WaitFor(() => SceneManager.GetActiveScene().name == "Lobby", 15));
        }

        [Fact]
        public void MapCanvasMadeDuringRunningMatchPausesOnEscape()
        {
            using var host = HostSession.InMatch("Free For All");
            // Reloading the active map scene builds its canvas while the match is already running;
            // Escape must still pause.
            SceneManager.LoadScene(SceneManager.GetActiveScene().name);
            host.Wait(0.2);
            Assert.Contains("ResumeButton [button]", host.Do("press Escape", "show"));
        }

        [Fact]
        public void RightMouseAimsSlowsLookHidesArmsWithScopeAndReleaseReturnsToHip()
        {
            using var host = HostSession.InMatch("Free For All");
            GameObject player = Player(host);
            WeaponHandler handler = player.GetComponent<WeaponHandler>();
            WeaponADS ads = player.GetComponentInChildren<WeaponADS>();
            Renderer arms = ads.transform.Find("Arms").GetComponent<Renderer>();
            // Twenty rounds of the Intervention are added and selected, so its aim profile
            // applies.
            handler.AddToWeaponReserve(new WeaponReserveData(WeaponNames.Intervention, 20, true));
            Assert.True(handler.SwitchToWeaponByName(WeaponNames.Intervention));
            Run(0.1f);
            // The profile gives the aimed local position and the look sensitivity multiplier
            // checked below.
            WeaponADSProfile profile = handler.Weapon.GetComponent<WeaponData>().adsProfile;

            host.Do("hold Mouse1");
            Run(1f);
            Assert.True(ads.IsAiming);
            Assert.True(Vector3.Distance(ads.transform.localPosition, profile.adsPosition) < 0.02f);
            Assert.False(arms.enabled);
            float yaw = player.transform.eulerAngles.y;
            host.Do("axis Mouse X 5", "axis Mouse X 0");
            // The same 5-unit mouse input that turns 10 degrees at the hip turns 10 × multiplier
            // while aiming.
            Assert.Equal(10f * profile.sensitivityMultiplier, Mathf.DeltaAngle(yaw, player.transform.eulerAngles.y), 2);

            host.Do("release Mouse1");
            Run(1f);
            Assert.False(ads.IsAiming);
            // At the hip the weapon returns to its local origin.
            Assert.True(ads.transform.localPosition.magnitude < 0.02f);
            Assert.True(arms.enabled);

            // A reset while aiming ends the aim: the arms show once the button is up.
            host.Do("hold Mouse1");
            Run(1f);
            // ForceReset while the button is still held; the arms must show once it is released.
            ads.ForceReset();
            host.Do("release Mouse1");
            Assert.True(arms.enabled);

            // So does a switch, while aiming, to a weapon whose aim keeps the arms.
            host.Do("hold Mouse1");
            Run(1f);
            host.Do("press Alpha1");
            Run(0.1f);
            host.Do("release Mouse1");
            Assert.True(arms.enabled);
        }

        // ---------- helpers ----------

        /// <summary>
        /// The match's one bot.
        /// </summary>
        private static Health Bot()
        {
            // Single throws unless there is exactly one bot.
            return Bots().Single();
        }

        private static TeamType Team(GameObject character)
        {
            return character.GetComponent<PlayerTeam>().CurrentTeam;
        }

        /// <summary>
        /// The HUD slot shown as selected.
        /// </summary>
        private static WeaponCategory SelectedSlot()
        {
            // The selected entry is the one whose first image is the most opaque.
            return Object.FindObjectsOfType<InventoryCanvasEntry>()
                .OrderByDescending(e => e.GetComponentInChildren<Image>().color.a).First().WeaponCategory;
        }
    }
}
