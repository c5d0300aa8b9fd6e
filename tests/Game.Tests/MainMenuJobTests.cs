/*
 * Exercises the main menu through HostSession. Tests sign in as a guest, or sign up named accounts
 * with one shared password, click buttons by name, and check show output, the session log and
 * CloudSaveManager's loaded values. Saves and loads are CloudSaveManager tasks that Complete
 * drives to the end by running host frames, so their continuations can run on the host loop.
 * Restart keeps the data folder, so what was saved before it is read back after; RestartSignedIn
 * also signs in before the menu loads any data. The last group of tests checks refusals: bad
 * sign-up input, a taken username, stats with no data, and locked loadout items.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FirstGearGames.FPSLand.Audio;
using FirstGearGames.FPSLand.Characters.Stats;
using FirstGearGames.FPSLand.UI;
using FirstGearGames.FPSLand.Weapons;
using Host;
using Unity.Services.Authentication;
using UnityEngine;
using Xunit;
using Button = UnityEngine.UI.Button;

namespace Game.Tests
{
    /// <summary>
    /// The main menu's account, stats, loadout, music, button-sound and link jobs (J2-J6, J9-J11),
    /// through the host's MainMenu scene and commands, then the rules they rest on.
    /// </summary>
    public class MainMenuJobTests
    {
        /// <summary>
        /// Eight characters with upper case, lower case, a digit and a symbol, so the sign-up
        /// checks tested below accept it for every account.
        /// </summary>
        private const string Password = "Abcdef1!";

        [Fact]
        public void GuestSignInShowsProfileAndEnablesLoadoutAndStats()
        {
            using var host = HostSession.AtMainMenu();
            host.Do("click GuestLoginButton");
            string shown = host.WaitForShow("LoadoutButton [button]");

            // The profile text shows the first eight characters of the player id, followed by
            // three dots.
            string id = AuthenticationService.Instance.PlayerId.Substring(0, 8);
            // The doubled backslashes match a literal backslash-n, which is how show prints line
            // breaks inside a text.
            Assert.Contains($"PlayerStatsText \"Welcome, Guest ({id}...)\\nLevel 1 | XP: 0\\nCareer: 0 Kills | 0 Matches\"", shown);
            Assert.Contains("StatsButton [button]", shown);
            Assert.Contains("Text \"Weapon Loadout\"", shown);
            Assert.Contains("Text \"Player Statistics\"", shown);
        }

        [Fact]
        public void AccountSignUpWrongPasswordStaysThenRightPasswordFindsSavedData()
        {
            using var host = HostSession.AtMainMenu();
            SignUp(host, "alice");
            // Saves XP 50 at level 2 while signed in, so the later sign-in with the right password
            // has data to find.
            Complete(host, CloudSaveManager.I.Save(50, 2));
            host.Do("click SignOutButton");

            SignIn(host, "alice", "Wrong1!x");
            host.WaitForShow("Sign in failed");
            // Reads the status 0.2 s after the failure first appears, so a later overwrite of the
            // reason would be caught.
            host.Wait(0.2);
            Assert.Contains("LoginStatusText \"Sign in failed: Wrong password\"", host.Show());

            SignIn(host, "alice", Password);
            // Level 2 with XP 50 proves the data saved before signing out was loaded for this
            // account.
            Assert.Contains("Welcome, alice\\nLevel 2 | XP: 50", host.WaitForShow("Welcome, alice"));
        }

        [Fact]
        public void SignOutShowsLoginPanelAndClearsCachedData()
        {
            using var host = HostSession.SignedInAsGuest();
            Complete(host, CloudSaveManager.I.Save(50, 2));

            host.Do("click SignOutButton");

            Assert.Contains("LoginStatusText \"Signed out successfully\"", host.WaitForShow("Signed out"));
            Assert.False(CloudSaveManager.I.IsLoaded);
            // After sign-out, the cache is back to its defaults: XP 0, level 1, not loaded.
            Assert.Equal((0, 1), (CloudSaveManager.I.LoadedXP, CloudSaveManager.I.LoadedLevel));
        }

        [Fact]
        public void CareerStatsTabsShowSavedStatsAndCloseHidesPanel()
        {
            using var host = HostSession.SignedInAsGuest();
            // Lets the sign-in's own load finish first, so it cannot land after the save and
            // reload below.
            host.WaitFor(() => CloudSaveManager.I.IsLoaded);
            Complete(host, CloudSaveManager.I.SaveWithCareerStats(0, 1,
                careerStats: new OverallStats { totalKills = 12, totalDeaths = 4, totalMatches = 3, totalWins = 2 },
                careerWeaponStats: new Dictionary<string, WeaponStats> { ["M4A1"] = new WeaponStats { kills = 12, shotsFired = 120, shotsHit = 30 } },
                careerGameModeStats: new Dictionary<string, GameModeStats> { ["TeamDeathMatch"] = new GameModeStats { matches = 3, wins = 2, losses = 1 } }));
            // Reloads so the stats panel reads the career stats just saved.
            Complete(host, CloudSaveManager.I.LoadPlayerData());

            string overview = host.Do("click StatsButton", "show");
            Assert.Contains("Kills: 12", overview);
            // 2 wins out of 3 matches gives 66.7%. Below, 30 hits from 120 shots gives 25.0%.
            Assert.Contains("Win Rate: 66.7%", overview);
            Assert.Contains("Accuracy: 25.0%", host.Do("click WeaponsTabButton", "show"));
            Assert.Contains("--- TeamDeathMatch ---\\nMatches: 3\\nWins: 2", host.Do("click GameModeTabButton", "show"));
            // After Close, no StatsPanel entry is left anywhere in show's output.
            Assert.DoesNotContain("StatsPanel", host.Do("click StatsPanel/CloseButton", "show"));
        }

        [Fact]
        public void LoadoutWeaponAndSkinChoiceIsSavedAndBackAfterRestart()
        {
            using var host = HostSession.AtMainMenu();
            SignUp(host, "bob");
            // The Arctic skin as a weapon level-up in a match unlocks it.
            Complete(host, CloudSaveManager.I.SaveWithSkins(0, 1, skinUnlocks: new Dictionary<string, int> { ["M4A1_Arctic"] = 1 }));

            // The clicks walk forward through the weapon and skin screens and back again. Escape
            // then closes the skin screen, which the DoesNotContain below checks.
            host.Do("click LoadoutButton", "click PrimaryCategoryButton", "click ChangeWeaponButton",
                "click WeaponButton(Clone)#2", "click EquipWeaponButton", "click BackFromWeaponPreviewButton",
                "click BackFromWeaponsButton", "click CustomizeSkinsButton", "click SkinButton(Clone)#2",
                "click EquipSkinButton", "press Escape");
            // Equipping saves with no further action, so the test waits until the cache holds M4A1
            // with its Arctic skin equipped.
            Assert.True(host.WaitFor(() => CloudSaveManager.I.LoadedPrimaryWeapon == WeaponNames.M4A1
                && CloudSaveManager.I.LoadedEquippedSkins.GetValueOrDefault("M4A1") == "M4A1_Arctic"));
            Assert.DoesNotContain("WeaponSkinUI", host.Show());

            // Restart signs out. Signing in again then reads the choice back from the kept data
            // folder.
            host.Restart();
            SignIn(host, "bob", Password);
            host.WaitForShow("Welcome, bob");
            string shown = host.Do("click LoadoutButton", "show");
            Assert.Contains("CurrentWeaponNameText \"M4A1 Assault Rifle\"", shown);
            Assert.Contains("CurrentSkinNameText \"Arctic\"", shown);
        }

        [Fact]
        public void MenuStartingSignedInBeforeDataLoadsKeepsSavedProgressAndSkins()
        {
            using var host = HostSession.AtMainMenu();
            SignUp(host, "erin");
            Complete(host, CloudSaveManager.I.SaveWithSkins(50, 2, skinUnlocks: new Dictionary<string, int> { ["M4A1_Arctic"] = 1 }));

            RestartSignedIn(host);
            // Loads MainMenu with a player already signed in whose data has not been loaded yet.
            UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");

            Assert.Contains("Level 2 | XP: 50", host.WaitForShow("Welcome, erin"));
            // The skin unlock survives as well as the level and XP.
            Assert.Equal(1, CloudSaveManager.I.LoadedSkinData.GetValueOrDefault("M4A1_Arctic"));
        }

        [Fact]
        public void WeaponSaveBeforeDataIsLoadedKeepsCareerStats()
        {
            using var host = HostSession.AtMainMenu();
            SignUp(host, "fay");
            Complete(host, CloudSaveManager.I.SaveWithCareerStats(0, 1, careerStats: new OverallStats { totalKills = 12, totalMatches = 3 }));

            RestartSignedIn(host);
            // A weapon's XP saved before any load, as WeaponProgression saves it.
            Complete(host, CloudSaveManager.I.SaveWithSkins(0, 1, new Dictionary<string, int> { ["M4A1"] = 30 }));
            Complete(host, CloudSaveManager.I.LoadPlayerData());

            Assert.Equal((12, 3), (CloudSaveManager.I.LoadedCareerStats.totalKills, CloudSaveManager.I.LoadedCareerStats.totalMatches));
        }

        [Fact]
        public void MusicPlaysMovesOnTogglesAndKeepsMuteAndTrackAcrossRestart()
        {
            // Without settle, the test can watch the music from the menu's start rather than after
            // the login panel appears.
            using var host = HostSession.AtMainMenu(settle: false);
            host.WaitFor(() => MusicManager.Instance != null);
            var music = MusicManager.Instance;
            // Puts the current track on the AudioSource by hand. After 0.5 s the music is still
            // not playing and is still at track 0.
            music.GetComponent<AudioSource>().clip = music.CurrentTrack;
            host.Wait(0.5);
            Assert.False(music.IsPlaying);
            Assert.Equal(0, music.CurrentTrackIndex);
            // A 0.2 s track, then a 60 s track: the wait expects playback to move on from the
            // short one to the long one by itself.
            music.SetTracks(new[] { Assets.Clip("Short", 0.2f), Assets.Clip("Long", 60f) });
            Assert.True(host.WaitFor(() => music.CurrentTrack.name == "Long" && music.IsPlaying));

            // The first click pauses and the button shows the play icon. The second click, below,
            // resumes and shows the pause icon.
            Assert.Contains("PlayPauseButton [button, icon PlayIcon]", host.Do("click PlayPauseButton", "show"));
            Assert.False(music.IsPlaying);
            host.Do("slide VolumeSlider 0.25", "menu MusicManager Toggle Mute");
            Assert.Contains("PlayPauseButton [button, icon PauseIcon]", host.Do("click PlayPauseButton", "show"));
            Assert.Equal(0.25f, music.Volume);

            // After the restart, mute and track index 1 (the long track) are restored.
            host.Restart();
            Assert.True(MusicManager.Instance.IsMuted);
            Assert.Equal(1, MusicManager.Instance.CurrentTrackIndex);
        }

        [Fact]
        public void EveryButtonGetsButtonAudioAndHoverAndClickPlayOnSharedSource()
        {
            using var host = HostSession.AtMainMenu();
            // Passing true includes inactive buttons, so buttons on panels not shown yet are
            // checked too.
            var buttons = Object.FindObjectsOfType<Button>(true);
            Assert.Contains(buttons, b => b.name == "LoadoutButton");
            Assert.All(buttons, b => Assert.NotNull(b.GetComponent<ButtonAudio>()));

            // Clearing first means only the hover and the click below are recorded, and Equal
            // checks their order.
            AudioSource.PlayedOneShots.Clear();
            host.Do("hover SignUpButton", "click SignUpButton");

            Assert.Equal(new[] { "ButtonHover", "ButtonClick" }, AudioSource.PlayedOneShots.Select(c => c.name));
            Assert.True(World.Named("ButtonAudioSource").GetComponent<AudioSource>().isPlaying);
        }

        [Fact]
        public void CommunityLinkOpensConfiguredUrl()
        {
            using var host = HostSession.AtMainMenu();
            host.Do("click SuperSimpleDiscordLink");
            // The host logs each OpenURL call, so the configured address is read from the session
            // log.
            Assert.Contains("OpenURL: https://discord.gg/EXAMPLE", host.Log);
        }

        // ---------- rules the jobs rest on ----------

        [Fact]
        public void SignUpRefusesEmptyShortAndWeakPasswordsWithTheirMessages()
        {
            using var host = HostSession.AtMainMenu();
            // At the first click the password is still empty. Ab1! is then too short. Abcdefg1 is
            // long enough, but the message lists the character rules it breaks, starting with
            // upper case.
            Assert.Contains("Please enter username and password", host.Do("type UsernameInput carol", "click SignUpButton", "show"));
            Assert.Contains("Password must be at least 8 characters", host.Do("type PasswordInput Ab1!", "click SignUpButton", "show"));
            Assert.Contains("Password must contain: 1 uppercase", host.Do("type PasswordInput Abcdefg1", "click SignUpButton", "show"));
            // None of the three attempts signed in.
            Assert.False(AuthenticationService.Instance.IsSignedIn);
        }

        [Fact]
        public void SignUpWithTakenUsernameKeepsTheReason()
        {
            using var host = HostSession.AtMainMenu();
            SignUp(host, "dave");
            host.Do("click SignOutButton");

            host.Do("type UsernameInput dave", $"type PasswordInput {Password}", "click SignUpButton");
            host.WaitForShow("Sign in failed");
            host.Wait(0.2);
            // After 0.2 s the status still carries the reason the name was refused.
            Assert.Contains("LoginStatusText \"Sign in failed: Username 'dave' is already taken\"", host.Show());
        }

        [Fact]
        public void StatsBeforeDataIsLoadedShowNoDataPanel()
        {
            using var host = HostSession.AtMainMenu();
            // Opens the stats panel through its debug menu item before anyone signs in, so no
            // player data is loaded.
            string shown = host.Do("menu PlayerStatsUI Debug: Test Open Panel", "show");
            Assert.Contains("NoDataText \"Player data not loaded.", shown);
            Assert.DoesNotContain("StatsPanel", shown);
        }

        [Fact]
        public void LockedWeaponAndSkinCannotBeEquippedShowRequirementAndStaySilent()
        {
            using var host = HostSession.SignedInAsGuest();
            host.WaitForShow("LoadoutButton [button]");
            string weapon = host.Do("click LoadoutButton", "click ChangeWeaponButton", "click WeaponButton(Clone)#3", "show");
            // The third weapon button shows level 1 of 3, with level 3 required.
            Assert.Contains("PreviewWeaponProgressText \"Level 1/3\\nRequirement: Reach Level 3\"", weapon);
            AudioSource.PlayedOneShots.Clear();
            // The host's click output reports the refusal. The empty one-shot list shows that
            // neither the hover nor the click on the locked button played a sound.
            Assert.Contains("refused", host.Do("hover EquipWeaponButton", "click EquipWeaponButton"));
            Assert.Empty(AudioSource.PlayedOneShots);

            string skin = host.Do("click BackFromWeaponPreviewButton", "click BackFromWeaponsButton",
                "click CustomizeSkinsButton", "click SkinButton(Clone)#2", "show");
            Assert.Contains("PreviewUnlockStatusText \"Requires Level 2\"", skin);
            Assert.Contains("refused", host.Do("click EquipSkinButton"));
            // After both refusals, the primary weapon is still M5A1.
            Assert.Equal(WeaponNames.M5A1, CloudSaveManager.I.LoadedPrimaryWeapon);
        }

        private static void SignUp(HostSession host, string username)
        {
            host.Do($"type UsernameInput {username}", $"type PasswordInput {Password}", "click SignUpButton");
            host.WaitForShow($"Welcome, {username}");
        }

        /// <summary>
        /// A restart where the kept session signs the player in again before anything loads the
        /// player's data.
        /// </summary>
        private static void RestartSignedIn(HostSession host)
        {
            host.Restart();
            // The task is discarded rather than awaited. The wait below runs host frames until the
            // sign-in finishes.
            _ = AuthenticationService.Instance.SignInAnonymouslyAsync();
            Assert.True(host.WaitFor(() => AuthenticationService.Instance.IsSignedIn));
        }

        private static void SignIn(HostSession host, string username, string password)
        {
            host.Do($"type UsernameInput {username}", $"type PasswordInput {password}", "click LoginButton");
        }

        private static void Complete(HostSession host, Task<bool> task)
        {
            // Runs host frames until the task ends. Because of the short-circuit, Result is read
            // only after a completed wait, so it never blocks the thread that the task's
            // continuations need.
            Assert.True(host.WaitFor(() => task.IsCompleted) && task.Result);
        }
    }
}
