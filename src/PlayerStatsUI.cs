/*
 * Builds a player stats panel with three tabs (career overview, per-weapon and per-game-mode) as
 * formatted text, and switches which tab's content is shown. Start wires the buttons and hides the
 * panel. OpenStatsPanel first checks for sign-in and loaded cloud data, and shows a message panel
 * instead when either is missing. ShowTab is the path every tab change takes: it hides all
 * content, resets the button tints, shows and highlights the chosen tab, rebuilds that tab's text
 * and then hides the message panel. The overview prefers live stats from the locally owned
 * PlayerCareerStats and falls back to the cloud copy.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using FirstGearGames.FPSLand.Characters.Stats;

/// <summary>
/// Serialized references are assigned in the inspector, and every use of them is null-checked, so
/// any reference left empty is skipped rather than throwing.
/// </summary>
public class PlayerStatsUI : MonoBehaviour
{
    [Header("Main Panel")]
    [SerializeField] private GameObject statsPanel;
    [SerializeField] private Button closeButton;
    
    [Header("Tab Navigation")]
    [SerializeField] private Button overviewTabButton;
    [SerializeField] private Button weaponsTabButton;
    [SerializeField] private Button gameModeTabButton;
    
    [Header("Overview Tab")]
    [SerializeField] private GameObject overviewTabContent;
    [SerializeField] private TextMeshProUGUI overviewStatsText;
    
    [Header("Weapons Tab")]
    [SerializeField] private GameObject weaponsTabContent;
    [SerializeField] private TextMeshProUGUI weaponStatsText;
    
    [Header("Game Mode Tab")]
    [SerializeField] private GameObject gameModeTabContent;
    [SerializeField] private TextMeshProUGUI gameModeStatsText;
    
    [Header("No Data Display")]
    [SerializeField] private GameObject noDataPanel;
    [SerializeField] private TextMeshProUGUI noDataText;
    
    [Header("Audio")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip buttonClickSound;
    
    [Header("Debug")]
    [SerializeField] private bool enableDebugLogging = true;
    
    /// <summary>
    /// Holds the last tab passed to ShowTab, and SetupInitialState resets it to Overview.
    /// </summary>
    private StatsTab currentTab = StatsTab.Overview;
    
    #region Unity Lifecycle
    
    /// <summary>
    /// Listeners are attached before the panel is hidden, and neither step reads any data, so the
    /// panel stays closed until OpenStatsPanel runs.
    /// </summary>
    private void Start()
    {
        SetupEventListeners();
        SetupInitialState();
    }
    
    private void OnDestroy()
    {
        CleanupEventListeners();
    }
    
    #endregion
    
    #region Setup
    
    /// <summary>
    /// Each listener plays the click sound before it acts, so the sound plays even when a tab is
    /// already showing. A button left unassigned gets no listener.
    /// </summary>
    private void SetupEventListeners()
    {
        if (closeButton != null)
            closeButton.onClick.AddListener(() => {
                PlaySound();
                CloseStatsPanel();
            });
        
        if (overviewTabButton != null)
            overviewTabButton.onClick.AddListener(() => {
                PlaySound();
                ShowTab(StatsTab.Overview);
            });
            
        if (weaponsTabButton != null)
            weaponsTabButton.onClick.AddListener(() => {
                PlaySound();
                ShowTab(StatsTab.Weapons);
            });
            
        if (gameModeTabButton != null)
            gameModeTabButton.onClick.AddListener(() => {
                PlaySound();
                ShowTab(StatsTab.GameModes);
            });
            
        DebugLog("Event listeners setup complete");
    }
    
    /// <summary>
    /// RemoveAllListeners clears only listeners added from script, such as the lambdas from
    /// SetupEventListeners; listeners set up in the inspector stay.
    /// </summary>
    private void CleanupEventListeners()
    {
        // Button listeners are automatically cleaned up when GameObject is destroyed
        // But we can explicitly remove them if needed
        if (closeButton != null)
            closeButton.onClick.RemoveAllListeners();
        if (overviewTabButton != null)
            overviewTabButton.onClick.RemoveAllListeners();
        if (weaponsTabButton != null)
            weaponsTabButton.onClick.RemoveAllListeners();
        if (gameModeTabButton != null)
            gameModeTabButton.onClick.RemoveAllListeners();
    }
    
    /// <summary>
    /// Hides only statsPanel. Tab content and the no-data panel keep their scene state until
    /// OpenStatsPanel or ShowTab changes them.
    /// </summary>
    private void SetupInitialState()
    {
        // Panel starts hidden
        if (statsPanel != null)
            statsPanel.SetActive(false);
        
        currentTab = StatsTab.Overview;
        DebugLog("Initial state setup complete");
    }
    
    #endregion
    
    #region Panel Control
    
    /// <summary>
    /// With data missing, it returns before statsPanel is activated, so only the no-data panel and
    /// the tab contents change. With data present it always lands on Overview, whichever tab was
    /// open last.
    /// </summary>
    public void OpenStatsPanel()
    {
        DebugLog("=== Opening Player Stats Panel ===");
        
        // Check if we have cloud data
        if (!IsCloudDataAvailable())
        {
            DebugLog("Cloud data not available - showing no data message");
            ShowNoDataMessage("Player data not loaded. Please ensure you're signed in and try again.");
            return;
        }
        
        if (statsPanel != null)
            statsPanel.SetActive(true);
        
        ShowTab(StatsTab.Overview);
        DebugLog("=== Player Stats Panel Opened ===");
    }
    
    /// <summary>
    /// Only deactivates statsPanel; the no-data panel and the tab contents are left as they are.
    /// </summary>
    public void CloseStatsPanel()
    {
        DebugLog("Closing player stats panel");
        
        if (statsPanel != null)
            statsPanel.SetActive(false);
    }
    
    /// <summary>
    /// activeInHierarchy is false when statsPanel or any of its parents is inactive, so this
    /// reports whether the panel is actually showing, not just its own flag.
    /// </summary>
    public bool IsStatsOpen()
    {
        return statsPanel != null && statsPanel.activeInHierarchy;
    }
    
    #endregion
    
    #region Data Availability Check
    
    /// <summary>
    /// Check if cloud data is available for stats display.
    /// </summary>
    private bool IsCloudDataAvailable()
    {
        // All three conditions must hold. The null check on CloudSaveManager.I runs before
        // IsLoaded, so a missing instance returns false instead of throwing.
        return BootstrapManager.IsSignedIn && 
               CloudSaveManager.I != null && 
               CloudSaveManager.I.IsLoaded;
    }
    
    /// <summary>
    /// Show message when no cloud data is available.
    /// </summary>
    private void ShowNoDataMessage(string message)
    {
        // Turns the message on and all three tab contents off, but leaves the tab button tints
        // unchanged.
        if (noDataPanel != null)
            noDataPanel.SetActive(true);
            
        if (noDataText != null)
            noDataText.text = message;
            
        // Hide all tab content
        if (overviewTabContent != null)
            overviewTabContent.SetActive(false);
        if (weaponsTabContent != null)
            weaponsTabContent.SetActive(false);
        if (gameModeTabContent != null)
            gameModeTabContent.SetActive(false);
    }
    
    /// <summary>
    /// Hide no data message and show content.
    /// </summary>
    private void HideNoDataMessage()
    {
        // ShowTab calls this as its last step, so any tab switch clears a message left behind by a
        // failed OpenStatsPanel.
        if (noDataPanel != null)
            noDataPanel.SetActive(false);
    }
    
    #endregion
    
    #region Tab Management
    
    /// <summary>
    /// Hiding all content and resetting all buttons first leaves exactly one tab visible and
    /// highlighted, whatever the previous state was. The chosen tab's text is rebuilt on each
    /// switch, so it shows data loaded since it was last viewed.
    /// </summary>
    private void ShowTab(StatsTab tab)
    {
        currentTab = tab;
        
        // Hide all tab contents
        if (overviewTabContent != null)
            overviewTabContent.SetActive(false);
        if (weaponsTabContent != null)
            weaponsTabContent.SetActive(false);
        if (gameModeTabContent != null)
            gameModeTabContent.SetActive(false);
        
        // Reset button states
        ResetTabButton(overviewTabButton);
        ResetTabButton(weaponsTabButton);
        ResetTabButton(gameModeTabButton);
        
        // Show selected tab content and highlight button
        switch (tab)
        {
            case StatsTab.Overview:
                if (overviewTabContent != null)
                    overviewTabContent.SetActive(true);
                HighlightTabButton(overviewTabButton);
                RefreshOverviewStats();
                break;
                
            case StatsTab.Weapons:
                if (weaponsTabContent != null)
                    weaponsTabContent.SetActive(true);
                HighlightTabButton(weaponsTabButton);
                RefreshWeaponStats();
                break;
                
            case StatsTab.GameModes:
                if (gameModeTabContent != null)
                    gameModeTabContent.SetActive(true);
                HighlightTabButton(gameModeTabButton);
                RefreshGameModeStats();
                break;
        }
        
        HideNoDataMessage();
        DebugLog($"Switched to {tab} tab");
    }
    
    /// <summary>
    /// Button.colors returns a ColorBlock struct by value, so the edited copy must be assigned back
    /// for the change to take effect.
    /// </summary>
    private void ResetTabButton(Button button)
    {
        if (button != null)
        {
            var colors = button.colors;
            colors.normalColor = Color.white;
            button.colors = colors;
        }
    }
    
    /// <summary>
    /// Only normalColor changes. Highlighted, pressed and selected tints keep their inspector
    /// values, so the green shows only while the button is idle.
    /// </summary>
    private void HighlightTabButton(Button button)
    {
        if (button != null)
        {
            var colors = button.colors;
            colors.normalColor = new Color(0.2f, 0.8f, 0.2f, 1f); // Green highlight
            button.colors = colors;
        }
    }
    
    #endregion
    
    #region Stats Display
    
    /// <summary>
    /// Returns without touching the text when cloud data is unavailable, so the old text stays.
    /// Cloud data is still required even when live stats exist, and LoadedCareerStats is used only
    /// when no owned PlayerCareerStats is found.
    /// </summary>
    private void RefreshOverviewStats()
    {
        if (!IsCloudDataAvailable())
            return;
            
        // Get live stats first, fallback to cloud cache
        OverallStats stats = GetLiveCareerStats();
        if (stats == null)
        {
            stats = CloudSaveManager.I.LoadedCareerStats;
            // These two logs call Debug.Log directly, so they appear even when enableDebugLogging
            // is off.
            Debug.Log("[PlayerStatsUI] Using cached stats from cloud");
        }
        else
        {
            Debug.Log("[PlayerStatsUI] Using live stats from PlayerCareerStats");
        }
        
        // Create cleaner two-column format
        string statsText = "=== CAREER OVERVIEW ===\n\n";
        
        // Main stats in two columns
        statsText += "COMBAT STATS                    MATCH STATS\n";
        statsText += "─────────────────────────────   ──────────────────────────\n";
        
        string kills = $"Kills: {stats.totalKills:N0}";
        string matches = $"Matches: {stats.totalMatches:N0}";
        // The -31 alignment pads the left entry with spaces to 31 characters, so after the
        // separating space every right entry starts at the same character position. Left entries
        // longer than 31 characters are not cut and push the right column over.
        statsText += $"{kills,-31} {matches}\n";
        
        string deaths = $"Deaths: {stats.totalDeaths:N0}";
        string wins = $"Wins: {stats.totalWins:N0}";
        statsText += $"{deaths,-31} {wins}\n";
        
        // Calculate K/D ratio
        string kdRatio = $"K/D: {GetKDRatio(stats.totalKills, stats.totalDeaths):F2}";
        // The win rate stays empty when no matches have been played, which avoids dividing by zero.
        string winRateText = "";
        if (stats.totalMatches > 0)
        {
            // The cast comes before the division to avoid integer division: 3 wins over 12 matches
            // gives 25.0% rather than 0.
            float winRate = (float)stats.totalWins / stats.totalMatches * 100f;
            winRateText = $"Win Rate: {winRate:F1}%";
        }
        statsText += $"{kdRatio,-31} {winRateText}\n";
        
        // Headshots and playtime
        string headshots = $"Headshots: {stats.totalHeadshots:N0}";
        string totalPlaytime = $"Playtime: {FormatPlaytime(stats.totalPlaytimeHours)}";
        statsText += $"{headshots,-31} {totalPlaytime}\n";
        
        // Headshot percentage (if we have kills)
        if (stats.totalKills > 0)
        {
            // Only reached when kills are above 0. For example, 12 headshots over 40 kills shows
            // 30.0%. This row has no right column, so the padding only adds trailing spaces.
            float headshotPercentage = (float)stats.totalHeadshots / stats.totalKills * 100f;
            string headshotPercent = $"Headshot %: {headshotPercentage:F1}%";
            statsText += $"{headshotPercent,-31}\n";
        }
        
        statsText += "\n";
        
        // Damage stats
        statsText += "DAMAGE STATS\n";
        statsText += "─────────────────────────────\n";
        statsText += $"Damage Dealt: {stats.totalDamageDealt:N0}\n";
        statsText += $"Damage Received: {stats.totalDamageReceived:N0}\n";
        
        // Damage ratio (if we have received damage)
        if (stats.totalDamageDealt > 0 && stats.totalDamageReceived > 0)
        {
            // Both damage totals are floats, so 7 dealt over 2 received shows 3.50. Both must be
            // above 0 before it runs.
            float damageRatio = stats.totalDamageDealt / stats.totalDamageReceived;
            statsText += $"Damage Ratio: {damageRatio:F2}\n";
        }
        
        statsText += "\n";
        
        // Kill/Death breakdown
        statsText += "HUMAN vs BOT KILLS              HUMAN vs BOT DEATHS\n";
        statsText += "─────────────────────────────   ──────────────────────────\n";
        
        string humanKills = $"vs Humans: {stats.humanKills:N0}";
        string humanDeaths = $"by Humans: {stats.deathsByHumans:N0}";
        statsText += $"{humanKills,-31} {humanDeaths}\n";
        
        string botKills = $"vs Bots: {stats.botKills:N0}";
        string botDeaths = $"by Bots: {stats.deathsByBots:N0}";
        statsText += $"{botKills,-31} {botDeaths}\n";
        
        statsText += "\n";
        
        // Weapon type breakdown
        statsText += "WEAPON CATEGORY KILLS\n";
        statsText += "─────────────────────────────\n";
        
        string primaryKills = $"Primary: {stats.primaryKills:N0}";
        string secondaryKills = $"Secondary: {stats.secondaryKills:N0}";
        statsText += $"{primaryKills,-31} {secondaryKills}\n";
        
        string meleeKills = $"Melee: {stats.meleeKills:N0}";
        string grenadeKills = $"Grenades: {stats.grenadeKills:N0}";
        statsText += $"{meleeKills,-31} {grenadeKills}\n";
        
        if (overviewStatsText != null)
            overviewStatsText.text = statsText;
    }
    
    private float GetKDRatio(int kills, int deaths)
    {
        // With zero deaths it returns the kill count instead of dividing: 5 kills and 0 deaths
        // shows 5.00, while 10 kills and 4 deaths shows 2.50.
        return deaths > 0 ? (float)kills / deaths : kills;
    }
    
    /// <summary>
    /// Picks the unit by size: 0.5 hours gives "30 minutes", 5.5 gives "5.5 hours" and 50 gives "2
    /// days, 2.0 hours". Values just under one hour round up, so 0.999 hours shows "60 minutes".
    /// </summary>
    private string FormatPlaytime(float hours)
    {
        if (hours < 1f)
        {
            int minutes = Mathf.RoundToInt(hours * 60);
            return $"{minutes} minutes";
        }
        else if (hours < 24)
        {
            return $"{hours:F1} hours";
        }
        else
        {
            // The float % keeps the fractional remainder, so 49.5 hours becomes 2 days and 1.5
            // hours.
            int days = Mathf.FloorToInt(hours / 24);
            float remainingHours = hours % 24;
            return $"{days} days, {remainingHours:F1} hours";
        }
    }
    
    /// <summary>
    /// Get live stats from local player's PlayerCareerStats component.
    /// </summary>
    private OverallStats GetLiveCareerStats()
    {
        // Find local player's PlayerCareerStats component
        PlayerCareerStats[] allPlayers = FindObjectsOfType<PlayerCareerStats>();
        
        // FindObjectsOfType scans the scene for active components each time the Overview tab is
        // shown. The first component whose IsOwner is true is used; if none is found, null tells
        // the caller to fall back to cloud data.
        foreach (PlayerCareerStats player in allPlayers)
        {
            if (player.IsOwner)
            {
                return player.CareerStats;
            }
        }
        
        // Fallback to null if not found
        return null;
    }
    
    /// <summary>
    /// Reads only the cloud copy, and returns without touching the text when that data is
    /// unavailable. The two empty messages tell apart a dictionary with no entries from one where
    /// every entry was filtered out.
    /// </summary>
    private void RefreshWeaponStats()
    {
        if (!IsCloudDataAvailable())
            return;
            
        var weaponStats = CloudSaveManager.I.LoadedCareerWeaponStats;
        
        DebugLog($"Refreshing weapon stats - {weaponStats.Count} weapons");
        
        string statsText = "=== WEAPON STATISTICS ===\n\n";
        
        if (weaponStats.Count == 0)
        {
            statsText += "No weapon statistics available.\nPlay some matches to see your weapon performance!";
        }
        else
        {
            // Sort weapons by kills (descending)
            var sortedWeapons = weaponStats
                .Where(kvp => kvp.Value.kills > 0)
                .OrderByDescending(kvp => kvp.Value.kills)
                .ToList();
            
            // Weapons with zero kills were dropped before sorting, so a weapon that was fired but
            // never got a kill is not listed. OrderByDescending is stable, so weapons with equal
            // kills keep the dictionary's enumeration order.
            if (sortedWeapons.Count == 0)
            {
                statsText += "No weapons used yet.\nStart playing to see weapon statistics!";
            }
            else
            {
                foreach (var weaponPair in sortedWeapons)
                {
                    string weaponName = weaponPair.Key;
                    WeaponStats stats = weaponPair.Value;
                    
                    statsText += $"--- {weaponName} ---\n";
                    statsText += $"Kills: {stats.kills:N0}\n";
                    statsText += $"Deaths: {stats.deaths:N0}\n";
                    statsText += $"K/D: {GetKDRatio(stats.kills, stats.deaths):F2}\n";
                    statsText += $"Headshots: {stats.headshots:N0}\n";
                    
                    statsText += $"Shots Fired: {stats.shotsFired:N0}\n";
                    statsText += $"Shots Hit: {stats.shotsHit:N0}\n";
                    
                    // Calculate accuracy
                    if (stats.shotsFired > 0)
                    {
                        // The cast avoids integer division: 45 hits from 150 shots gives 30.0%.
                        // Entries with no shots fired leave out the accuracy line.
                        float accuracy = (float)stats.shotsHit / stats.shotsFired * 100f;
                        statsText += $"Accuracy: {accuracy:F1}%\n";
                    }
                    
                    statsText += $"Damage Dealt: {stats.damageDealt:N0}\n";
                    statsText += $"Human Kills: {stats.humanKills:N0}\n";
                    statsText += $"Bot Kills: {stats.botKills:N0}\n";
                    statsText += "\n";
                }
            }
        }
        
        if (weaponStatsText != null)
            weaponStatsText.text = statsText;
    }
    
    /// <summary>
    /// Follows the same steps as RefreshWeaponStats, but filters and sorts by matches, so only
    /// modes with at least one match appear, most played first.
    /// </summary>
    private void RefreshGameModeStats()
    {
        if (!IsCloudDataAvailable())
            return;
            
        var gameModeStats = CloudSaveManager.I.LoadedCareerGameModeStats;
        
        DebugLog($"Refreshing game mode stats - {gameModeStats.Count} game modes");
        
        string statsText = "=== GAME MODE STATISTICS ===\n\n";
        
        if (gameModeStats.Count == 0)
        {
            statsText += "No game mode statistics available.\nPlay some matches to see your performance by game mode!";
        }
        else
        {
            // Sort game modes by matches played (descending)
            var sortedGameModes = gameModeStats
                .Where(kvp => kvp.Value.matches > 0)
                .OrderByDescending(kvp => kvp.Value.matches)
                .ToList();
            
            if (sortedGameModes.Count == 0)
            {
                statsText += "No matches played yet.\nStart playing to see game mode statistics!";
            }
            else
            {
                foreach (var gameModePair in sortedGameModes)
                {
                    string gameModeKey = gameModePair.Key;
                    GameModeStats stats = gameModePair.Value;
                    
                    statsText += $"--- {gameModeKey} ---\n";
                    statsText += $"Matches: {stats.matches:N0}\n";
                    statsText += $"Wins: {stats.wins:N0}\n";
                    statsText += $"Losses: {stats.losses:N0}\n";
                    
                    statsText += $"Draws: {stats.draws:N0}\n";
                    
                    // Calculate win rate
                    if (stats.matches > 0)
                    {
                        float winRate = (float)stats.wins / stats.matches * 100f;
                        statsText += $"Win Rate: {winRate:F1}%\n";
                    }
                    
                    // Playtime is stored in minutes and converted to hours for FormatPlaytime: 90
                    // minutes shows "1.5 hours" and 30 minutes shows "30 minutes".
                    statsText += $"Playtime: {FormatPlaytime(stats.totalPlaytimeMinutes / 60f)}\n";
                    statsText += "\n";
                }
            }
        }
        
        if (gameModeStatsText != null)
            gameModeStatsText.text = statsText;
    }
    
    #endregion
    
    #region Utility
    
    /// <summary>
    /// PlayOneShot lets quick repeated clicks overlap instead of cutting off the previous sound.
    /// </summary>
    private void PlaySound()
    {
        if (audioSource != null && buttonClickSound != null)
            audioSource.PlayOneShot(buttonClickSound);
    }
    
    /// <summary>
    /// The flag gates only messages routed through here; the direct Debug.Log calls elsewhere in
    /// the class ignore it.
    /// </summary>
    private void DebugLog(string message)
    {
        if (enableDebugLogging)
            Debug.Log($"[PlayerStatsUI] {message}");
    }
    
    #endregion
    
    #region Public Debug Methods
    
    /// <summary>
    /// ContextMenu adds this to the component's inspector menu. It prints only the cloud copy, so
    /// its values can differ from the live stats the Overview tab prefers.
    /// </summary>
    [ContextMenu("Debug: Print Current Stats")]
    public void DebugPrintCurrentStats()
    {
        if (!IsCloudDataAvailable())
        {
            Debug.Log("[PlayerStatsUI] No cloud data available");
            return;
        }
        
        var careerStats = CloudSaveManager.I.LoadedCareerStats;
        Debug.Log("=== CAREER STATS DEBUG ===");
        Debug.Log($"Total Kills: {careerStats.totalKills}");
        Debug.Log($"Total Deaths: {careerStats.totalDeaths}");
        Debug.Log($"K/D Ratio: {GetKDRatio(careerStats.totalKills, careerStats.totalDeaths):F2}");
        Debug.Log($"Total Matches: {careerStats.totalMatches}");
        Debug.Log($"Playtime: {careerStats.totalPlaytimeHours:F1} hours");
        
        var weaponStats = CloudSaveManager.I.LoadedCareerWeaponStats;
        Debug.Log($"Weapon Stats Count: {weaponStats.Count}");
        
        var gameModeStats = CloudSaveManager.I.LoadedCareerGameModeStats;
        Debug.Log($"Game Mode Stats Count: {gameModeStats.Count}");
    }
    
    /// <summary>
    /// Goes through the same path as a real open, including the no-data branch.
    /// </summary>
    [ContextMenu("Debug: Test Open Panel")]
    public void DebugTestOpenPanel()
    {
        OpenStatsPanel();
    }
    
    #endregion
    
    #region Enums
    
    /// <summary>
    /// Each value selects one content object, button and refresh method in ShowTab's switch.
    /// </summary>
    private enum StatsTab
    {
        Overview,
        Weapons,
        GameModes
    }
    
    #endregion
}
