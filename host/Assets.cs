using System;
using System.Collections.Generic;
using FirstGearGames.FPSLand.Weapons;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The project's data assets and art, built in code in their plainest working form. Art and
    /// sound are blank placeholders with a name (an audio clip also has a length). Data assets are
    /// made once and shared by every scene, as asset files are; each is listed by name so the
    /// host's `menu` command can reach their [ContextMenu] items.
    /// </summary>
    public static class Assets
    {
        private static readonly Dictionary<string, ScriptableObject> _assets = new Dictionary<string, ScriptableObject>();

        /// <summary>
        /// A blank audio clip of the given length in seconds.
        /// </summary>
        public static AudioClip Clip(string name, float seconds = 1f)
        {
            const int frequency = 44100;
            return AudioClip.Create(name, Math.Max(1, (int)(seconds * frequency)), 1, frequency, false);
        }

        /// <summary>
        /// A blank art placeholder (Sprite, Material, Texture...) with a name.
        /// </summary>
        public static T Art<T>(string name) where T : UnityEngine.Object
        {
            var art = (T)Activator.CreateInstance(typeof(T), true);
            art.name = name;
            return art;
        }

        /// <summary>
        /// A data asset by name, made by build the first time (and again if it was destroyed).
        /// </summary>
        public static T Asset<T>(string name, Action<T> build) where T : ScriptableObject
        {
            if (_assets.TryGetValue(name, out var found) && found != null)
                return (T)found;
            var asset = ScriptableObject.CreateInstance<T>();
            asset.name = name;
            build(asset);
            _assets[name] = asset;
            return asset;
        }

        /// <summary>
        /// A data asset made earlier, by name (null when none).
        /// </summary>
        public static ScriptableObject Find(string name)
        {
            return _assets.TryGetValue(name, out var found) && found != null ? found : null;
        }

        /// <summary>
        /// Skins: a default and an "Arctic" skin (weapon level 2) for every weapon, and a "Gold"
        /// skin (weapon level 5) for the starting weapons.
        /// </summary>
        public static WeaponSkinDatabase SkinDatabase => Asset<WeaponSkinDatabase>("WeaponSkinDatabase", db =>
        {
            var skins = new List<WeaponSkinData>();
            foreach (var spec in Prefabs.Weapons)
            {
                WeaponNames weapon = spec.Name;
                int level = spec.UnlockLevel;
                skins.Add(Skin(weapon, "Default", SkinRarity.Common, 1, true, Color.white));
                skins.Add(Skin(weapon, "Arctic", SkinRarity.Rare, 2, false, new Color(0.3f, 0.6f, 1f)));
                if (level == 0)
                    skins.Add(Skin(weapon, "Gold", SkinRarity.Legendary, 5, false, new Color(1f, 0.8f, 0.2f)));
            }
            SceneKit.Set(db, "allSkins", skins.ToArray());
        });

        /// <summary>
        /// Unlocks: the starting weapons (M5A1, Glock19, Knife) are default weapons; the others
        /// open at a player level.
        /// </summary>
        public static WeaponUnlockDatabase UnlockDatabase => Asset<WeaponUnlockDatabase>("WeaponUnlockDatabase", db =>
        {
            var unlocks = new List<WeaponUnlockData>();
            foreach (var spec in Prefabs.Weapons)
            {
                WeaponNames weapon = spec.Name;
                int level = spec.UnlockLevel;
                var unlock = ScriptableObject.CreateInstance<WeaponUnlockData>();
                unlock.name = weapon + "Unlock";
                unlock.weaponName = weapon;
                unlock.displayName = weapon.ToString();
                unlock.category = spec.Category;
                unlock.weaponIcon = Art<Sprite>(weapon + "Icon");
                unlock.isDefaultWeapon = level == 0;
                unlock.unlockType = level == 0 ? UnlockType.Default : UnlockType.PlayerLevel;
                unlock.unlockDescription = level == 0 ? "Starting weapon" : $"Unlocked at level {level}";
                SceneKit.Set(unlock, "requiredPlayerLevel", Math.Max(1, level));
                unlocks.Add(unlock);
            }
            SceneKit.Set(db, "allWeaponUnlocks", unlocks.ToArray());
        });

        private static WeaponSkinData Skin(WeaponNames weapon, string skinName, SkinRarity rarity, int level, bool isDefault, Color color)
        {
            var skin = ScriptableObject.CreateInstance<WeaponSkinData>();
            skin.name = $"{weapon}_{skinName}";
            skin.skinName = skinName;
            skin.weaponType = weapon;
            skin.rarity = rarity;
            skin.skinType = SkinType.Material;
            skin.skinIcon = Art<Sprite>(skin.name + "Icon");
            skin.isDefaultSkin = isDefault;
            skin.skinMaterials = new[] { Art<Material>(skin.name + "Material") };
            skin.requiredWeaponLevel = level;
            skin.rarityColor = color;
            return skin;
        }
    }
}
