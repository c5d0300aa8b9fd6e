using TMPro;
using UnityEngine;
using UnityEngine.UI;
using FirstGearGames.FPSLand.GameModes;

namespace FirstGearGames.FPSLand.UI
{
    /// <summary>
    /// Individual player row component for scoreboard display
    /// Shows player name, kills, deaths, K/D ratio, and team color
    /// </summary>
    public class ScoreboardPlayerRow : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _rankText;
        [SerializeField] private TextMeshProUGUI _nameText;
        [SerializeField] private TextMeshProUGUI _killsText;
        [SerializeField] private TextMeshProUGUI _deathsText;
        [SerializeField] private TextMeshProUGUI _kdRatioText;
        [SerializeField] private Image _backgroundImage;
        
        /// <summary>
        /// Set player data for this row
        /// </summary>
        public void SetPlayerData(PlayerScoreData player, int rank)
        {
            // Rank
            if (_rankText != null)
            {
                _rankText.text = $"#{rank}";
            }
            
            // Player name
            if (_nameText != null)
            {
                _nameText.text = player.playerName;
            }
            
            // Kills
            if (_killsText != null)
            {
                _killsText.text = player.kills.ToString();
            }
            
            // Deaths
            if (_deathsText != null)
            {
                _deathsText.text = player.deaths.ToString();
            }
            
            // K/D Ratio
            if (_kdRatioText != null)
            {
                _kdRatioText.text = player.GetKDRatioString();
            }
            
            // Apply styling
            ApplyPlayerStyling(player, rank);
        }
        
        /// <summary>
        /// Apply visual styling based on player team and status
        /// </summary>
        private void ApplyPlayerStyling(PlayerScoreData player, int rank)
        {
            Color textColor = Color.white;
            Color bgColor = Color.clear;
            
            // Team-based coloring
            if (player.isBot)
            {
                textColor = Color.gray; // Bots are gray
            }
            
            // Background color for teams (semi-transparent)
            if (player.team == TeamType.Red)
            {
                // Alpha 0.1 keeps the tints faint enough that the text stays readable over them.
                bgColor = new Color(1f, 0f, 0f, 0.1f); // Light red
            }
            else if (player.team == TeamType.Blue)
            {
                bgColor = new Color(0f, 0f, 1f, 0.1f); // Light blue
            }
            
            // Leader highlighting (rank #1) - gold in all modes
            if (rank == 1)
            {
                bgColor = new Color(1f, 1f, 0f, 0.1f); // Gold tint
            }
            
            // Apply text colors
            var allTexts = GetComponentsInChildren<TextMeshProUGUI>();
            foreach (var text in allTexts)
            {
                text.color = textColor;
            }
            
            // Apply background color
            if (_backgroundImage != null)
            {
                _backgroundImage.color = bgColor;
            }
        }
    }
}
