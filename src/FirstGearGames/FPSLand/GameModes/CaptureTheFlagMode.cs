using UnityEngine;

namespace FirstGearGames.FPSLand.GameModes
{
    /// <summary>
    /// Teams capture enemy flag and return it to their base to score
    /// </summary>
    public class CaptureTheFlagMode : GameModeBase
    {
        #region Properties

        public override GameModeType GameModeType => GameModeType.CaptureTheFlag;
        public override string DisplayName => "Capture the Flag";
        public override bool IsTeamBased => true;
        /// <summary>
        /// Counted in flag captures, not kills.
        /// </summary>
        public override int DefaultScoreLimit => 5; // 5 flags
        public override float DefaultTimeLimit => 1200f;

        #endregion

        #region Methods

        /// <summary>
        /// Handle score when a kill occurs (CTF has no kill scoring)
        /// </summary>
        public override ScoreResult ProcessKill(TeamType killerTeam, TeamType victimTeam)
        {
            // In CTF, kills don't directly award points - flag captures are what matter
            if (killerTeam != victimTeam && killerTeam != TeamType.None && victimTeam != TeamType.None)
            {
                // Still tells a valid enemy kill apart from other kills by its label, even though
                // both give zero points.
                return new ScoreResult(0, 0, "Kill (No Points)");
            }
            return new ScoreResult(0, 0, "No Score");
        }

        #endregion
    }
}
