using UnityEngine;

namespace FirstGearGames.Managers.Global
{
    /// <summary>
    /// Game-wide settings reached from anywhere.
    /// </summary>
    public static class GlobalManager
    {
        #region Private.
        /// <summary>
        /// Created on first use.
        /// </summary>
        private static LayerManager _layerManager;
        #endregion

        /// <summary>
        /// The layers the game uses; never null.
        /// </summary>
        public static LayerManager LayerManager => _layerManager ??= new LayerManager();
    }

    /// <summary>
    /// Layer masks for characters, hitboxes and the world. Layers: Default 0, Character 10 and
    /// Hitbox 11 (the numbers AISpawner falls back to); only Default blocks movement and sight.
    /// </summary>
    public class LayerManager
    {
        /// <summary>
        /// Layer number of character bodies.
        /// </summary>
        public const int CHARACTER_LAYER_NUMBER = 10;
        /// <summary>
        /// Layer number of hitboxes.
        /// </summary>
        public const int HITBOX_LAYER_NUMBER = 11;

        /// <summary>
        /// Layer of the world's static geometry.
        /// </summary>
        public readonly LayerMask DefaultLayer = 1 << 0;
        /// <summary>
        /// Layer of character bodies.
        /// </summary>
        public readonly LayerMask CharacterLayer = 1 << CHARACTER_LAYER_NUMBER;
        /// <summary>
        /// Layer of hitboxes that take shots.
        /// </summary>
        public readonly LayerMask HitboxLayer = 1 << HITBOX_LAYER_NUMBER;
        /// <summary>
        /// Layers that stop movement, sight and shots.
        /// </summary>
        public readonly LayerMask MovementBlockingLayers = 1 << 0;
    }
}
