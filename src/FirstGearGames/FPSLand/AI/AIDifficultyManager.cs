/*
 * Keeps one persistent instance that owns a set of difficulty presets and pushes the selected
 * preset into registered navigation bots and shooters. Awake keeps the first instance across scene
 * loads, destroys any later one, and fills four built-in presets when the inspector array is
 * empty. Registering applies the current preset immediately, and SetDifficulty stores a new level
 * and reapplies it to every registered entry. Navigation bots receive search frequency and
 * detection range; shooters receive accuracy, reaction time, aggression and burst settings. The
 * extension methods at the end register through Instance and do nothing while it is unset.
 */
using System.Collections.Generic;
using UnityEngine;
using FirstGearGames.FPSLand.Managers.Gameplay.Canvases;

namespace FirstGearGames.FPSLand.AI
{
    public class AIDifficultyManager : MonoBehaviour
    {
        /// <summary>
        /// Kept as set in the inspector when it has at least one entry; levels it lacks are
        /// resolved by the fallback in GetPresetForDifficulty.
        /// </summary>
        [Header("Difficulty Presets")]
        [SerializeField] private DifficultyPreset[] _difficultyPresets;

        /// <summary>
        /// The Range attributes only limit inspector sliders; values set in code are not clamped,
        /// and burstSize has no limit at all.
        /// </summary>
        [System.Serializable]
        public class DifficultyPreset
        {
            public GameModeCanvas.BotDifficulty difficulty;

            [Header("Shooting Settings")]
            [Range(0.1f, 1f)] public float accuracy = 0.5f;
            [Range(0.1f, 2f)] public float reactionTime = 0.8f;
            [Range(0.5f, 2f)] public float aggressionMultiplier = 1f;

            [Header("Burst Fire")]
            public int burstSize = 3;
            [Range(0.1f, 0.5f)] public float burstDelay = 0.25f;

            [Header("Detection")]
            [Range(0.5f, 1.5f)] public float searchFrequency = 0.8f;
            [Range(15f, 50f)] public float detectionRange = 35f;
        }

        // Singleton pattern
        private static AIDifficultyManager _instance;
        /// <summary>
        /// Null until the first instance's Awake runs, so anything that registers through the
        /// extension methods before that point is skipped.
        /// </summary>
        public static AIDifficultyManager Instance => _instance;

        // Current settings
        private GameModeCanvas.BotDifficulty _currentDifficulty = GameModeCanvas.BotDifficulty.Normal;
        /// <summary>
        /// Both lists reject duplicates on registration and are pruned of destroyed entries only
        /// when the preset is applied to all of them.
        /// </summary>
        private List<SimpleNavMeshBot> _registeredBots = new List<SimpleNavMeshBot>();
        private List<SimpleAIShooter> _registeredShooters = new List<SimpleAIShooter>();

        private void Awake()
        {
            if (_instance == null)
            {
                _instance = this;
                // The first instance survives scene loads; a manager placed in a later scene
                // destroys its whole GameObject, not just this component.
                DontDestroyOnLoad(gameObject);
                // Defaults are filled only on the surviving instance, so every lookup below runs
                // against a non-empty array.
                InitializeDefaultPresets();
            }
            else
            {
                Destroy(gameObject);
            }
        }

        private void InitializeDefaultPresets()
        {
            if (_difficultyPresets == null || _difficultyPresets.Length == 0)
            {
                _difficultyPresets = new DifficultyPreset[]
                {
                    new DifficultyPreset
                    {
                        // Going from Easy to Expert, accuracy, aggression, burst size and
                        // detection range rise, while reaction time, burst delay and search
                        // frequency fall.
                        difficulty = GameModeCanvas.BotDifficulty.Easy,
                        accuracy = 0.35f,
                        reactionTime = 1.2f,
                        aggressionMultiplier = 0.7f,
                        burstSize = 2,
                        burstDelay = 0.4f,
                        searchFrequency = 1.2f,
                        detectionRange = 25f
                    },
                    new DifficultyPreset
                    {
                        difficulty = GameModeCanvas.BotDifficulty.Normal,
                        accuracy = 0.5f,
                        reactionTime = 0.8f,
                        aggressionMultiplier = 1f,
                        burstSize = 3,
                        burstDelay = 0.25f,
                        searchFrequency = 0.8f,
                        detectionRange = 35f
                    },
                    new DifficultyPreset
                    {
                        difficulty = GameModeCanvas.BotDifficulty.Hard,
                        accuracy = 0.7f,
                        reactionTime = 0.5f,
                        aggressionMultiplier = 1.3f,
                        burstSize = 4,
                        burstDelay = 0.18f,
                        searchFrequency = 0.6f,
                        detectionRange = 40f
                    },
                    new DifficultyPreset
                    {
                        difficulty = GameModeCanvas.BotDifficulty.Expert,
                        accuracy = 0.85f,
                        reactionTime = 0.3f,
                        aggressionMultiplier = 1.6f,
                        burstSize = 5,
                        burstDelay = 0.15f,
                        searchFrequency = 0.5f,
                        detectionRange = 45f
                    }
                };
            }
        }

