/*
 * Holds the shared contract for game modes: ScoreResult carries the red and blue points a kill
 * earns plus a text reason, and GameModeBase supplies overridable defaults for limits, team
 * assignment, scoring and win checks. Its lifecycle and player hooks only log, so subclasses add
 * behaviour by overriding them. The gameManager reference is set only by Initialize, and team
 * logic depends on IsTeamBased.
 */
using System.Collections.Generic;
using FishNet.Connection;

namespace FirstGearGames.FPSLand.GameModes
{
    /// <summary>
    /// Result of a scoring action
    /// </summary>
    public struct ScoreResult
    {
        public int redPoints;
        public int bluePoints;
        public string reason;
        
        public ScoreResult(int red, int blue, string scoreReason = "")
        {
            redPoints = red;
            bluePoints = blue;
            reason = scoreReason;
        }
    }
    
    /// <summary>
    /// Base class for all game modes
    /// </summary>
    public abstract class GameModeBase
    {
        /// <summary>
        /// Stays null until Initialize assigns it; no base method reads it, so an override that
        /// does must run after Initialize.
        /// </summary>
        protected NetworkGameManager gameManager;
        
        // Properties
        public abstract GameModeType GameModeType { get; }
        public abstract string DisplayName { get; }
        public abstract bool IsTeamBased { get; }
        /// <summary>
        /// Overridable per mode; FreeForAllMode lowers this to 25.
        /// </summary>
        public virtual int DefaultScoreLimit => 50;
        public virtual float DefaultTimeLimit => 600f; // 10 minutes
        public virtual bool AllowFriendlyFire => false;
        public virtual int MinPlayers => 2;
        public virtual int MaxPlayers => 16;
        
        // Lifecycle methods
        public virtual void Initialize(NetworkGameManager manager)
        {
            gameManager = manager;
            UnityEngine.Debug.Log($"[GameMode] {DisplayName} initialized");
        }
        
        public virtual void OnModeActivated()
        {
            UnityEngine.Debug.Log($"[GameMode] {DisplayName} activated");
        }
        
        public virtual void OnModeDeactivated()
        {
            UnityEngine.Debug.Log($"[GameMode] {DisplayName} deactivated");
        }
        
        public virtual void OnGameStarted()
        {
            UnityEngine.Debug.Log($"[GameMode] {DisplayName} game started");
        }
        
        public virtual void OnGameEnded(string winner)
        {
            UnityEngine.Debug.Log($"[GameMode] {DisplayName} game ended, winner: {winner}");
        }
        
        // Player management
        public virtual void OnPlayerJoined(NetworkConnection player)
        {
            // The player must be non-null, since its ClientId is read for the log.
            UnityEngine.Debug.Log($"[GameMode] Player {player.ClientId} joined {DisplayName}");
        }
        
        public virtual void OnPlayerLeft(NetworkConnection player)
        {
            UnityEngine.Debug.Log($"[GameMode] Player {player.ClientId} left {DisplayName}");
        }
        
        // Update methods
        public virtual void OnTimerTick(float timeRemaining)
        {
            // Override for time-based game ending logic
        }
        
        // Team assignment
        public virtual TeamType GetTeamAssignment(NetworkConnection player, List<NetworkConnection> allPlayers)
        {
            // Non-team modes return None before ClientId is read. Otherwise the parity of ClientId
            // picks the team and allPlayers is ignored: 4 gives Red and 7 gives Blue. In C# a
            // negative id such as -3 gives -1 % 2 == -1, so it lands on Blue.
            if (!IsTeamBased) return TeamType.None;
            
            // Simple round-robin assignment
            return (player.ClientId % 2 == 0) ? TeamType.Red : TeamType.Blue;
        }
        
        // Scoring
        public virtual ScoreResult ProcessKill(TeamType killerTeam, TeamType victimTeam)
        {
            // Awards no points by default, so a mode must override this for kills to count.
            return new ScoreResult(0, 0, "No scoring");
        }
        
        // Win conditions
        public virtual bool CheckWinCondition(int redScore, int blueScore, int scoreLimit)
        {
            // Reaching the limit exactly counts as a win: with a limit of 50, a 50–12 score
            // returns true. A limit of 0 or less is already met at 0–0.
            return redScore >= scoreLimit || blueScore >= scoreLimit;
        }
        
        public virtual string DetermineWinner(int redScore, int blueScore)
        {
            // Equal scores give "Draw", including when both teams reach the limit together, such
            // as 50–50.
            if (redScore > blueScore) return "Red Team";
            if (blueScore > redScore) return "Blue Team";
            return "Draw";
        }
        
        // Cleanup
        public virtual void Cleanup()
        {
            UnityEngine.Debug.Log($"[GameMode] {DisplayName} cleaned up");
        }
    }
}
