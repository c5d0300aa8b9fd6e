/*
 * Registers writer delegates with FishNet's GenericWriter for the game's enums, structs and
 * arrays, and defines the extension methods that serialize each of them field by field.
 * InitializeOnce runs at load and maps each type to its Write method, routing array types to
 * Writer.WriteArray. Enums are written as packed Int32, except ActionCodes, which is a single
 * byte. Struct writers emit their fields in a fixed order, which whatever reads the data has to
 * follow exactly.
 */
using FirstGearGames.FPSLand.Characters.Motors;
using FirstGearGames.FPSLand.GameModes;
using FirstGearGames.FPSLand.Weapons;
using FishNet.Managing.Timing;
using UnityEngine;


namespace FishNet.Serializing.Generated
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public static class GeneratedWriters___Internal
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod()]
        private static void InitializeOnce()
        {
            GenericWriter<WeaponNames>.Write = (w,v)=> { w.WriteWeaponNames(v); };
            GenericWriter<WeaponNames[]>.Write = (w, v) => { w.WriteArray(v); };      
            GenericWriter<string[]>.Write = (w, v) => { w.WriteArray(v); };      
            GenericWriter<TeamType>.Write = (w,v)=> { w.WriteTeamType(v); };
            GenericWriter<PlayerScoreData>.Write = (w,v)=> { w.WritePlayerScoreData(v); };
            GenericWriter<PlayerScoreData[]>.Write = (w, v) => { w.WriteArray(v); };      
            GenericWriter<GameModeType>.Write = (w,v)=> { w.WriteGameModeType(v); };
            GenericWriter<GameState>.Write = (w,v)=> { w.WriteGameState(v); };
            GenericWriter<WeaponReserveData>.Write = (w,v)=> { w.WriteWeaponReserveData(v); };
            GenericWriter<WeaponReserveData[]>.Write = (w, v) => { w.WriteArray(v); };      
            GenericWriter<PreciseTick>.Write = (w,v)=> { w.WritePreciseTick(v); };
            GenericWriter<Motor.ReplicateData>.Write = (w,v)=> { w.WriteReplicateData(v); };
            GenericWriter<ActionCodes>.Write = (w,v)=> { w.WriteActionCodes(v); };
            GenericWriter<Motor.ReplicateData[]>.Write = (w, v) => { w.WriteArray(v); };      
            GenericWriter<Motor.ReconcileData>.Write = (w,v)=> { w.WriteReconcileData(v); };
        }

        public static void WriteWeaponNames(this Writer writer, WeaponNames value)
        {
            // The enum is sent as its underlying int value, packed rather than as a fixed-width
            // Int32.
            writer.WriteInt32((int)value, AutoPackType.Packed);
        }

        /// <summary>
        /// These array helpers use the same WriteArray path that InitializeOnce registers for the
        /// matching array type.
        /// </summary>
        public static void WriteWeaponNamesArray(this Writer writer, WeaponNames[] value)
        {
            writer.WriteArray<WeaponNames>(value);
        }

        public static void WriteStringArray(this Writer writer, string[] value)
        {
            writer.WriteArray<string>(value);
        }
        
        public static void WriteTeamType(this Writer writer, TeamType value)
        {
            writer.WriteInt32((int)value, AutoPackType.Packed);
        }        
        
        /// <summary>
        /// Writes fourteen fields in this order: counters as packed Int32, the two damage totals as
        /// unpacked floats, lastUpdateTime as a packed Int64, and team through WriteTeamType.
        /// </summary>
        public static void WritePlayerScoreData(this Writer writer, PlayerScoreData value)
        {
            writer.WriteInt32(value.playerId, AutoPackType.Packed);
            writer.WriteString(value.playerName);
            writer.WriteTeamType(value.team);
            writer.WriteBoolean(value.isBot);
            writer.WriteInt32(value.kills, AutoPackType.Packed);
            writer.WriteInt32(value.deaths, AutoPackType.Packed);
            writer.WriteInt32(value.assists, AutoPackType.Packed);
            writer.WriteInt32(value.score, AutoPackType.Packed);
            writer.WriteInt32(value.headshots, AutoPackType.Packed);
            writer.WriteSingle(value.damageDealt, AutoPackType.Unpacked);
            writer.WriteSingle(value.damageTaken, AutoPackType.Unpacked);
            writer.WriteInt32(value.currentStreak, AutoPackType.Packed);
            writer.WriteInt32(value.bestStreak, AutoPackType.Packed);
            writer.WriteInt64(value.lastUpdateTime, AutoPackType.Packed);
        }        

        public static void WritePlayerScoreDataArray(this Writer writer, PlayerScoreData[] value)
        {
            writer.WriteArray<PlayerScoreData>(value);
        }
        
        public static void WriteGameModeType(this Writer writer, GameModeType value)
        {
            writer.WriteInt32((int)value, AutoPackType.Packed);
        }
        
        public static void WriteGameState(this Writer writer, GameState value)
        {
            writer.WriteInt32((int)value, AutoPackType.Packed);
        }        
        
        /// <summary>
        /// The weapon name goes through WriteWeaponNames, so it is encoded the same way as a
        /// standalone WeaponNames value.
        /// </summary>
        public static void WriteWeaponReserveData(this Writer writer, WeaponReserveData value)
        {
            writer.WriteWeaponNames(value.WeaponName);
            writer.WriteInt32(value.Quantity, AutoPackType.Packed);
            writer.WriteBoolean(value.AddToInventory);
        }        

        public static void WriteWeaponReserveDataArray(this Writer writer, WeaponReserveData[] value)
        {
            writer.WriteArray<WeaponReserveData>(value);
        }
        
        public static void WritePreciseTick(this Writer writer, PreciseTick value)
        {
            // The tick is packed, but Percent is written as a double with no packing option, so
            // every PreciseTick ends with a full double.
            writer.WriteUInt32(value.Tick, AutoPackType.Packed);
            writer.WriteDouble(value.Percent);
        }
        
        /// <summary>
        /// Sends the same four fields that CompareMotorReplicateData checks, in the order world
        /// direction, local direction, rotation, action codes.
        /// </summary>
        public static void WriteReplicateData(this Writer writer, Motor.ReplicateData value)
        {
            writer.WriteVector3(value.WorldDirection);
            writer.WriteVector3(value.LocalDirection);
            writer.WriteSingle(value.Rotation, AutoPackType.Unpacked);
            writer.WriteActionCodes(value.ActionCodes);
        }
        
        public static void WriteActionCodes(this Writer writer, ActionCodes value)
        {
            // The cast keeps only the low eight bits of ActionCodes, so a single byte is written.
            writer.WriteByte((byte)value);
        }        

        public static void WriteReplicateDataArray(this Writer writer, Motor.ReplicateData[] value)
        {
            writer.WriteArray<Motor.ReplicateData>(value);
        }
        
        /// <summary>
        /// Writes six fields in a fixed order: position, vertical velocity, external forces, the
        /// slide flag, the slide timer and the crouch flag, with the floats unpacked.
        /// </summary>
        public static void WriteReconcileData(this Writer writer, Motor.ReconcileData value)
        {
            writer.WriteVector3(value.Position);
            writer.WriteSingle(value.VerticalVelocity, AutoPackType.Unpacked);
            writer.WriteVector3(value.ExternalForces);
            writer.WriteBoolean(value.IsSliding);
            writer.WriteSingle(value.SlideTimer, AutoPackType.Unpacked);
            writer.WriteBoolean(value.IsCrouching);
        }        
        
    }
}