        /// <summary>
        /// Set global difficulty for all AI bots
        /// </summary>
        public void SetDifficulty(GameModeCanvas.BotDifficulty difficulty)
        {
            // The level is stored before the lookup, so it keeps the requested value even when a
            // fallback preset is used, and later registrations resolve to the same fallback.
            _currentDifficulty = difficulty;
            DifficultyPreset preset = GetPresetForDifficulty(difficulty);

            Debug.Log($"[DifficultyManager] Setting difficulty to {difficulty}:");
            Debug.Log($"  Accuracy: {preset.accuracy:F2}");
            Debug.Log($"  Reaction Time: {preset.reactionTime:F2}s");
            Debug.Log($"  Aggression: {preset.aggressionMultiplier:F2}x");

            ApplyDifficultyToAllBots(preset);
        }

        /// <summary>
        /// Register a bot to receive difficulty updates
        /// </summary>
        public void RegisterBot(SimpleNavMeshBot bot)
        {
            // A new bot receives the current preset at once, so bots that appear after
            // SetDifficulty still match the other bots.
            if (bot != null && !_registeredBots.Contains(bot))
            {
                _registeredBots.Add(bot);

                // Apply current difficulty settings
                DifficultyPreset preset = GetPresetForDifficulty(_currentDifficulty);
                ApplyDifficultyToBot(bot, preset);

                Debug.Log($"[DifficultyManager] Registered bot {bot.name} with {_currentDifficulty} difficulty");
            }
        }

        /// <summary>
        /// Register a shooter to receive difficulty updates
        /// </summary>
        public void RegisterShooter(SimpleAIShooter shooter)
        {
            if (shooter != null && !_registeredShooters.Contains(shooter))
            {
                _registeredShooters.Add(shooter);

                // Apply current difficulty settings
                DifficultyPreset preset = GetPresetForDifficulty(_currentDifficulty);
                ApplyDifficultyToShooter(shooter, preset);

                Debug.Log($"[DifficultyManager] Registered shooter {shooter.name} with {_currentDifficulty} difficulty");
            }
        }

        /// <summary>
        /// Unregister a bot
        /// </summary>
        public void UnregisterBot(SimpleNavMeshBot bot)
        {
            // Removing an unregistered or null bot leaves the list unchanged.
            _registeredBots.Remove(bot);
        }

        /// <summary>
        /// Unregister a shooter
        /// </summary>
        public void UnregisterShooter(SimpleAIShooter shooter)
        {
            _registeredShooters.Remove(shooter);
        }

        /// <summary>
        /// Destroyed Unity objects compare equal to null, so the pruning below drops bots and
        /// shooters that were destroyed without unregistering, and the counts in the log reflect
        /// only live entries.
        /// </summary>
        private void ApplyDifficultyToAllBots(DifficultyPreset preset)
        {
            // Clean up null references
            _registeredBots.RemoveAll(bot => bot == null);
            _registeredShooters.RemoveAll(shooter => shooter == null);

            // Apply to all registered bots
            foreach (var bot in _registeredBots)
            {
                ApplyDifficultyToBot(bot, preset);
            }

            // Apply to all registered shooters
            foreach (var shooter in _registeredShooters)
            {
                ApplyDifficultyToShooter(shooter, preset);
            }

            Debug.Log($"[DifficultyManager] Applied {preset.difficulty} to {_registeredBots.Count} bots and {_registeredShooters.Count} shooters");
        }

