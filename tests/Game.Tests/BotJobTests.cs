/*
 * Drives the bots of a hosted match and checks what the host's log, the match scoreboard and the
 * bots' own components show. Each test opens a HostSession with a mode and a bot count, waits for
 * the live bots through WaitForBots, then places the bot and the player by warping the bot's agent
 * and setting transforms, while stepping time with Engine.Frame or Run. Tests that drive the bot
 * directly call Freeze only once the match start has enabled the bot's movement. Lobby calls
 * PersistentGameManager.SetBotSettings directly, as the lobby's controls do. Log checks record
 * host.Log.Length first and search only the text written after it, so earlier lines cannot satisfy
 * them.
 */
using System.Linq;
using FirstGearGames.FPSLand.AI;
using FirstGearGames.FPSLand.Characters.Vitals;
using FirstGearGames.FPSLand.Characters.Weapons;
using FirstGearGames.FPSLand.GameModes;
using FirstGearGames.FPSLand.Managers.Gameplay.Canvases;
using FirstGearGames.FPSLand.Teams;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using static Game.Tests.World;

namespace Game.Tests
{
    /// <summary>
    /// The bots through the host (issue 12): spawn (J37), behave (J38), difficulty (J39),
    /// animation (J40) and diagnostics (J42), then the count rule spawning rests on.
    /// </summary>
    public class BotJobTests
    {
        [Fact]
        public void LobbyCountSpawnsNamedTeamedBotsAndLowerCountOrOffRemovesThem()
        {
            // Team Deathmatch with four bots, so the count splits evenly between Red and Blue.
            using var host = HostSession.InMatch("Team Deathmatch", 4);
            Health[] bots = WaitForBots(host, 4);

            // Bots are placed alternately, Red then Blue, and numbered within their team: spawns
            // one and three become Red_Bot_1 and Red_Bot_2.
            Assert.Equal(new[] { "Red_Bot_1", "Blue_Bot_1", "Red_Bot_2", "Blue_Bot_2" }, bots.Select(b => b.name));
            Assert.Equal(new[] { TeamType.Red, TeamType.Blue, TeamType.Red, TeamType.Blue }, bots.Select(b => Team(b)));
            // Bot ids start at 2000 and rise by one per spawn, in the same order as the names.
            Assert.Equal(new[] { 2000, 2001, 2002, 2003 }, bots.Select(b => b.GetComponent<AIPlayerIdData>().playerId));
            // The scoreboard fills over later frames, so it is waited on; both lists are then
            // sorted, because the scoreboard's own order is not checked.
            Assert.True(host.WaitFor(() => HostSession.Match.PlayerScores.Count(s => s.isBot) == 4));
            Assert.Equal(bots.Select(b => b.name).OrderBy(n => n),
                HostSession.Match.PlayerScores.Where(s => s.isBot).Select(s => s.playerName).OrderBy(n => n));

            // What the lobby's bot controls call: the newest bots leave first.
            Lobby(2, true);
            // Going from four to two removes the last two spawned, Red_Bot_2 and Blue_Bot_2,
            // leaving the first pair in spawn order.
            Run(1.2f);
            Assert.Equal(new[] { "Red_Bot_1", "Blue_Bot_1" }, Bots().Select(b => b.name));
            // With enabled false the count of two still removes every bot: the flag overrides the
            // count.
            Lobby(2, false);
            Run(0.1f);
            Assert.Empty(Bots());
        }

