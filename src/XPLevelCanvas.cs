/*
 * Shows the local player's level and XP progress on a HUD canvas. A coroutine searches until it
 * finds the PlayerStats that IsOwner marks as local, then subscribes UpdateUI to OnStatsChanged
 * and draws once. UpdateUI reads through playerStats, so it must not run before that search ends.
 */
using System.Collections;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class XPLevelCanvas : MonoBehaviour
{
    [SerializeField]private CanvasGroup canvasGroup;
    [SerializeField] private TextMeshProUGUI xpText;
    [SerializeField] private TextMeshProUGUI levelText;
    [SerializeField] private Slider xpSlider;

    private PlayerStats playerStats;

    private void Start()
    {
        StartCoroutine(WaitForPlayerStats());
    }

    /// <summary>
    /// Rescans every frame, so a stats object that appears after this canvas starts is still found.
    /// </summary>
    private IEnumerator WaitForPlayerStats()
    {
        while (playerStats == null)
        {
            foreach (var stats in FindObjectsOfType<PlayerStats>())
            {
                if (stats.IsOwner)
                {
                    playerStats = stats;
                    break;
                }
            }
            yield return null;
        }

        playerStats.OnStatsChanged += UpdateUI;
        UpdateUI();
    }

    private void OnDestroy()
    {
        // The stats object can outlive this canvas.
        if (playerStats != null)
            playerStats.OnStatsChanged -= UpdateUI;
    }

    private void UpdateUI()
    {
        int xp = playerStats.GetXP();
        int level = playerStats.GetLevel();
        // The level's total XP (not GetXPToLevelUp, the XP still needed), as the HUD shows it.
        int xpForLevel = playerStats.GetXPProgress().required;

        levelText.text = $"Level {level}";
        xpText.text = $"{xp} / {xpForLevel} XP";
        // The maximum is set before the value so the slider does not clamp it; for example, 150 XP
        // set against an old maximum of 100 would stay at 100.
        xpSlider.maxValue = xpForLevel;
        xpSlider.value = xp;
    }

    public void ShowCanvas(bool show)
    {
        // Hides by alpha alone, leaving interactable and blocksRaycasts unchanged.
        canvasGroup.alpha = show ? 1f : 0f;
    }
}
