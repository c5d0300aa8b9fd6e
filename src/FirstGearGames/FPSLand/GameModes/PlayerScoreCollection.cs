using FirstGearGames.FPSLand.Players;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FirstGearGames.FPSLand.GameModes
{
    /// <summary>
    /// A collection of player scores
    /// </summary>
    [Serializable]
    public class PlayerScoreCollection
    {
        /// <summary>
        /// Array of player scores (PlayerId -> PlayerScoreData)
        /// </summary>
        public PlayerScoreData[] playerScores = new PlayerScoreData[0];

        /// <summary>
        /// Updates or adds a player's score data
        /// </summary>
        public void UpdatePlayer(PlayerScoreData scoreData)
        {
            for (int i = 0; i < playerScores.Length; i++)
            {
                // Replaces only the first match. Ids stay unique as long as entries are only added
                // here.
                if (playerScores[i].playerId == scoreData.playerId)
                {
                    playerScores[i] = scoreData;
                    return;
                }
            }

            // Player not found, add them
            Array.Resize(ref playerScores, playerScores.Length + 1);
            // Array.Resize copies the whole array on each new player.
            playerScores[playerScores.Length - 1] = scoreData;
        }

        /// <summary>
        /// Removes a player from scores
        /// </summary>
        public void RemovePlayer(int playerId)
        {
            // This guard keeps the new length at zero or more.
            if (!GetPlayer(playerId).HasValue)
                return;

            PlayerScoreData[] newScores = new PlayerScoreData[playerScores.Length - 1];
            int newIndex = 0;

            for (int i = 0; i < playerScores.Length; i++)
            {
                // The bound check keeps the copy inside the shorter array.
                if (playerScores[i].playerId != playerId && newIndex < newScores.Length)
                {
                    newScores[newIndex] = playerScores[i];
                    newIndex++;
                }
            }

            playerScores = newScores;
        }

        /// <summary>
        /// Gets player data by ID
        /// </summary>
        public PlayerScoreData? GetPlayer(int playerId)
        {
            for (int i = 0; i < playerScores.Length; i++)
            {
                if (playerScores[i].playerId == playerId)
                    return playerScores[i];
            }

            return null;
        }

        /// <summary>
        /// Gets players sorted by kills (descending)
        /// </summary>
        public PlayerScoreData[] GetPlayersByKills()
        {
            PlayerScoreData[] sorted = new PlayerScoreData[playerScores.Length];
            // Sorting a copy leaves the stored order unchanged. Array.Sort is unstable, so tied
            // players may come back in any order.
            Array.Copy(playerScores, sorted, playerScores.Length);
            Array.Sort(sorted, (a, b) => b.kills.CompareTo(a.kills));
            return sorted;
        }

        /// <summary>
        /// Gets players sorted by FFA points (descending)
        /// </summary>
        public PlayerScoreData[] GetPlayersByFFAPoints()
        {
            PlayerScoreData[] sorted = new PlayerScoreData[playerScores.Length];
            Array.Copy(playerScores, sorted, playerScores.Length);
            // GetFFAPoints runs for both sides of every comparison, so it should be cheap and
            // return the same value for the same entry.
            Array.Sort(sorted, (a, b) => b.GetFFAPoints().CompareTo(a.GetFFAPoints()));
            return sorted;
        }

        /// <summary>
        /// Gets players in a specific team sorted by kills
        /// </summary>
        public PlayerScoreData[] GetPlayersByTeam(TeamType team, bool sortByKills = true)
        {
            var teamPlayers = new List<PlayerScoreData>();

            for (int i = 0; i < playerScores.Length; i++)
            {
                // A player whose team is None appears only when None is the team asked for.
                if (playerScores[i].team == team)
                    teamPlayers.Add(playerScores[i]);
            }

            PlayerScoreData[] result = teamPlayers.ToArray();

            if (sortByKills)
                Array.Sort(result, (a, b) => b.kills.CompareTo(a.kills));

            return result;
        }

        /// <summary>
        /// Gets team total kills (for team-based game modes)
        /// </summary>
        public (int redKills, int blueKills) GetTeamKillTotals()
        {
            int redKills = 0;
            int blueKills = 0;

            for (int i = 0; i < playerScores.Length; i++)
            {
                // Players on TeamType.None count toward neither total.
                if (playerScores[i].team == TeamType.Red)
                    redKills += playerScores[i].kills;
                else if (playerScores[i].team == TeamType.Blue)
                    blueKills += playerScores[i].kills;
            }

            return (redKills, blueKills);
        }

        /// <summary>
        /// Clears all player scores
        /// </summary>
        public void ClearAll()
        {
            // This drops player ids too. ResetAllStats keeps them.
            playerScores = new PlayerScoreData[0];
        }

        /// <summary>
        /// Resets all player stats (but keeps player IDs)
        /// </summary>
        public void ResetAllStats()
        {
            for (int i = 0; i < playerScores.Length; i++)
            {
                // PlayerScoreData is a struct, since GetPlayer returns it as a Nullable.
                // ResetStats acts on a copy, so the copy must be written back.
                PlayerScoreData data = playerScores[i];
                data.ResetStats();
                playerScores[i] = data;
            }
        }
    }
}
