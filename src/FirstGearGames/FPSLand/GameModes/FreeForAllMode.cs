using System.Collections.Generic;
using UnityEngine;
using FishNet.Connection;

namespace FirstGearGames.FPSLand.GameModes
{
    /// <summary>
    /// Free For All game mode - everyone fights individually
    /// First to reach the score limit wins
    /// </summary>
    public class FreeForAllMode : GameModeBase
    {
        public override GameModeType GameModeType => GameModeType.FreeForAll;
        public override string DisplayName => "Free For All";
        public override bool IsTeamBased => false;
        public override int DefaultScoreLimit => 25;
        
        /// <summary>
        /// Every player is left without a team, which IsEnemyOf treats as hostile to all.
        /// </summary>
        public override TeamType GetTeamAssignment(NetworkConnection player, List<NetworkConnection> allPlayers)
        {
            return TeamType.None; // Everyone is individual in FFA
        }
        
        public override ScoreResult ProcessKill(TeamType killerTeam, TeamType victimTeam)
        {
            // In FFA, all kills count for the individual player
            // We'll return 0 red/blue points since this mode uses individual scoring
            return new ScoreResult(0, 0, "FFA Individual Kill");
        }
        
        /// <summary>
        /// Always false, so team scores can never end a free-for-all match through this check.
        /// </summary>
        public override bool CheckWinCondition(int redScore, int blueScore, int scoreLimit)
        {
            // In individual mode, win condition is checked per player individually
            // This method will be bypassed by individual player checking
            return false;
        }
        
        /// <summary>
        /// Returns a fixed label because red and blue scores carry no meaning in this mode.
        /// </summary>
        public override string DetermineWinner(int redScore, int blueScore)
        {
            // Winner determination for individual mode will be handled differently
            return "Top Player Wins";
        }
        
        // Individual score tracking
        private Dictionary<int, int> playerScores = new Dictionary<int, int>();
    }
}
