using System;

namespace FirstGearGames.FPSLand.GameModes
{
    
  /// <summary>
  /// Sent as packed Int32 by the generated reader, so member order is part of the network format.
  /// </summary>
  [Serializable]
  public enum GameModeType
  {
      FreeForAll,          // Everyone vs everyone
      TeamDeathMatch,      // Red vs Blue teams
      Domination,          // Control territories
      CaptureTheFlag       // Traditional CTF
  }

  [Serializable]
  public enum TeamType
  {
      /// <summary>
      /// Red and Blue are pinned to 0 and 1 so that None can be -1 without renumbering them.
      /// </summary>
      None = -1,           // FFA mode
      Red = 0,
      Blue = 1
  }

  /// <summary>
  /// Sent over the network as its ordinal, so reordering members changes what peers read.
  /// </summary>
  public enum GameState
  {
      Lobby,
      Starting,
      InGame,
      Paused,
      GameOver,
      Intermission
  }
}
