using FirstGearGames.FPSLand.Characters.Motors;
using FirstGearGames.FPSLand.Characters.Stats;
using FirstGearGames.FPSLand.Characters.Vitals;
using FirstGearGames.FPSLand.Managers.Gameplay.Canvases;
using FirstGearGames.FPSLand.Network;
using FirstGearGames.FPSLand.Weapons;
using FirstGearGames.Managers.Global;
using FishNet.Object;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FirstGearGames.FPSLand.Characters.Weapons
{
    /// <summary>
    /// The weapons a character carries: inventory, the held weapon, switching, reloading and
    /// firing. On the owner it reads the player's input while enabled; bots and tools call
    /// TriggerPull. Shots are raycasts and deal damage where the server runs.
    /// </summary>
    public class WeaponHandler : NetworkBehaviour
    {
        #region Public.
        /// <summary>
        /// Called when a weapon is equipped, on the peer which switched and on observers.
        /// </summary>
        public event Action<WeaponNames> OnWeaponEquipped;
        /// <summary>
        /// Every weapon under this character, carried or not.
        /// </summary>
        public Weapon[] Weapons { get; private set; } = new Weapon[0];
        /// <summary>
        /// Held weapon; null when none is held.
        /// </summary>
        public Weapon Weapon => (WeaponIndexValid()) ? Weapons[_weaponIndex] : null;
        /// <summary>
        /// True to read the local player's input on the owner. Bots turn it off.
        /// </summary>
        public bool ReadsInput { get; set; } = true;
        #endregion

        #region Serialized.
        /// <summary>
        /// Transform shots are aimed along. When unset the child Camera is used, else the character.
        /// </summary>
        [Tooltip("Transform shots are aimed along. When unset the child Camera is used, else the character.")]
        [SerializeField]
        private Transform _cameraTransform;
        #endregion

        #region Private.
        /// <summary>
        /// Index in Weapons of the held weapon; -1 for none.
        /// </summary>
        private int _weaponIndex = -1;
        /// <summary>
        /// Optional animation driver on the character.
        /// </summary>
        private AnimatorController _animatorController;
        /// <summary>
        /// Weapon XP on the character.
        /// </summary>
        private WeaponProgression _weaponProgression;
        /// <summary>
        /// Career stats on the character.
        /// </summary>
        private PlayerCareerStats _careerStats;
        /// <summary>
        /// HUD slots, found when first needed on the owner.
        /// </summary>
        private InventoryCanvasEntry[] _inventoryEntries = new InventoryCanvasEntry[0];
        /// <summary>
        /// Aiming down sights of the held weapon; Mouse1 drives it.
        /// </summary>
        private WeaponADS _weaponADS;
        /// <summary>
        /// This character's health; a dead character reads no input.
        /// </summary>
        private Health _health;
        /// <summary>
        /// Weapon XP a kill gives; matches WeaponProgression.OnKill.
        /// </summary>
        private const int KILL_WEAPON_XP = 25;
        #endregion

        public override void Awake()
        {
            base.Awake();
            _animatorController = GetComponent<AnimatorController>();
            _weaponProgression = GetComponent<WeaponProgression>();
            _careerStats = GetComponent<PlayerCareerStats>();
            _weaponADS = GetComponentInChildren<WeaponADS>(true);
            _health = GetComponent<Health>();
            if (_cameraTransform == null)
            {
                Camera childCamera = GetComponentInChildren<Camera>(true);
                if (childCamera != null)
                    _cameraTransform = childCamera.transform;
            }
            Weapons = GetComponentsInChildren<Weapon>(true);
            for (int i = 0; i < Weapons.Length; i++)
                Weapons[i].SetEquipped(false);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            if (base.IsOwner)
                RefreshInventoryCanvas();
        }

        private void Update()
        {
            // The held weapon may leave the inventory from outside, e.g. a loadout refresh.
            if (_weaponIndex != -1 && !WeaponIndexValid())
                EquipFirstWeapon();
            if (base.IsOwner && ReadsInput && (_health == null || _health.CurrentHealth > 0))
                ReadInput();
        }

        /// <summary>
        /// Mouse0 fires (held for automatic weapons), Mouse1 aims down sights while held, R reloads,
        /// Alpha1.. pick inventory slots.
        /// </summary>
        private void ReadInput()
        {
            if (_weaponADS != null)
                _weaponADS.SetAiming(Input.GetMouseButton(1));
            if (Input.GetKeyDown(KeyCode.R))
                ReloadWeapon();

            // Slots are listed only on a number key's frame, not every frame.
            for (int i = 0; i < 9; i++)
            {
                if (!Input.GetKeyDown(KeyCode.Alpha1 + i))
                    continue;
                List<int> slots = ReturnInventorySlots();
                if (i < slots.Count)
                    EquipWeapon(slots[i]);
            }

            Weapon weapon = Weapon;
            if (weapon == null)
                return;
            bool fire = (weapon.Automatic) ? Input.GetMouseButton(0) : Input.GetMouseButtonDown(0);
            if (fire)
                TriggerPull();
        }

        #region Inventory.
        /// <summary>
        /// True when a weapon is held and it is in the inventory.
        /// </summary>
        public bool WeaponIndexValid()
        {
            return (_weaponIndex >= 0 && _weaponIndex < Weapons.Length && Weapons[_weaponIndex] != null && Weapons[_weaponIndex].InInventory);
        }

        /// <summary>
        /// Adds reserve ammunition to a weapon, first putting it into the inventory when asked.
        /// Returns the rounds added. Equips it when nothing is held.
        /// </summary>
        public int AddToWeaponReserve(WeaponReserveData data)
        {
            int index = ReturnWeaponIndex(data.WeaponName);
            if (index == -1)
            {
                Debug.LogWarning($"[WeaponHandler] {name} has no weapon {data.WeaponName}.");
                return 0;
            }
            Weapon weapon = Weapons[index];
            if (!weapon.InInventory && !data.AddToInventory)
                return 0;
            weapon.AddToInventory();
            int added = weapon.AddToReserve(data.Quantity);

            if (!WeaponIndexValid())
                EquipFirstWeapon();
            else
                RefreshInventoryCanvas();
            return added;
        }

        /// <summary>
        /// Switches to a weapon in the inventory. Returns true if it is held afterwards.
        /// </summary>
        public bool SwitchToWeaponByName(WeaponNames weaponName)
        {
            int index = ReturnWeaponIndex(weaponName);
            if (index == -1 || !Weapons[index].InInventory)
                return false;
            EquipWeapon(index);
            return true;
        }

        /// <summary>
        /// Equips the first inventory weapon, primary before secondary before melee.
        /// </summary>
        public void EquipFirstWeapon()
        {
            List<int> slots = ReturnInventorySlots();
            EquipWeapon((slots.Count > 0) ? slots[0] : -1);
        }

        /// <summary>
        /// Fills clip and reserve of every weapon in the inventory.
        /// </summary>
        public void RefillAmmunition()
        {
            for (int i = 0; i < Weapons.Length; i++)
            {
                if (Weapons[i].InInventory)
                    Weapons[i].RefillAmmunition();
            }
        }

        /// <summary>
        /// Indices of inventory weapons in slot order: by category, then by position.
        /// </summary>
        private List<int> ReturnInventorySlots()
        {
            return Enumerable.Range(0, Weapons.Length)
                .Where(i => Weapons[i] != null && Weapons[i].InInventory)
                .OrderBy(i => (int)Weapons[i].WeaponCategory)
                .ToList();
        }

        /// <summary>
        /// Index in Weapons of a weapon name; -1 if absent.
        /// </summary>
        private int ReturnWeaponIndex(WeaponNames weaponName)
        {
            return Array.FindIndex(Weapons, w => w != null && w.WeaponName == weaponName);
        }

        /// <summary>
        /// Equips here and tells the other side.
        /// </summary>
        private void EquipWeapon(int index)
        {
            SetWeaponIndex(index);
            if (base.IsServer)
                ObserversEquipWeapon(index);
            else if (base.IsOwner)
                CmdEquipWeapon(index);
        }

        [ServerRpc]
        private void CmdEquipWeapon(int index)
        {
            SetWeaponIndex(index);
            ObserversEquipWeapon(index);
        }

        [ObserversRpc(BufferLast = true)]
        private void ObserversEquipWeapon(int index)
        {
            SetWeaponIndex(index);
        }

        /// <summary>
        /// Shows the weapon at index and hides the rest. Does nothing if it is already held.
        /// </summary>
        private void SetWeaponIndex(int index)
        {
            if (index < -1 || index >= Weapons.Length)
                index = -1;
            if (index == _weaponIndex)
                return;
            if (_weaponIndex != -1)
                Weapons[_weaponIndex].SetEquipped(false);
            _weaponIndex = index;
            RefreshInventoryCanvas();
            if (index == -1)
                return;

            Weapons[index].SetEquipped(true);
            if (_animatorController != null)
                _animatorController.SetWeaponIndex(index);
            OnWeaponEquipped?.Invoke(Weapons[index].WeaponName);
        }

        /// <summary>
        /// Brings the owner's HUD slots in line with the inventory and held weapon.
        /// </summary>
        private void RefreshInventoryCanvas()
        {
            if (!base.IsOwner || !ReadsInput)
                return;
            if (_inventoryEntries.Length == 0 || _inventoryEntries.Any(e => e == null))
                _inventoryEntries = FindObjectsOfType<InventoryCanvasEntry>(true);

            Weapon held = Weapon;
            foreach (InventoryCanvasEntry entry in _inventoryEntries)
            {
                Weapon slotWeapon = (held != null && held.WeaponCategory == entry.WeaponCategory) ? held :
                    Weapons.FirstOrDefault(w => w != null && w.InInventory && w.WeaponCategory == entry.WeaponCategory);
                entry.SetHasWeapon(slotWeapon != null);
                entry.SetCurrentWeapon((slotWeapon != null) ? slotWeapon.WeaponName : WeaponNames.Unset);
                entry.SetSelected(slotWeapon != null && slotWeapon == held);
            }
        }
        #endregion

        #region Reloading.
        /// <summary>
        /// Starts a reload of the held weapon. SimpleAIShooter calls this by name.
        /// </summary>
        private void ReloadWeapon()
        {
            Weapon weapon = Weapon;
            if (weapon == null)
                return;
            NetworkRoles roles = NetworkRoles.Unset;
            if (base.IsOwner)
                roles |= NetworkRoles.Owner;
            if (HasAuthority)
                roles |= NetworkRoles.Server;
            if (!weapon.Reload(roles, false))
                return;
            if (_animatorController != null)
                _animatorController.Reload();
        }
        #endregion

        #region Firing.
        /// <summary>
        /// Server, or not networked at all (played offline).
        /// </summary>
        private bool HasAuthority => (base.IsServer || !base.IsClient);

        /// <summary>
        /// Sets the transform shots are aimed along.
        /// </summary>
        public void SetCameraTransform(Transform cameraTransform)
        {
            _cameraTransform = cameraTransform;
        }

        /// <summary>
        /// Fires the held weapon once if it can fire now: a loaded clip, no reload, fire rate met.
        /// </summary>
        public void TriggerPull()
        {
            Weapon weapon = Weapon;
            if (weapon == null || !weapon.CanFire())
                return;

            weapon.ConsumeRound();
            Transform aim = (_cameraTransform != null) ? _cameraTransform : transform;
            Vector3 origin = aim.position;
            Vector3 direction = aim.forward;

            if (_animatorController != null)
                _animatorController.Attack();
            if (_careerStats != null)
                _careerStats.RecordWeaponFired(weapon.WeaponName);

            if (HasAuthority)
            {
                ServerShoot(weapon, origin, direction);
            }
            else
            {
                // The owner sees its shot at once; the server decides what it hits.
                weapon.PlayShotEffects(CastShot(weapon, origin, direction, false), true);
                CmdShoot(_weaponIndex, origin, direction);
            }
        }

        /// <summary>
        /// A client's shot, trusted as sent.
        /// </summary>
        [ServerRpc]
        private void CmdShoot(int weaponIndex, Vector3 origin, Vector3 direction)
        {
            if (weaponIndex < 0 || weaponIndex >= Weapons.Length)
                return;
            ServerShoot(Weapons[weaponIndex], origin, direction);
        }

        /// <summary>
        /// Casts the shot with damage, counts it for weapon XP and shows it.
        /// </summary>
        private void ServerShoot(Weapon weapon, Vector3 origin, Vector3 direction)
        {
            Vector3 endPoint = CastShot(weapon, origin, direction, true);
            if (_weaponProgression != null)
                _weaponProgression.OnWeaponFired(weapon.WeaponName);
            if (base.IsOwner)
                weapon.PlayShotEffects(endPoint, true);
            ObserversShoot(Array.IndexOf(Weapons, weapon), endPoint);
        }

        /// <summary>
        /// Shows a shot to everyone but its owner, who has shown it already.
        /// </summary>
        [ObserversRpc]
        private void ObserversShoot(int weaponIndex, Vector3 endPoint)
        {
            if (base.IsOwner || weaponIndex < 0 || weaponIndex >= Weapons.Length)
                return;
            Weapons[weaponIndex].PlayShotEffects(endPoint, false);
        }

        /// <summary>
        /// Raycasts a shot against hitboxes and world. The nearest thing hit which is not this
        /// character (nor a dead one) ends it; a Hitbox there is hit when applyDamage is true.
        /// Returns where the shot ends.
        /// </summary>
        private Vector3 CastShot(Weapon weapon, Vector3 origin, Vector3 direction, bool applyDamage)
        {
            var layers = GlobalManager.LayerManager;
            int mask = (layers.HitboxLayer | layers.MovementBlockingLayers | layers.DefaultLayer);
            RaycastHit[] hits = Physics.RaycastAll(origin, direction, weapon.Range, mask);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            foreach (RaycastHit hit in hits)
            {
                if (hit.collider.transform.IsChildOf(transform))
                    continue;
                Hitbox hitbox = hit.collider.GetComponent<Hitbox>();
                if (hitbox != null)
                {
                    Health health = hitbox.GetComponentInParent<Health>();
                    // A dead body does not stop shots, nor is it killed twice.
                    if (health != null && health.CurrentHealth <= 0)
                        continue;
                    if (applyDamage)
                        HitHitbox(weapon, hitbox, health);
                }
                return hit.point;
            }
            return origin + (direction * weapon.Range);
        }

        /// <summary>
        /// Deals the weapon's damage to a hitbox and gives weapon XP for the damage done.
        /// </summary>
        private void HitHitbox(Weapon weapon, Hitbox hitbox, Health health)
        {
            int healthBefore = (health != null) ? health.CurrentHealth : 0;
            hitbox.Hit(gameObject, weapon.Damage);
            // Health applies the multiplier and may refuse friendly fire; count what it took.
            int dealt = (health != null) ? (healthBefore - health.CurrentHealth) : Mathf.CeilToInt(weapon.Damage * hitbox.Multiplier);
            if (dealt > 0 && _weaponProgression != null)
                _weaponProgression.OnDamageDealt(weapon.WeaponName, dealt);
        }
        #endregion

        #region Kills.
        /// <summary>
        /// Gives the held weapon kill XP. Called by the victim's Health on the server.
        /// </summary>
        public void OnWeaponKill()
        {
            Weapon weapon = Weapon;
            if (weapon != null && _weaponProgression != null)
                _weaponProgression.OnKill(weapon.WeaponName);
        }

        /// <summary>
        /// Gives the held weapon kill XP scaled by multiplier (e.g. 0.75 for a bot victim).
        /// </summary>
        public void OnWeaponKillWithMultiplier(float multiplier)
        {
            Weapon weapon = Weapon;
            if (weapon == null || _weaponProgression == null || !base.IsServer)
                return;
            int xp = Mathf.Max(1, Mathf.RoundToInt(KILL_WEAPON_XP * multiplier));
            _weaponProgression.GainWeaponXP(weapon.WeaponName, xp);
        }
        #endregion
    }
}
