/*
 * Deserializes the game's networked enums and structs and registers each method into FishNet's
 * GenericReader<T>.Read slot, so a Reader asked for one of these types calls the matching static
 * method here. InitializeOnce does the registration when Unity initializes the runtime. The
 * per-type methods then read fields one by one in a fixed sequence, which has to match the
 * sequence the sending side wrote them in. Enums come across as packed Int32 values, except
 * ActionCodes, which is a single byte. Struct readers start from a default instance and call
 * sibling methods directly for nested enums, while array readers hand off to the Reader's
 * ReadArrayAllocated.
 */
using FishNet.CodeGenerating;
using FishNet.Serializing.Helping;
using FishNet.Serializing;
using FirstGearGames.FPSLand.Weapons;
using FirstGearGames.FPSLand.GameModes;
using FishNet.Managing.Timing;
using FirstGearGames.FPSLand.Characters.Motors;
using UnityEngine.SceneManagement;
using UnityEngine;
using System.Runtime.CompilerServices;

namespace FishNet.Serializing.Generated
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public static class GeneratedReaders___Internal
    {
        /// <summary>
        /// Unity invokes this static method through RuntimeInitializeOnLoadMethod, with no caller
        /// in code. Before it runs, none of these types has a reader from this class.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void InitializeOnce()
        {
            // Each line is a plain delegate assignment, so it replaces any reader already stored
            // for that type and the last assignment wins.
            GenericReader<FirstGearGames.FPSLand.Weapons.WeaponNames>.Read = FirstGearGames_FPSLand_Weapons_WeaponNames__FishNet_Serializing_Reader;
            GenericReader<FirstGearGames.FPSLand.Weapons.WeaponNames[]>.Read = FirstGearGames_FPSLand_Weapons_WeaponNames____FishNet_Serializing_Reader;
            GenericReader<string[]>.Read = String____FishNet_Serializing_Reader;
            GenericReader<FirstGearGames.FPSLand.GameModes.TeamType>.Read = FirstGearGames_FPSLand_GameModes_TeamType__FishNet_Serializing_Reader;
            // The assignment order carries no dependency: PlayerScoreData's reader calls the
            // TeamType method by name rather than through GenericReader, and the delegates are
            // only invoked later.
            GenericReader<FirstGearGames.FPSLand.GameModes.PlayerScoreData>.Read = FirstGearGames_FPSLand_GameModes_PlayerScoreData__FishNet_Serializing_Reader;
            GenericReader<FirstGearGames.FPSLand.GameModes.PlayerScoreData[]>.Read = FirstGearGames_FPSLand_GameModes_PlayerScoreData____FishNet_Serializing_Reader;
            GenericReader<FirstGearGames.FPSLand.GameModes.GameModeType>.Read = FirstGearGames_FPSLand_GameModes_GameModeType__FishNet_Serializing_Reader;
            GenericReader<FirstGearGames.FPSLand.GameModes.GameState>.Read = FirstGearGames_FPSLand_GameModes_GameState__FishNet_Serializing_Reader;
            GenericReader<FirstGearGames.FPSLand.Weapons.WeaponReserveData>.Read = FirstGearGames_FPSLand_Weapons_WeaponReserveData__FishNet_Serializing_Reader;
            GenericReader<FirstGearGames.FPSLand.Weapons.WeaponReserveData[]>.Read = FirstGearGames_FPSLand_Weapons_WeaponReserveData____FishNet_Serializing_Reader;
            GenericReader<FishNet.Managing.Timing.PreciseTick>.Read = FishNet_Managing_Timing_PreciseTick__FishNet_Serializing_Reader;
            GenericReader<FirstGearGames.FPSLand.Characters.Motors.Motor.ReplicateData>.Read = FirstGearGames_FPSLand_Characters_Motors_Motor_ReplicateData__FishNet_Serializing_Reader;
            GenericReader<FirstGearGames.FPSLand.Characters.Motors.ActionCodes>.Read = FirstGearGames_FPSLand_Characters_Motors_ActionCodes__FishNet_Serializing_Reader;
            GenericReader<FirstGearGames.FPSLand.Characters.Motors.Motor.ReplicateData[]>.Read = FirstGearGames_FPSLand_Characters_Motors_Motor_ReplicateData____FishNet_Serializing_Reader;
            GenericReader<FirstGearGames.FPSLand.Characters.Motors.Motor.ReconcileData>.Read = FirstGearGames_FPSLand_Characters_Motors_Motor_ReconcileData__FishNet_Serializing_Reader;
        }

        public static FirstGearGames.FPSLand.Weapons.WeaponNames FirstGearGames_FPSLand_Weapons_WeaponNames__FishNet_Serializing_Reader(FishNet.Serializing.Reader reader)
        {
            // The packed Int32 is cast without a range check, so a value with no named member,
            // such as 3 or 5, becomes an unnamed WeaponNames value instead of an error.
            return (FirstGearGames.FPSLand.Weapons.WeaponNames)reader.ReadInt32(AutoPackType.Packed);
        }
        public static FirstGearGames.FPSLand.Weapons.WeaponNames[] FirstGearGames_FPSLand_Weapons_WeaponNames____FishNet_Serializing_Reader(FishNet.Serializing.Reader reader)
        {
            // Element count and per-element decoding happen inside ReadArrayAllocated; this method
            // only picks the element type.
            return reader.ReadArrayAllocated<FirstGearGames.FPSLand.Weapons.WeaponNames>();
        }
        public static string[] String____FishNet_Serializing_Reader(FishNet.Serializing.Reader reader)
        {
            return reader.ReadArrayAllocated<string>();
        }
        public static FirstGearGames.FPSLand.GameModes.TeamType FirstGearGames_FPSLand_GameModes_TeamType__FishNet_Serializing_Reader(FishNet.Serializing.Reader reader)
        {
            // TeamType includes None = -1, so this packed read must carry a negative number: Red
            // arrives as 0, Blue as 1 and None as -1.
            return (FirstGearGames.FPSLand.GameModes.TeamType)reader.ReadInt32(AutoPackType.Packed);
        }
        public static FirstGearGames.FPSLand.GameModes.PlayerScoreData FirstGearGames_FPSLand_GameModes_PlayerScoreData__FishNet_Serializing_Reader(FishNet.Serializing.Reader reader)
        {
            // Fields are filled in wire order; if the sender adds or moves a field, every later
            // read here shifts and decodes the wrong bytes.
            FirstGearGames.FPSLand.GameModes.PlayerScoreData result = new FirstGearGames.FPSLand.GameModes.PlayerScoreData();
            result.playerId = reader.ReadInt32(AutoPackType.Packed);
            result.playerName = reader.ReadString();
            // Team goes through the TeamType method, so it uses the same packed Int32 encoding as
            // a standalone TeamType.
            result.team = FirstGearGames_FPSLand_GameModes_TeamType__FishNet_Serializing_Reader(reader);
            result.isBot = reader.ReadBoolean();
            result.kills = reader.ReadInt32(AutoPackType.Packed);
            result.deaths = reader.ReadInt32(AutoPackType.Packed);
            result.assists = reader.ReadInt32(AutoPackType.Packed);
            result.score = reader.ReadInt32(AutoPackType.Packed);
            result.headshots = reader.ReadInt32(AutoPackType.Packed);
            // The two damage totals are unpacked floats, unlike the packed integer counters on
            // either side of them.
            result.damageDealt = reader.ReadSingle(AutoPackType.Unpacked);
            result.damageTaken = reader.ReadSingle(AutoPackType.Unpacked);
            result.currentStreak = reader.ReadInt32(AutoPackType.Packed);
            result.bestStreak = reader.ReadInt32(AutoPackType.Packed);
            // The timestamp is a packed 64-bit integer, the only Int64 field in this struct.
            result.lastUpdateTime = reader.ReadInt64(AutoPackType.Packed);
            return result;
        }
        public static FirstGearGames.FPSLand.GameModes.PlayerScoreData[] FirstGearGames_FPSLand_GameModes_PlayerScoreData____FishNet_Serializing_Reader(FishNet.Serializing.Reader reader)
        {
            return reader.ReadArrayAllocated<FirstGearGames.FPSLand.GameModes.PlayerScoreData>();
        }
        public static FirstGearGames.FPSLand.GameModes.GameModeType FirstGearGames_FPSLand_GameModes_GameModeType__FishNet_Serializing_Reader(FishNet.Serializing.Reader reader)
        {
            // The value is the declaration index: FreeForAll is 0, TeamDeathMatch 1, Domination 2
            // and CaptureTheFlag 3, so reordering the enum changes what earlier numbers decode to.
            return (FirstGearGames.FPSLand.GameModes.GameModeType)reader.ReadInt32(AutoPackType.Packed);
        }
        public static FirstGearGames.FPSLand.GameModes.GameState FirstGearGames_FPSLand_GameModes_GameState__FishNet_Serializing_Reader(FishNet.Serializing.Reader reader)
        {
            // Same index scheme as GameModeType: Lobby is 0, up through Intermission at 5.
            return (FirstGearGames.FPSLand.GameModes.GameState)reader.ReadInt32(AutoPackType.Packed);
        }
        public static FirstGearGames.FPSLand.Weapons.WeaponReserveData FirstGearGames_FPSLand_Weapons_WeaponReserveData__FishNet_Serializing_Reader(FishNet.Serializing.Reader reader)
        {
            FirstGearGames.FPSLand.Weapons.WeaponReserveData result = new FirstGearGames.FPSLand.Weapons.WeaponReserveData();
            // WeaponName reuses the WeaponNames reader, so the enum's explicit numeric values, not
            // their declaration positions, are what travel.
            result.WeaponName = FirstGearGames_FPSLand_Weapons_WeaponNames__FishNet_Serializing_Reader(reader);
            result.Quantity = reader.ReadInt32(AutoPackType.Packed);
            result.AddToInventory = reader.ReadBoolean();
            return result;
        }
        public static FirstGearGames.FPSLand.Weapons.WeaponReserveData[] FirstGearGames_FPSLand_Weapons_WeaponReserveData____FishNet_Serializing_Reader(FishNet.Serializing.Reader reader)
        {
            return reader.ReadArrayAllocated<FirstGearGames.FPSLand.Weapons.WeaponReserveData>();
        }
        public static FishNet.Managing.Timing.PreciseTick FishNet_Managing_Timing_PreciseTick__FishNet_Serializing_Reader(FishNet.Serializing.Reader reader)
        {
            FishNet.Managing.Timing.PreciseTick result = new FishNet.Managing.Timing.PreciseTick();
            // Tick is a packed unsigned 32-bit count; Percent follows as a full double with no
            // packing option.
            result.Tick = reader.ReadUInt32(AutoPackType.Packed);
            result.Percent = reader.ReadDouble();
            return result;
        }
        public static FirstGearGames.FPSLand.Characters.Motors.Motor.ReplicateData FirstGearGames_FPSLand_Characters_Motors_Motor_ReplicateData__FishNet_Serializing_Reader(FishNet.Serializing.Reader reader)
        {
            FirstGearGames.FPSLand.Characters.Motors.Motor.ReplicateData result = new FirstGearGames.FPSLand.Characters.Motors.Motor.ReplicateData();
            result.WorldDirection = reader.ReadVector3();
            result.LocalDirection = reader.ReadVector3();
            result.Rotation = reader.ReadSingle(AutoPackType.Unpacked);
            // ActionCodes goes through the one-byte reader, so all of the per-tick action flags
            // arrive in a single byte.
            result.ActionCodes = FirstGearGames_FPSLand_Characters_Motors_ActionCodes__FishNet_Serializing_Reader(reader);
            return result;
        }
        public static FirstGearGames.FPSLand.Characters.Motors.ActionCodes FirstGearGames_FPSLand_Characters_Motors_ActionCodes__FishNet_Serializing_Reader(FishNet.Serializing.Reader reader)
        {
            // The byte maps straight onto combined flags: Move | Jump | Sprint is 1 + 2 + 16 = 19.
            // Since Slide (64) is the highest flag, a byte of 128 or more sets a bit with no name.
            return (FirstGearGames.FPSLand.Characters.Motors.ActionCodes)reader.ReadByte();
        }
        public static FirstGearGames.FPSLand.Characters.Motors.Motor.ReplicateData[] FirstGearGames_FPSLand_Characters_Motors_Motor_ReplicateData____FishNet_Serializing_Reader(FishNet.Serializing.Reader reader)
        {
            return reader.ReadArrayAllocated<FirstGearGames.FPSLand.Characters.Motors.Motor.ReplicateData>();
        }
        public static FirstGearGames.FPSLand.Characters.Motors.Motor.ReconcileData FirstGearGames_FPSLand_Characters_Motors_Motor_ReconcileData__FishNet_Serializing_Reader(FishNet.Serializing.Reader reader)
        {
            FirstGearGames.FPSLand.Characters.Motors.Motor.ReconcileData result = new FirstGearGames.FPSLand.Characters.Motors.Motor.ReconcileData();
            result.Position = reader.ReadVector3();
            result.VerticalVelocity = reader.ReadSingle(AutoPackType.Unpacked);
            result.ExternalForces = reader.ReadVector3();
            // IsSliding and SlideTimer are read back to back, a bool then an unpacked float,
            // before IsCrouching.
            result.IsSliding = reader.ReadBoolean();
            result.SlideTimer = reader.ReadSingle(AutoPackType.Unpacked);
            result.IsCrouching = reader.ReadBoolean();
            return result;
        }
    }
}
