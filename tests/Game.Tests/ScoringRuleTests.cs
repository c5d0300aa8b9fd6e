/*
 * Checks the scoring rules directly, without a host: kill score by mode and team, team assignment
 * by mode, and streak and ratio bookkeeping in PlayerScoreData.
 */
using FirstGearGames.FPSLand.GameModes;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// The scoring rules a match rests on (J26): kill score per mode, teams per mode, streaks.
    /// </summary>
    public class ScoringRuleTests
    {
        [Fact]
        public void KillScoresOnlyAcrossRealTeamsInTeamModes()
        {
            Assert.Equal(1, GameModeType.FreeForAll.GetKillScore(TeamType.None, TeamType.None));
            // In team modes a kill scores only between two different real teams; a kill on a
            // teammate, or one with no team, scores 0.
            Assert.Equal(1, GameModeType.TeamDeathMatch.GetKillScore(TeamType.Red, TeamType.Blue));
            Assert.Equal(0, GameModeType.TeamDeathMatch.GetKillScore(TeamType.Red, TeamType.Red));
            Assert.Equal(0, GameModeType.CaptureTheFlag.GetKillScore(TeamType.None, TeamType.Blue));
        }

        [Fact]
        public void TeamsOnlyInTeamModes()
        {
            Assert.Equal(TeamType.None, GameModeType.FreeForAll.GetPlayerTeam(4, 8));
            // With 8 players, index 4 is on Red and index 7 is on Blue in Team Deathmatch; Free
            // For All gives no team.
            Assert.Equal(TeamType.Red, GameModeType.TeamDeathMatch.GetPlayerTeam(4, 8));
            Assert.Equal(TeamType.Blue, GameModeType.TeamDeathMatch.GetPlayerTeam(7, 8));
        }

        [Fact]
        public void DeathEndsStreakButKeepsBest()
        {
            var score = new PlayerScoreData(1, "P", TeamType.Red, false);
            score.AddKill(true);
            score.AddKill();
            // The death resets the current streak after two kills, and the best streak keeps that
            // 2.
            score.AddDeath();
            score.AddKill();

            Assert.Equal(3, score.kills);
            Assert.Equal(1, score.headshots);
            Assert.Equal(1, score.currentStreak);
            Assert.Equal(2, score.bestStreak);
            // Three kills over one death give a ratio of 3.
            Assert.Equal(3f, score.GetKDRatio());
        }
    }
}
