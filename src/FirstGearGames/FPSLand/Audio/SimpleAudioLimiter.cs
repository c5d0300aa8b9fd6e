/*
 * Limits how often sounds play by keeping, for each sound key, the times of recent plays in a
 * shared static dictionary, and refusing a play when too many fall within the last 2 seconds or
 * the newest is too recent. Gunshots that are not first-person are capped at four per window, and
 * bullet whizzes pass both a 0.1 s gap check and a cap of two per window. ApplyDistanceVolume
 * lowers a source's volume when the sound is more than 30 units from the character spawned for
 * ClientInstance.Instance.
 */
using System.Collections.Generic;
using UnityEngine;
using FirstGearGames.FPSLand.Clients;

namespace FirstGearGames.FPSLand.Audio
{
    public static class SimpleAudioLimiter
    {
        /// <summary>
        /// Lives for the whole run and is shared by all callers; keys are only ever added, and
        /// their lists are pruned on each check.
        /// </summary>
        private static Dictionary<string, List<float>> _soundTimestamps = new Dictionary<string, List<float>>();
        
        private static readonly int MAX_GUNSHOTS = 4;
        private static readonly int MAX_BULLET_WHIZ = 2;
        private static readonly float WHIZ_COOLDOWN = 0.1f;
        
        private static readonly float DISTANT_THRESHOLD = 30f;
        private static readonly float DISTANT_VOLUME = 0.4f;

        public static bool ShouldPlayGunshot(bool isFirstPerson)
        {
            // Always play first-person sounds
            if (isFirstPerson) return true;
            
            return ShouldPlaySound("gunshot", MAX_GUNSHOTS);
        }

        public static bool ShouldPlayBulletWhiz()
        {
            // The bullet whiz passes two gates. A separate key allows one whiz per 0.1 s (its count
            // is not limited), and the "bullet_whiz" key allows at most two within the 2 s window.
            if (!ShouldPlaySound("whiz_cooldown", int.MaxValue, WHIZ_COOLDOWN))
                return false;
                
            return ShouldPlaySound("bullet_whiz", MAX_BULLET_WHIZ);
        }

        public static void ApplyDistanceVolume(GameObject audioObj, Vector3 soundPosition)
        {
            if (audioObj == null) return;
            
            // Get player position using ClientInstance
            ClientInstance client = ClientInstance.Instance;
            // Returns without changes when no character is spawned, so distant sounds then keep
            // their full volume.
            if (client?.PlayerSpawner?.SpawnedCharacterData?.NetworkObject == null) return;
            
            Vector3 playerPosition = client.PlayerSpawner.SpawnedCharacterData.NetworkObject.transform.position;
            
            if (Vector3.Distance(playerPosition, soundPosition) > DISTANT_THRESHOLD)
            {
                AudioSource source = audioObj.GetComponent<AudioSource>();
                if (source != null)
                {
                    // Multiplies the source's current volume, so applying this twice to one object
                    // gives 0.4 × 0.4 = 0.16 of the original.
                    source.volume *= DISTANT_VOLUME;
                }
            }
        }

        /// <summary>
        /// Times come from Time.time. With maxCount 4 and plays at 0.0, 0.5, 1.0 and 1.5 s, a
        /// request at 1.9 s is refused; at 2.1 s the 0.0 entry is pruned and the play is allowed.
        /// </summary>
        private static bool ShouldPlaySound(string soundType, int maxCount, float minInterval = 0f)
        {
            float currentTime = Time.time;
            
            if (!_soundTimestamps.ContainsKey(soundType))
                _soundTimestamps[soundType] = new List<float>();

            List<float> timestamps = _soundTimestamps[soundType];
            
            // Remove sounds older than 2 seconds
            timestamps.RemoveAll(t => currentTime - t > 2f);
            
            // Check minimum interval if specified
            if (minInterval > 0f && timestamps.Count > 0)
            {
                float lastPlayed = timestamps[timestamps.Count - 1];
                // Only the newest entry is compared, and a refused call records nothing, so
                // refusals never extend the wait.
                if (currentTime - lastPlayed < minInterval)
                    return false;
            }
            
            // Check count limit
            if (timestamps.Count >= maxCount)
                return false;
            
            // Add this sound
            timestamps.Add(currentTime);
            return true;
        }
    }
}
