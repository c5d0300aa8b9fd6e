namespace FirstGearGames.FPSLand.Weapons
{
    /// <summary>
    /// Ammunition (and optionally the weapon itself) to give a character. Sent over the network;
    /// the generated serializers write WeaponName, Quantity, AddToInventory in that order.
    /// </summary>
    public struct WeaponReserveData
    {
        /// <summary>
        /// Weapon the ammunition is for.
        /// </summary>
        public WeaponNames WeaponName;
        /// <summary>
        /// Rounds to add to the weapon's reserve.
        /// </summary>
        public int Quantity;
        /// <summary>
        /// True to also put the weapon into the inventory when it is not there yet.
        /// </summary>
        public bool AddToInventory;

        public WeaponReserveData(WeaponNames weaponName, int quantity, bool addToInventory)
        {
            WeaponName = weaponName;
            Quantity = quantity;
            AddToInventory = addToInventory;
        }
    }
}
