using UnityEngine;

public class PlayerIdentityData : MonoBehaviour
{
    [Header("Player Identity")]
    public string playerId = "";           // Unique player ID
    public string playerName = "";         // Player name
    public string displayName = "";        // Display name for UI
    public int clientId = -1;              // Client ID for compatibility
    
    /// <summary>
    /// Setup player identity - called when spawning
    /// </summary>
    public void Setup(string id, string name, string display)
    {
        playerId = id;
        playerName = name;
        displayName = display;
        
        // Try to convert ID to client ID
        if (int.TryParse(id, out int numericId))
        {
            // A non-numeric id leaves clientId as it was, either -1 or a value from an earlier
            // Setup.
            clientId = numericId;
        }
        
        Debug.Log($"[PlayerIdentityData] Setup - ID: {playerId}, Name: {playerName}, Display: {displayName}");
    }
    
    /// <summary>
    /// Get the best identifier for this player
    /// </summary>
    public string GetUniqueIdentifier()
    {
        // A null or empty playerId falls back to playerName, which may itself be empty.
        if (!string.IsNullOrEmpty(playerId))
            return playerId;
        else
            return playerName;
    }
}
