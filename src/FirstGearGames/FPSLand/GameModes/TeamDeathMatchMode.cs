using UnityEngine;

namespace FirstGearGames.FPSLand.GameModes
{
    /// <summary>
    /// First team to reach kill limit wins
    /// </summary>
    public class TeamDeathMatchMode : GameModeBase
    {
        #region Properties

        public override GameModeType GameModeType => GameModeType.TeamDeathMatch;
        public override string DisplayName => "Team Deathmatch";
        public override bool IsTeamBased => true;
        public override int DefaultScoreLimit => 50;

        #endregion

        #region Methods

        /// <summary>
        /// Handle score when a kill occurs
        /// </summary>
        public override ScoreResult ProcessKill(TeamType killerTeam, TeamType victimTeam)
        {
            // Only a kill between two different real teams scores; a team kill, or either side
            // being None, falls through to zero.
            if (killerTeam != victimTeam && killerTeam != TeamType.None && victimTeam != TeamType.None)
            {
                // Enemy kill - award point to killer's team
                if (killerTeam == TeamType.Red)
                    return new ScoreResult(1, 0, "Enemy Kill"); // Red team's score
                else if (killerTeam == TeamType.Blue)
                    return new ScoreResult(0, 1, "Enemy Kill"); // Blue team's score
            }
            
            // Also reached when killerTeam is some team other than Red or Blue, so a third team
            // never scores here.
            return new ScoreResult(0, 0, "No Score");
        }

        #endregion
    }
}
