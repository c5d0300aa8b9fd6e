using System;
using FishNet.Connection;

namespace FirstGearGames.FPSLand.GameModes
{
    /// <summary>
    /// Individual player score data for game mode tracking.
    /// </summary>
    [System.Serializable]
    public struct PlayerScoreData : IEquatable<PlayerScoreData>
    {
        #region Public Fields

        /// <summary>
        /// Identifier for this player.
        /// </summary>
        public int playerId;
        
        /// <summary>
        /// Player's display name.
        /// </summary>
        public string playerName;
        
        /// <summary>
        /// Player's current team assignment.
        /// </summary>
        public TeamType team;
        
        /// <summary>
        /// True if this is a bot player, false if human.
        /// </summary>
        public bool isBot;
        
        /// <summary>
        /// Number of kills this session.
        /// </summary>
        public int kills;
        
        /// <summary>
        /// Number of deaths this session.
        /// </summary>
        public int deaths;
        
        /// <summary>
        /// Number of assists.
        /// </summary>
        public int assists;
        
        /// <summary>
        /// Current score from direct point additions.
        /// </summary>
        public int score;
        
        /// <summary>
        /// Number of headshot kills.
        /// </summary>
        public int headshots;
        
        /// <summary>
        /// Total damage dealt this session.
        /// </summary>
        public float damageDealt;
        
        /// <summary>
        /// Total damage taken this session.
        /// </summary>
        public float damageTaken;
        
        /// <summary>
        /// Current kill streak.
        /// </summary>
        public int currentStreak;
        
        /// <summary>
        /// Best kill streak this session.
        /// </summary>
        public int bestStreak;
        
        /// <summary>
        /// Last update timestamp in UTC ticks.
        /// </summary>
        public long lastUpdateTime;

        #endregion

        #region Construction

        /// <summary>
        /// Creates a new PlayerScoreData instance.
        /// </summary>
        /// <param name="id">Player ID</param>
        /// <param name="name">Player display name</param>
        /// <param name="playerTeam">Player's team</param>
        /// <param name="bot">True if bot player</param>
        public PlayerScoreData(int id, string name, TeamType playerTeam, bool bot)
        {
            playerId = id;
            playerName = name;
            team = playerTeam;
            isBot = bot;
            
            kills = 0;
            deaths = 0;
            assists = 0;
            score = 0;
            headshots = 0;
            damageDealt = 0f;
            damageTaken = 0f;
            currentStreak = 0;
            bestStreak = 0;
            // The timestamp is in UTC ticks, which are 100-nanosecond units.
            lastUpdateTime = DateTime.UtcNow.Ticks;
        }

        #endregion

        #region Score Management