        [Fact]
        public void BotChasesAndShootsPlayerThroughHitboxRespawnsAfterDelayAndPausesOutsideMatch()
        {
            using var host = HostSession.InMatch("Free For All", 1);
            GameObject player = Player(host);
            Health bot = WaitForBots(host, 1)[0];
            // Paused through the pre-game period, running once the match runs.
            Assert.True(host.WaitFor(() => bot.GetComponent<SimpleNavMeshBot>().enabled, 10));
            // This log line shows that the spawner held the bot paused before the match started
            // running.
            Assert.Contains($"[AISpawner] SERVER: Bot {bot.name} paused successfully", host.Log);

            // The bot at the south end facing north, the player 30 m ahead: in sight, out of range.
            Warp(bot.GetComponent<NavMeshAgent>(), new Vector3(0f, 0f, -16f));
            // The identity rotation faces +z, toward the player at z = 14, so the player is 30 m
            // straight ahead.
            bot.transform.rotation = Quaternion.identity;
            // Rotated 180 degrees, the player faces back toward the bot.
            player.transform.SetPositionAndRotation(new Vector3(0f, 0f, 14f), Quaternion.Euler(0f, 180f, 0f));
            Health health = player.GetComponent<Health>();
            Weapon gun = bot.GetComponent<WeaponHandler>().Weapon;
            // Steps up to 600 frames and stops at the first frame the player has lost any health.
            for (int i = 0; i < 600 && health.CurrentHealth == health.MaximumHealth; i++)
                Engine.Frame(Step);

            Assert.True(health.CurrentHealth < health.MaximumHealth, "the bot's shots hurt the player");
            Assert.Same(bot.gameObject, health.LastAttacker);
            Assert.True(gun.ReturnClipRemaining() < gun.ReturnClipSize());
            // Starting 30 m away, the bot ends within 25.5 m, so it closed the distance rather
            // than firing from where it stood.
            Assert.True(Vector3.Distance(bot.transform.position, player.transform.position) <= 25.5f, "the bot walked into range");

            // Killed, it comes back at a spawn point after its configured 5 s.
            bot.GetComponentsInChildren<Hitbox>()[0].Hit(player, 10000);
            int frames = 0;
            // Counts frames while the bot is dead; frames × Step is the respawn delay, so the 4.9
            // to 5.2 s window allows for the frame size around the configured 5 s.
            for (; frames < 600 && bot.CurrentHealth <= 0; frames++)
                Engine.Frame(Step);
            Assert.InRange(frames * Step, 4.9f, 5.2f);
            Assert.Equal(bot.MaximumHealth, bot.CurrentHealth);
            Assert.True(AtSpawnPoint(bot.gameObject));

            // Game over: the bots stop.
            HostSession.Match._gameTimer = 0.5f;
            Run(1f);
            Assert.Equal(GameState.GameOver, PersistentGameManager.Instance.CurrentState);
            Assert.False(bot.GetComponent<SimpleNavMeshBot>().enabled);
            Assert.False(bot.GetComponent<SimpleAIShooter>().enabled);
        }

        [Fact]
        public void LobbyDifficultyGivesBotsTheManagersPresets()
        {
            using var host = HostSession.HostingInLobby();
            // One bot, the dropdown's first entry (Easy), then the match starts.
            host.Do("slide BotCountSlider 1", "select BotDifficultyDropdown 0", "click StartGameButton");
            // Match stays null until the match is up, hence the null-conditional read.
            Assert.True(host.WaitFor(() => HostSession.Match?._gameState == GameState.InGame, 20));
            string bot = WaitForBots(host, 1)[0].name;
            // A short run so the spawned bot has its difficulty applied before the status menus
            // read it.
            Run(0.1f);

            // Easy from the lobby's dropdown at the start, the others as the lobby hands them over.
            AssertPreset(host, bot, "0.35", "1.20", "0.70", "2 shots, 0.40", "25.0", "1.20");

            // The same count with enabled true changes only the difficulty; the bot looked up by
            // the same name then reports the new preset.
            Lobby(1, true, GameModeCanvas.BotDifficulty.Normal);
            // Each step up from Easy raises accuracy, aggression, burst size and detection range,
            // and lowers reaction time, burst delay and search interval.
            AssertPreset(host, bot, "0.50", "0.80", "1.00", "3 shots, 0.25", "35.0", "0.80");
            Lobby(1, true, GameModeCanvas.BotDifficulty.Hard);
            AssertPreset(host, bot, "0.70", "0.50", "1.30", "4 shots, 0.18", "40.0", "0.60");
            Lobby(1, true, GameModeCanvas.BotDifficulty.Expert);
            AssertPreset(host, bot, "0.85", "0.30", "1.60", "5 shots, 0.15", "45.0", "0.50");
        }

