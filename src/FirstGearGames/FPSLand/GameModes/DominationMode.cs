using UnityEngine;

namespace FirstGearGames.FPSLand.GameModes
{
    /// <summary>
    /// Teams capture and hold control points, accumulating points over time
    /// </summary>
    public class DominationMode : GameModeBase
    {
        #region Properties

        public override GameModeType GameModeType => GameModeType.Domination;
        public override string DisplayName => "Domination";
        public override bool IsTeamBased => true;
        /// <summary>
        /// Set high because time-based points and kill points both add to the same team total.
        /// </summary>
        public override int DefaultScoreLimit => 200; // Higher limit since points accumulate over time
        public override float DefaultTimeLimit => 900f;

        #endregion

        #region Fields

        private float lastDominationTick;
        private const float DOMINATION_TICK_INTERVAL = 5f;

        #endregion

        #region Methods

        /// <summary>
        /// Handle score when a kill occurs (regular kills still give points in domination)
        /// </summary>
        public override ScoreResult ProcessKill(TeamType killerTeam, TeamType victimTeam)
        {
            // Same rule as team deathmatch: one point to the killer's team, nothing for team kills
            // or for kills involving TeamType.None.
            if (killerTeam != victimTeam && killerTeam != TeamType.None && victimTeam != TeamType.None)
            {
                // Enemy kill gives kill points (in addition to domination points)
                if (killerTeam == TeamType.Red)
                    return new ScoreResult(1, 0, "Kill"); // Red team's score
                else if (killerTeam == TeamType.Blue)
                    return new ScoreResult(0, 1, "Kill"); // Blue team's score
            }
            
            return new ScoreResult(0, 0, "No Score");
        }

        /// <summary>
        /// Called every game timer tick to award domination points
        /// </summary>
        public override void OnTimerTick(float timeRemaining)
        {
            // Check for domination points every 5 seconds
            float currentTime = Time.time;
            // Time.time is game time in seconds, so the 5 second interval stretches or shrinks
            // with timeScale and stops while it is zero.
            if (currentTime - lastDominationTick >= DOMINATION_TICK_INTERVAL)
            {
                // The stamp is set to the current time rather than advanced by the interval, so a
                // late tick delays every later award.
                lastDominationTick = currentTime;
                
                // The first call usually awards right away, because lastDominationTick starts at
                // zero and Time.time is past 5 seconds by then.
                AwardDominationPoints();
            }
        }

        /// <summary>
        /// Check control points for domination scoring
        /// </summary>
        private void AwardDominationPoints()
        {
            Debug.Log("[Domination] Checking control points for scoring...");
        }

        #endregion
    }
}