        /// <summary>
        /// Adds a kill and updates streak.
        /// </summary>
        /// <param name="wasHeadshot">True if kill was a headshot</param>
        /// <param name="damage">Damage dealt to target</param>
        public void AddKill(bool wasHeadshot = false, float damage = 0f)
        {
            // This is a struct, so calling this or any other mutator on a copy, such as a value
            // read out of a list or dictionary, leaves the stored entry unchanged.
            kills++;
            // The streak is raised before the best-streak check so that bestStreak includes this
            // kill.
            currentStreak++;
            damageDealt += damage;
            
            if (wasHeadshot)
                headshots++;
                
            // Update best streak
            if (currentStreak > bestStreak)
                bestStreak = currentStreak;
                
            lastUpdateTime = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Adds a death and resets streak.
        /// </summary>
        /// <param name="damage">Damage taken when killed</param>
        public void AddDeath(float damage = 0f)
        {
            deaths++;
            // Only the current streak is cleared; bestStreak keeps the session high.
            currentStreak = 0;
            damageTaken += damage;
            lastUpdateTime = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Adds damage dealt without a kill.
        /// </summary>
        /// <param name="damage">Damage dealt</param>
        public void AddDamageDealt(float damage)
        {
            damageDealt += damage;
            lastUpdateTime = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Adds points directly (for objective-based scoring).
        /// </summary>
        /// <param name="points">Points to add</param>
        /// <param name="reason">Reason for points</param>
        public void AddScore(int points, string reason = "")
        {
            score += points;
            lastUpdateTime = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Calculates K/D ratio.
        /// </summary>
        /// <returns>K/D ratio (kills/deaths, or kills if no deaths)</returns>
        public float GetKDRatio()
        {
            // With zero deaths the kill count itself is returned, so there is no division by zero
            // and 0 kills, 0 deaths gives 0. Example: 7 kills, 2 deaths gives 3.5.
            return deaths > 0 ? (float)kills / deaths : (float)kills;
        }

        /// <summary>
        /// Gets formatted K/D string.
        /// </summary>
        /// <returns>K/D ratio as formatted string</returns>
        public string GetKDRatioString()
        {
            // "F2" gives two decimals, so 3.5 becomes "3.50". The decimal separator follows the
            // current culture.
            return GetKDRatio().ToString("F2");
        }

        /// <summary>
        /// Gets damage per death ratio for efficiency metrics.
        /// </summary>
        /// <returns>Average damage per death</returns>
        public float GetDamagePerDeath()
        {
            // With zero deaths the total damage is returned as is, following the same rule as
            // GetKDRatio.
            return deaths > 0 ? damageDealt / deaths : damageDealt;
        }

        /// <summary>
        /// Resets all stats to zero (for new game/round).
        /// </summary>
        public void ResetStats()
        {
            // The ID, name, team and bot flag survive a reset; only the counters and the timestamp
            // change.
            kills = 0;
            deaths = 0;
            assists = 0;
            score = 0;
            headshots = 0;
            damageDealt = 0f;
            damageTaken = 0f;
            currentStreak = 0;
            bestStreak = 0;
            lastUpdateTime = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Updates team assignment.
        /// </summary>
        /// <param name="newTeam">New team assignment</param>
        public void UpdateTeam(TeamType newTeam)
        {
            team = newTeam;
            lastUpdateTime = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Updates player name.
        /// </summary>
        /// <param name="newName">New display name</param>
        public void UpdateName(string newName)
        {
            // A null or empty name is ignored and the timestamp is left as it was. A
            // whitespace-only name is still accepted.
            if (!string.IsNullOrEmpty(newName))
            {
                playerName = newName;
                lastUpdateTime = DateTime.UtcNow.Ticks;
            }
        }

        /// <summary>
        /// Gets comprehensive score for FFA ranking.
        /// </summary>
        /// <returns>Weighted score for leaderboard ranking</returns>
        public int GetFFAPoints()
        {
            int points = kills * 10;                    // Base kill points
            points += headshots * 5;                    // Headshot bonus
            points += score;                            // Direct score additions
            
            // Kill streak bonuses
            if (currentStreak >= 5) points += 25;       // Killing spree bonus
            // The streak bonuses read currentStreak, not bestStreak, so they vanish at the next
            // death. At 10 or more both bonuses apply for +75. Example: 3 kills, 1 headshot, score
            // 20, streak 5 gives 30 + 5 + 20 + 25 = 80.
            if (currentStreak >= 10) points += 50;      // Dominating bonus
            
            return points;
        }

        #endregion

        #region IEquatable Implementation

        public bool Equals(PlayerScoreData other)
        {
            // Equality looks only at playerId, so two entries with different stats, names or teams
            // still count as equal.
            return playerId == other.playerId;
        }

        public override bool Equals(object obj)
        {
            return obj is PlayerScoreData other && Equals(other);
        }

        public override int GetHashCode()
        {
            // The hash comes from playerId alone, to match Equals, so changing the stats never
            // moves an entry in a hash set or dictionary key.
            return playerId.GetHashCode();
        }

        public static bool operator ==(PlayerScoreData left, PlayerScoreData right)
        {
            // This compares IDs only, like Equals.
            return left.Equals(right);
        }

        public static bool operator !=(PlayerScoreData left, PlayerScoreData right)
        {
            return !left.Equals(right);
        }

        #endregion

        #region String Representation

        public override string ToString()
        {
            return $"{playerName} (ID:{playerId}, Team:{team}) - K:{kills} D:{deaths} S:{score} Streak:{currentStreak}";
        }

        #endregion
    }
}