        [Fact]
        public void BridgePassesMovementPitchAndWeaponToAnimator()
        {
            using var host = HostSession.InMatch("Free For All", 1);
            GameObject player = Player(host);
            Health bot = WaitForBots(host, 1)[0];
            Assert.True(host.WaitFor(() => bot.GetComponent<SimpleNavMeshBot>().enabled, 10));
            // Called only after the bot is enabled, so the match start's resume cannot wake it
            // again.
            Freeze(bot);
            Animator animator = bot.GetComponent<Animator>();
            NavMeshAgent agent = bot.GetComponent<NavMeshAgent>();
            // With rotation updates off, the bot keeps facing +z, so Forward and Horizontal are
            // measured against that fixed facing; isStopped false lets the agent move.
            agent.updateRotation = false;
            agent.isStopped = false;

            // Raised 5 m over a player 10 m ahead: the bot looks down at him (26.6 degrees).
            Warp(agent, new Vector3(0f, 5f, -10f));
            bot.transform.rotation = Quaternion.identity;
            player.transform.position = Vector3.zero;
            Run(1.5f);
            // atan2(5, 10) is about 26.57 degrees; precision 0 compares the values rounded to
            // whole degrees.
            Assert.Equal(Mathf.Atan2(5f, 10f) * Mathf.Rad2Deg, animator.GetFloat("Pitch"), 0);

            // A destination 10 m straight ahead is pure forward motion: Forward near 1 and
            // Horizontal near 0, to one decimal.
            agent.SetDestination(bot.transform.position + Vector3.forward * 10f);
            Run(1f);
            Assert.Equal(1f, animator.GetFloat("Forward"), 1);
            Assert.Equal(0f, animator.GetFloat("Horizontal"), 1);

            // A destination 10 m along +x while facing +z is a pure sideways move, so Horizontal
            // reads 1 and Forward 0.
            agent.SetDestination(bot.transform.position + new Vector3(10f, 0f, 0f));
            Run(1f);
            Assert.Equal(1f, animator.GetFloat("Horizontal"), 1);
            Assert.Equal(0f, animator.GetFloat("Forward"), 1);

            bot.GetComponent<BotAnimationBridge>().SetWeapon(2);
            // Read straight after the call with no frame stepped, so SetWeapon writes the animator
            // value at once.
            Assert.Equal(2, animator.GetInteger("WeaponIndex"));
        }

        [Fact]
        public void DebuggerTKeyShotHitsPlayerAndDiagnosticsReportsAndDisablesIt()
        {
            using var host = HostSession.InMatch("Free For All", 1);
            GameObject player = Player(host);
            Health bot = WaitForBots(host, 1)[0];
            Assert.True(host.WaitFor(() => bot.GetComponent<SimpleNavMeshBot>().enabled, 10));
            Freeze(bot);
            Warp(bot.GetComponent<NavMeshAgent>(), new Vector3(0f, 0f, -6f));
            bot.transform.rotation = Quaternion.identity;
            // The bot's eye object is squared with the body, so the debugger's ray runs along +z.
            bot.transform.Find("AI_FakeCamera").localRotation = Quaternion.identity;
            // The player at z = 4 and the bot at z = -6 are 10 m apart along the eye line.
            player.transform.SetPositionAndRotation(new Vector3(0f, 0f, 4f), Quaternion.identity);
            Health health = player.GetComponent<Health>();

            // The debugger's T-key shot along the bot's eye, 10 m to the player.
            host.Do($"add {bot.name} AIShootingDebugger");
            int before = host.Log.Length;
            host.Do("press T");
            string shot = host.Log.Substring(before);
            Assert.Contains("=== TESTING AI SHOOTING MECHANICS ===", shot);
            Assert.Contains("✅ RAYCAST HIT", shot);
            Assert.Contains("✅ DAMAGE SYSTEM WORKING!", shot);
            // The expected figure is parsed from the debugger's own output; the reported actual
            // damage and the player's lost health must both equal it.
            int expected = int.Parse(Line(shot, "  - Expected Damage: "));
            Assert.Equal(expected.ToString(), Line(shot, "Actual damage dealt: "));
            Assert.Equal(health.MaximumHealth - expected, health.CurrentHealth);

            // The diagnostics' report a second after it is added; its fix-up turns the debugger off.
            bot.GetComponent<SimpleAIShooter>().enabled = true;
            host.Do($"add {bot.name} AIBotDiagnostics");
            before = host.Log.Length;
            // 1.2 s covers the report that comes a second after the component is added.
            Run(1.2f);
            string report = host.Log.Substring(before);
            Assert.Contains($"=== RUNNING FULL DIAGNOSTICS FOR {bot.name} ===", report);
            Assert.Contains("✅ Current weapon is valid: M5A1", report);
            Assert.Contains("  - Hitboxes: 2", report);
            Assert.Contains("✅ AUTO-FIX: Disabled AIShootingDebugger", report);
            Assert.Contains($"=== DIAGNOSTICS COMPLETE FOR {bot.name} ===", report);
            Assert.False(bot.GetComponent<AIShootingDebugger>().enabled);
            Assert.True(bot.GetComponent<SimpleAIShooter>().enabled && bot.GetComponent<WeaponHandler>().enabled);
        }

