/*
 * Drives a hosted game through scripted UI commands such as click, select, slide, toggle, press
 * and show, and checks a match from lobby settings through game over. Each test opens its own
 * HostSession in a using block, so the session is disposed when the test ends. State is read from
 * the PersistentGameManager singleton, from HostSession.Match and through the static World
 * helpers. Screen state is checked by searching the text that Show and WaitForShow return for
 * entries of the form Name "text". To end a match quickly, tests write the match timer or a team
 * score field directly instead of playing the match out.
 */
using System.Linq;
using System.Text.RegularExpressions;
using FirstGearGames.FPSLand.AI;
using FirstGearGames.FPSLand.Characters.Stats;
using FirstGearGames.FPSLand.Characters.Vitals;
using FirstGearGames.FPSLand.GameModes;
using FirstGearGames.FPSLand.Managers.Gameplay.Canvases;
using FirstGearGames.FPSLand.Teams;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Game.Tests.World;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    /// <summary>
    /// The match flow through the host: lobby settings (J14), start (J15), end (J16), the
    /// pre-game overlay (J20), scoring (J26) and the scoreboard (J27).
    /// </summary>
    public class MatchFlowJobTests
    {
        [Fact]
        public void LobbySettingsReachManagerAndBotSpawner()
        {
            // Starts from a guest sign-in, so the Play button leads to the game mode settings
            // screen.
            using var host = HostSession.SignedInAsGuest();
            host.Do("click PlayButton");
            host.WaitForShow("GameModeDropdown", 10);

            // Do runs the commands in order, and the trailing "show" returns the screen text
            // checked below. Game mode index 1 is expected to be Team Deathmatch, and difficulty
            // index 2 is expected to be Hard.
            string shown = host.Do("select GameModeDropdown 1", "slide BotCountSlider 3", "select BotDifficultyDropdown 2",
                "toggle AutoBalanceBotsToggle off", "toggle EnableBotsToggle off", "show");

            var manager = PersistentGameManager.Instance;
            var spawner = Object.FindObjectOfType<AISpawner>();
            Assert.Equal(GameModeType.TeamDeathMatch, manager.CurrentGameMode);
            // The map dropdown is never touched, so this checks its default entry.
            Assert.Contains("MapDropdown [dropdown \"Arena\"", shown);
            Assert.Contains("BotCountText \"Max Bots: 3\"", shown);
            // Both objects are compared as tuples, so a failure prints all four settings at once;
            // the same values must arrive at the manager and at the spawner.
            Assert.Equal((false, 3, GameModeCanvas.BotDifficulty.Hard, false),
                (manager.BotsEnabled, manager.MaxBotCount, manager.BotDifficulty, manager.AutoBalanceBots));
            Assert.Equal((false, 3, GameModeCanvas.BotDifficulty.Hard, false),
                (spawner.BotsEnabled, spawner.MaxBotCount, spawner.BotDifficulty, spawner.AutoBalanceBots));

            // Changing the mode in code must also update CurrentModeSettings, not just
            // CurrentGameMode.
            manager.ChangeGameMode(GameModeType.FreeForAll);
            Assert.Equal(GameModeType.FreeForAll, manager.CurrentModeSettings.gameMode);
        }

        [Fact]
        public void StartLoadsMapAndRunsTimedMatchWithPlayerAtSpawn()
        {
            using var host = HostSession.HostingInLobby();
            host.Do("click StartGameButton");
            Assert.Contains("LoadingText \"Loading Arena...\"", host.WaitForShow("Loading Arena..."));

            // Match is read with ?. because it can be null until the map scene has loaded.
            Assert.True(host.WaitFor(() => HostSession.Match?._gameState == GameState.InGame, 20));
            Assert.Equal("Arena", SceneManager.GetActiveScene().name);
            Assert.Equal(GameState.InGame, PersistentGameManager.Instance.CurrentState);
            // Waits until the timer label reads 02:5 followed by another digit.
            string first = host.WaitForShow("GameTimerText \"02:5");
            host.Wait(1.2);
            // After 1.2 s the five-character timer text must differ from the first reading, which
            // shows the clock is counting.
            Assert.NotEqual(Timer(first), Timer(host.Show()));
            // Timer cuts exactly five characters, so this also checks that the label uses the
            // mm:ss format.
            Assert.Matches(@"^\d\d:\d\d$", Timer(first));

            Assert.True(AtSpawnPoint(Player(host)));
        }

        [Fact]
        public void TimerEndDrawsThenExitUnlocksAndReturnsToLobby()
        {
            using var host = HostSession.InMatch("Team Deathmatch");
            // With one second left and no kills scored, the match must end in a draw.
            HostSession.Match._gameTimer = 1f;

            string shown = host.WaitForShow("GameOverPanel", 5);
            Assert.Equal(GameState.GameOver, PersistentGameManager.Instance.CurrentState);
            Assert.Contains("WinnerText \"Draw!\"", shown);
            // Exiting is refused right after game over, and the draw is already recorded once in
            // the player's career stats.
            Assert.Contains("refused", host.Do("click GameOverExitButton"));
            Assert.Equal(1, Player(host).GetComponent<PlayerCareerStats>().GetCareerGameModeStats(GameModeType.TeamDeathMatch).draws);

            // Sixteen one-second frames pass the wait that comes before the exit button turns into
            // "Return to Lobby".
            for (int i = 0; i < 16; i++)
                Engine.Frame(1f);
            Assert.Contains("Return to Lobby", host.Show());
            host.Do("click GameOverExitButton");
            Assert.True(host.WaitFor(() => SceneManager.GetActiveScene().name == "Lobby", 10));
        }

        [Fact]
        public void FreeForAllPointsReachLimitAndWinnerIsNamedOnce()
        {
            // The second argument is the bot count; the test waits until five bots exist.
            using var host = HostSession.InMatch("Free For All", 5);
            Assert.True(host.WaitFor(() => Bots().Length == 5, 10));
            GameObject player = Player(host);

            // A headshot kill on a fresh score gives kills 1, headshots 1 and streak 1, which
            // together come to 15 free-for-all points.
            Kill(Bots()[0], player, head: true);
            var score = HostSession.Match.PlayerScores.Single(s => !s.isBot);
            Assert.Equal((1, 1, 1, 15), (score.kills, score.headshots, score.currentStreak, score.GetFFAPoints()));
            Assert.Equal(GameState.InGame, HostSession.Match._gameState);
            // Bots 1 to 3 bring the total to four kills and the match keeps running; the fifth
            // kill below reaches the limit and ends it in the same frame.
            foreach (Health bot in Bots().Skip(1).Take(3))
                Kill(bot, player);
            Assert.Equal(GameState.InGame, HostSession.Match._gameState);
            Kill(Bots()[4], player);

            Assert.Equal(GameState.GameOver, HostSession.Match._gameState);
            // The score object is the one captured before the match ended, so its name is the
            // player's name.
            string name = score.playerName;
            string shown = host.WaitForShow("WinnerText");
            Assert.Contains($"WinnerText \"{name} Wins!\"", shown);
            Assert.Equal(1, player.GetComponent<PlayerCareerStats>().GetCareerGameModeStats(GameModeType.FreeForAll).wins);
            // Each of the five bots was killed once, so the bots' deaths add up to 5.
            Assert.Equal(5, HostSession.Match.PlayerScores.Where(s => s.isBot).Sum(s => s.deaths));
        }

        [Fact]
        public void TeamKillScoresOnceForKillersTeamAndEndsAtLimit()
        {
            using var host = HostSession.InMatch("Team Deathmatch", 2);
            Assert.True(host.WaitFor(() => Bots().Length == 2, 10));
            GameObject player = Player(host);
            TeamType team = player.GetComponent<PlayerTeam>().CurrentTeam;
            // Only bots on the other team are kept, so the kills below count for the player's
            // team.
            Health[] enemies = Bots().Where(b => b.GetComponent<PlayerTeam>().CurrentTeam != team).ToArray();

            Kill(enemies[0], player);
            // The total over both teams must be 1, so the kill is not counted twice or credited to
            // the wrong team.
            Assert.Equal(1, HostSession.Match.RedTeamScore + HostSession.Match.BlueTeamScore);
            Assert.Equal(1, team == TeamType.Red ? HostSession.Match.RedTeamScore : HostSession.Match.BlueTeamScore);

            // Setting the player's team score to 4 makes the next enemy kill the one that reaches
            // the limit of 5.
            if (team == TeamType.Red)
                HostSession.Match._redTeamScore = 4;
            else
                HostSession.Match._blueTeamScore = 4;
            Health enemy = enemies.Last();
            // With only one enemy, Last is the same bot killed above, so the test waits for it to
            // respawn with health.
            Assert.True(host.WaitFor(() => enemy.CurrentHealth > 0, 10));
            Kill(enemy, player);
            // The winner text uses the TeamType name, for example "Red Team Wins!".
            Assert.Contains($"WinnerText \"{team} Team Wins!\"", host.WaitForShow("WinnerText"));
            Assert.Equal(1, player.GetComponent<PlayerCareerStats>().GetCareerGameModeStats(GameModeType.TeamDeathMatch).wins);
        }

        [Fact]
        public void PreGameOverlayShowsThenSaysGameStartingThenHides()
        {
            using var host = HostSession.HostingInLobby();
            host.Do("click StartGameButton");
            // The loading overlay counts the host as one player out of one.
            Assert.Contains("SimpleLoadingUI", host.WaitForShow("PlayerCountText \"Players: 1/1\"", 15));
            // Raising the status event by hand stands in for the server's pre-game status message;
            // ?. avoids a failure when nothing has subscribed.
            PersistentGameManager.OnPreGameStatusChanged?.Invoke("Waiting for players...");
            Run(0.5f);
            // After half a second of pre-game time, the progress bar must have moved past a
            // quarter.
            Assert.True(Named("ProgressBar").GetComponent<UnityEngine.UI.Slider>().value > 0.25f);
            Assert.Contains("StatusText \"Game starting!\"", host.WaitForShow("Game starting!", 5));
            // After "Game starting!", the overlay has to leave the screen within the wait limit,
            // and the match must then be running.
            Assert.True(host.WaitFor(() => !host.Show().Contains("SimpleLoadingUI"), 3));
            Assert.Equal(GameState.InGame, HostSession.Match._gameState);
        }

        [Fact]
        public void ScoreboardTogglesSortsByModeAndIsForcedOpenAtGameOver()
        {
            using var host = HostSession.InMatch("Free For All", 2);
            Assert.True(host.WaitFor(() => Bots().Length == 2, 10));
            // Bot 0 kills bot 1, so exactly one score holds a kill before the board is opened.
            Kill(Bots()[1], Bots()[0].gameObject);
            string leader = HostSession.Match.PlayerScores.Single(s => s.kills == 1).playerName;

            host.Do("press Tab");
            string shown = host.WaitForShow("ScoreboardPanel");
            Assert.Contains("FfaModeLayout", shown);
            Assert.DoesNotContain("TeamModeLayout", shown);
            // Takes the lines from FfaPlayerContainer up to XPLevelCanvas and keeps only the name
            // and kill entries, giving one pair per row in display order.
            string[] rows = shown.Substring(shown.IndexOf("FfaPlayerContainer")).Split('\n').TakeWhile(l => !l.Contains("XPLevelCanvas"))
                .Where(l => l.Contains("NameText") || l.Contains("KillsText")).Select(l => l.Trim()).ToArray();
            // The leader, with one kill, must be the top row.
            Assert.Equal(new[] { $"NameText \"{leader}\"", "KillsText \"1\"" }, rows.Take(2));
            // Three players (the host and two bots) give six lines.
            Assert.Equal(6, rows.Length);
            Kill(Bots()[0], Player(host));
            int kills = HostSession.Match.PlayerScores.Sum(s => s.kills);
            // After the player's kill, the board's kill cells must add up to the same total as the
            // match scores, which is 2.
            Assert.Equal(kills, Regex.Matches(host.Show(), "KillsText \"([0-9]+)\"").Sum(m => int.Parse(m.Groups[1].Value)));
            host.Do("press Tab");
            Assert.True(host.WaitFor(() => !host.Show().Contains("ScoreboardPanel"), 2));

            // Forcing game over must open the scoreboard, and Tab must then fail to close it.
            HostSession.Match._gameTimer = 1f;
            host.WaitForShow("GameOverPanel", 5);
            Assert.Contains("ScoreboardPanel", host.WaitForShow("ScoreboardPanel", 2));
            host.Do("press Tab");
            Assert.Contains("ScoreboardPanel", host.Show());
        }

        private static string Timer(string shown)
        {
            // Finds the label and steps past its opening quote, so the next five characters are
            // the clock, for example "02:58".
            int at = shown.IndexOf("GameTimerText \"") + "GameTimerText \"".Length;
            return shown.Substring(at, 5);
        }

        /// <summary>
        /// A killing hit from the attacker, through the victim's body or head hitbox.
        /// </summary>
        private static void Kill(Health victim, GameObject attacker, bool head = false)
        {
            var hitboxes = victim.GetComponentsInChildren<Hitbox>();
            // The hitbox with the largest multiplier is taken as the head and the one with the
            // smallest as the body.
            Hitbox hitbox = head ? hitboxes.OrderBy(h => h.Multiplier).Last() : hitboxes.OrderBy(h => h.Multiplier).First();
            // 10000 damage is meant to kill through any multiplier; the frame step that follows
            // lets the death and scoring run before the caller checks them.
            hitbox.Hit(attacker, 10000);
            Engine.Frame(Step);
        }
    }
}