        private void ApplyDifficultyToBot(SimpleNavMeshBot bot, DifficultyPreset preset)
        {
            if (bot == null) return;

            // Bots take only the navigation fields; shooting fields go to the shooter component
            // through ApplyDifficultyToShooter.
            bot.SetSearchFrequency(preset.searchFrequency);
            bot.SetDetectionRange(preset.detectionRange);
        }

        private void ApplyDifficultyToShooter(SimpleAIShooter shooter, DifficultyPreset preset)
        {
            if (shooter == null) return;

            shooter.SetAccuracy(preset.accuracy);
            shooter.SetReactionTime(preset.reactionTime);
            shooter.SetAggressionMultiplier(preset.aggressionMultiplier);
            // Size and delay are passed together, so a preset's burst always arrives as a matched
            // pair.
            shooter.SetBurstSettings(preset.burstSize, preset.burstDelay);
        }

        private DifficultyPreset GetPresetForDifficulty(GameModeCanvas.BotDifficulty difficulty)
        {
            // The first matching preset wins; any later preset with the same level in the array is
            // never used.
            foreach (var preset in _difficultyPresets)
            {
                if (preset.difficulty == difficulty)
                    return preset;
            }

            // Fallback to normal, else to the first preset
            DifficultyPreset fallback = System.Array.Find(_difficultyPresets, p => p.difficulty == GameModeCanvas.BotDifficulty.Normal) ?? _difficultyPresets[0];
            Debug.LogWarning($"[DifficultyManager] No preset found for {difficulty}, using {fallback.difficulty}");
            return fallback;
        }

        /// <summary>
        /// Get a formatted description of current difficulty settings
        /// </summary>
        public string GetCurrentDifficultyInfo()
        {
            DifficultyPreset preset = GetPresetForDifficulty(_currentDifficulty);

            // F2 formats to two decimals, so 0.5 shows as "0.50"; the counts include entries that
            // may have been destroyed since the last prune.
            return $"Difficulty: {_currentDifficulty}\n" +
                   $"Accuracy: {preset.accuracy:F2}\n" +
                   $"Reaction: {preset.reactionTime:F2}s\n" +
                   $"Aggression: {preset.aggressionMultiplier:F2}x\n" +
                   $"Registered: {_registeredBots.Count} bots, {_registeredShooters.Count} shooters";
        }

        // Debug methods
        [ContextMenu("Debug Current Difficulty")]
        public void DebugCurrentDifficulty()
        {
            Debug.Log($"[DifficultyManager] {GetCurrentDifficultyInfo()}");
        }

        /// <summary>
        /// Each test command goes through SetDifficulty, so it logs and reapplies to every
        /// registered entry just as a runtime call would.
        /// </summary>
        [ContextMenu("Test Easy Difficulty")]
        public void TestEasyDifficulty()
        {
            SetDifficulty(GameModeCanvas.BotDifficulty.Easy);
        }

        [ContextMenu("Test Normal Difficulty")]
        public void TestNormalDifficulty()
        {
            SetDifficulty(GameModeCanvas.BotDifficulty.Normal);
        }

        [ContextMenu("Test Hard Difficulty")]
        public void TestHardDifficulty()
        {
            SetDifficulty(GameModeCanvas.BotDifficulty.Hard);
        }

        [ContextMenu("Force Reapply Current Difficulty")]
        public void ForceReapplyDifficulty()
        {
            // Reapplies the stored level without changing it and without SetDifficulty's
            // per-setting logs, but it still prunes destroyed entries.
            DifficultyPreset preset = GetPresetForDifficulty(_currentDifficulty);
            ApplyDifficultyToAllBots(preset);
        }
    }

    // Extension methods for easy integration
    public static class AIBotExtensions
    {
        /// <summary>
        /// Register this bot with the difficulty manager
        /// </summary>
        public static void RegisterWithDifficultyManager(this SimpleNavMeshBot bot)
        {
            // When no manager exists yet, the call does nothing, and nothing registers the bot
            // later on its behalf.
            if (AIDifficultyManager.Instance != null)
            {
                AIDifficultyManager.Instance.RegisterBot(bot);
            }
        }

        /// <summary>
        /// Register this shooter with the difficulty manager
        /// </summary>
        public static void RegisterWithDifficultyManager(this SimpleAIShooter shooter)
        {
            if (AIDifficultyManager.Instance != null)
            {
                AIDifficultyManager.Instance.RegisterShooter(shooter);
            }
        }
    }
}