        // ---------- rules the jobs rest on ----------

        [Fact]
        public void OddTeamCountNeverSpawnsSecondSetOfBots()
        {
            // Three bots split into one a team; the count adjustments that follow (the map's
            // settings applied again) must not spawn a whole second set beside them.
            using var host = HostSession.InMatch("Team Deathmatch", 3);
            // Waits for at least two bots rather than exactly three, then runs 3 s so the later
            // count adjustments have time to act.
            Assert.True(host.WaitFor(() => Bots().Length >= 2, 10));
            Run(3f);
            string[] names = Bots().Select(b => b.name).ToArray();
            // No more than three bots and no repeated name; on failure the message lists the names
            // found.
            Assert.True(names.Length <= 3 && names.Distinct().Count() == names.Length, string.Join(", ", names));
            // The spawner's own list must match the live bots, so it tracks no bots beyond those
            // in the scene.
            Assert.Equal(names.Length, Object.FindObjectOfType<AISpawner>().GetSpawnedAI().Count);
        }

        [Fact]
        public void ChasingBotWalkingPastStuckTimeIsNotTakenForStuck()
        {
            using var host = HostSession.InMatch("Free For All", 1);
            GameObject player = Player(host);
            Health bot = WaitForBots(host, 1)[0];
            Assert.True(host.WaitFor(() => bot.GetComponent<SimpleNavMeshBot>().enabled, 10));
            // Debug mode is turned on so that a stuck detection would reach the log, whose later
            // text is then checked for it.
            host.Do($"menu {bot.name} Enable Debug Mode");
            int before = host.Log.Length;

            // The player kept 30 m ahead across the yard: in sight, out of shooting range, so the
            // bot walks on for 4 s, past its 3 s stuck time.
            Vector3 ahead = new Vector3(1f, 0f, 1f).normalized * 30f;
            Warp(bot.GetComponent<NavMeshAgent>(), new Vector3(-15f, 0f, -18f));
            bot.transform.rotation = Quaternion.LookRotation(ahead);
            Vector3 start = bot.transform.position;
            // 240 frames make the 4 s, longer than the bot's 3 s stuck time.
            for (int i = 0; i < 240; i++)
            {
                // Moved every frame to stay 30 m ahead, the player never comes within shooting
                // range, so the bot keeps walking.
                player.transform.position = bot.transform.position + ahead;
                Engine.Frame(Step);
            }

            // Over 10 m walked shows the bot kept moving throughout.
            Assert.True(Vector3.Distance(start, bot.transform.position) > 10f, "walked the 4 s");
            Assert.DoesNotContain($"{bot.name} stuck", host.Log.Substring(before));
            host.Do($"menu {bot.name} Bot Status Summary");
            // The status summary still names the player as the target after the 4 s.
            Assert.Contains($"Current Target: {player.name}", host.Log.Substring(before));
        }

        [Fact]
        public void BotFindsNearEnemyBehindManyFarOnes()
        {
            using var host = HostSession.InMatch("Free For All", 1);
            GameObject player = Player(host);
            Health bot = WaitForBots(host, 1)[0];
            Assert.True(host.WaitFor(() => bot.GetComponent<SimpleNavMeshBot>().enabled, 10));
            Freeze(bot);
            Warp(bot.GetComponent<NavMeshAgent>(), new Vector3(0f, 0f, -10f));
            bot.transform.rotation = Quaternion.identity;

            // Ten characters 100 m away, looked at before one 10 m ahead of the bot.
            player.transform.position = new Vector3(0f, 0f, 100f);
            for (int i = 0; i < 10; i++)
                Target(player, 0f);
            // Made after the ten far ones, 10 m ahead of the bot at the origin; the forced search
            // must still pick it.
            Health near = Target(bot.gameObject, 10f);
            near.name = "NearTarget";

            int before = host.Log.Length;
            host.Do($"menu {bot.name} Force Target Search");
            Assert.Contains($"{bot.name} acquired target: NearTarget", host.Log.Substring(before));
        }

