using UnityEngine;

namespace FirstGearGames.FPSLand.GameModes
{
    /// <summary>
    /// Extensions for game modes to simplify usage
    /// </summary>
    public static class GameModeExtensions
    {
        /// <summary>
        /// Returns if the game mode type is team based
        /// </summary>
        public static bool IsTeamBased(this GameModeType gameMode)
        {
            // Team Deathmatch, Capture the Flag and Domination are team modes; any other mode counts
            // as free-for-all, so GetPlayerTeam gives it TeamType.None and GetKillScore gives it 0.
            return gameMode switch
            {
                GameModeType.FreeForAll => false,
                GameModeType.TeamDeathMatch or GameModeType.CaptureTheFlag or GameModeType.Domination => true,
                _ => false
            };
        }

        /// <summary>
        /// Gets the team assignment for a player based on game mode
        /// </summary>
        public static TeamType GetPlayerTeam(this GameModeType gameMode, int playerId, int totalPlayers)
        {
            // Team depends only on id parity: ids 4 and 7 give Red and Blue. A negative odd id
            // gives -1 from %, so it goes Blue.
            if (!gameMode.IsTeamBased())
                return TeamType.None;

            // Balance teams as evenly as possible
            // Red team gets players 0, 2, 4, etc.
            // Blue team gets players 1, 3, 5, etc.
            return (playerId % 2 == 0) ? TeamType.Red : TeamType.Blue;
        }

        /// <summary>
        /// Gets score for killing in a game mode
        /// </summary>
        public static int GetKillScore(this GameModeType gameMode, TeamType killerTeam, TeamType victimTeam)
        {
            // In team modes a kill scores only across two real teams. Team kills and kills
            // involving TeamType.None score 0.
            return gameMode switch
            {
                GameModeType.FreeForAll => 1,
                GameModeType.TeamDeathMatch or GameModeType.CaptureTheFlag or GameModeType.Domination
                    => (killerTeam != victimTeam && killerTeam != TeamType.None && victimTeam != TeamType.None) ? 1 : 0,
                _ => 0
            };
        }
    }
}
