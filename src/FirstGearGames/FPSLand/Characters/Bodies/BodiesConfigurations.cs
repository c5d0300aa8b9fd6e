/*
 * Holds the character's first-person and third-person GameObjects, assigned in the Unity
 * inspector, and exposes them read-only; nothing here switches between them.
 */
using FirstGearGames.FPSLand.CharacterControllers;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Object;
using GameKit.Utilities.ScriptableObjects;
using UnityEngine;

namespace FirstGearGames.FPSLand.Characters.Bodies
{
    /// <summary>
    /// Set only through serialized fields, so both references come from the scene or prefab.
    /// </summary>
    public class BodiesConfigurations : MonoBehaviour
    {
        #region Serialized.
        /// <summary>
        /// GameObjects to enabled as first person.
        /// </summary>
        [Tooltip("GameObjects to enabled as first person.")]
        [SerializeField]
        private GameObject _firstPersonObject;
        /// <summary>
        /// GameObjects to enabled as third person.
        /// </summary>
        [Tooltip("GameObjects to enabled as third person.")]
        [SerializeField]
        private GameObject _thirdPersonObject;
        #endregion

        /// <summary>
        /// Read-only, so callers can use the object but not replace it.
        /// </summary>
        public GameObject FirstPersonObject => _firstPersonObject;
        public GameObject ThirdPersonObject => _thirdPersonObject;

    }
}