        [Fact]
        public void PatrollingBotKeepsItsPatrolPointUntilItGetsThere()
        {
            using var host = HostSession.InMatch("Free For All", 1);
            GameObject player = Player(host);
            Health bot = WaitForBots(host, 1)[0];
            Assert.True(host.WaitFor(() => bot.GetComponent<SimpleNavMeshBot>().enabled, 10));

            // No enemy in reach: the bot patrols in straight legs of 10 to 20 m, and turns to a
            // new point only once it has stopped at the last one.
            player.transform.position = new Vector3(0f, 0f, 100f);
            NavMeshAgent agent = bot.GetComponent<NavMeshAgent>();
            // The bot starts at (10, 0, -10) with the player 100 m away, so it has nothing to
            // chase and patrols.
            Warp(agent, new Vector3(10f, 0f, -10f));
            Vector3 last = Vector3.zero;
            bool walked = false;
            for (int i = 0; i < 420; i++)
            {
                Engine.Frame(Step);
                Vector3 now = agent.velocity;
                // Only frames where both the last and the current velocity exceed 0.1 m/s are
                // compared; the near-zero velocity of a stop at a point leaves a turn there
                // unchecked.
                if (last.sqrMagnitude > 0.01f && now.sqrMagnitude > 0.01f)
                    Assert.True(Vector3.Angle(last, now) < 1f, "turned to a new patrol point while walking to the last one");
                // Proves the bot moved at some point, so the angle check did not pass by never
                // running.
                walked |= now.sqrMagnitude > 0.01f;
                last = now;
            }
            Assert.True(walked);
        }

        // ---------- helpers ----------

        /// <summary>
        /// The lobby's bot settings as its controls hand them over (PersistentGameManager passes
        /// them on to the AISpawner).
        /// </summary>
        private static void Lobby(int count, bool enabled, GameModeCanvas.BotDifficulty difficulty = GameModeCanvas.BotDifficulty.Normal)
        {
            PersistentGameManager.Instance.SetBotSettings(enabled, count, difficulty, true);
        }

        private static void AssertPreset(HostSession host, string bot, string accuracy, string reaction, string aggression,
            string burst, string range, string search)
        {
            int before = host.Log.Length;
            // Both menus write their output in one slice of the log, read together below.
            host.Do($"menu {bot} Debug AI Shooter Status", $"menu {bot} Bot Status Summary");
            string status = host.Log.Substring(before);
            // The trailing space and the unit suffixes pin the exact formatting, so "Accuracy:
            // 0.35 " does not match 0.350.
            Assert.Contains($"Accuracy: {accuracy} ", status);
            Assert.Contains($"Reaction Time: {reaction}s", status);
            Assert.Contains($"Aggression: {aggression}x", status);
            Assert.Contains($"Burst: {burst}s delay", status);
            Assert.Contains($"Detection Range: {range}m", status);
            Assert.Contains($"Search Frequency: {search}s", status);
        }

        /// <summary>
        /// The rest of the first line of text that starts with prefix.
        /// </summary>
        private static string Line(string text, string prefix)
        {
            // First throws when no line starts with the prefix, failing the test; Trim also drops
            // the '\r' that splitting on '\n' leaves.
            string line = text.Split('\n').First(l => l.StartsWith(prefix));
            return line.Substring(prefix.Length).Trim();
        }

        /// <summary>
        /// The live bots in spawn order, once there are count of them.
        /// </summary>
        private static Health[] WaitForBots(HostSession host, int count)
        {
            // The failure message shows how many bots there were instead.
            Assert.True(host.WaitFor(() => Bots().Length == count, 10), $"{Bots().Length} bots, not {count}");
            // Reads the bots again after the wait, giving the set that met the count.
            return Bots();
        }

        private static TeamType Team(Health bot)
        {
            return bot.GetComponent<PlayerTeam>().CurrentTeam;
        }
    }
}
