/*
 * Checks that the generated serializers round-trip the game's network types. The constructor
 * resets the World before each test, because xUnit creates a new instance for every test. The
 * values are written to one Writer and read back from one Reader in the same order, since reads
 * must follow the order of the writes. Score arrays, motor input and weapon reserve data are
 * compared field by field, through JSON, tuples and the generated comparer.
 */
using System.Linq;
using FirstGearGames.FPSLand.Characters.Motors;
using FirstGearGames.FPSLand.GameModes;
using FirstGearGames.FPSLand.Weapons;
using FishNet.Serializing;
using FishNet.Serializing.Helping;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// J43: the generated serializers register at start and round-trip the game's types.
    /// </summary>
    public class SerializationTests
    {
        public SerializationTests()
        {
            World.Fresh();
        }

        [Fact]
        public void GeneratedSerializersRoundTripGameTypes()
        {
            var scores = new[]
            {
                new PlayerScoreData(3, "Ann", TeamType.Blue, true)
                {
                    kills = 5, deaths = 2, assists = 3, score = 7, headshots = 1, damageDealt = 40.5f, damageTaken = 12.25f,
                    currentStreak = 4, bestStreak = 6,
                },
                new PlayerScoreData(-1, null, TeamType.None, false),
            };
            var input = new Motor.ReplicateData { WorldDirection = new Vector3(1f, 0f, -1f), LocalDirection = Vector3.forward, Rotation = 90.5f, ActionCodes = (ActionCodes)3 };
            var reserve = new WeaponReserveData(WeaponNames.AK47, 120, true);

            var writer = new Writer();
            writer.Write(scores);
            writer.Write(input);
            writer.Write(reserve);
            // The reader wraps the writer's buffer and reads the scores, the input and the reserve
            // back in the order they were written.
            var reader = new Reader(writer.GetArraySegment());

            PlayerScoreData[] readScores = reader.Read<PlayerScoreData[]>();
            // PlayerScoreData's Equals compares playerId only; its fields (all public) are compared here.
            Assert.Equal(scores.Select(s => JsonUtility.ToJson(s)), readScores.Select(s => JsonUtility.ToJson(s)));
            // A null name must stay null after the round trip, and must not come back as an empty
            // string.
            Assert.Null(readScores[1].playerName);
            // The generated comparer checks every field of the motor input read back.
            Assert.True(GeneratedComparer<Motor.ReplicateData>.Compare(input, reader.Read<Motor.ReplicateData>()));
            WeaponReserveData readReserve = reader.Read<WeaponReserveData>();
            Assert.Equal((WeaponNames.AK47, 120, true), (readReserve.WeaponName, readReserve.Quantity, readReserve.AddToInventory));
        }

        [Fact]
        public void Vector3ComparerUsesApproximateEquality()
        {
            // A difference of 0.000001 counts as equal, while 0.1 does not.
            Assert.True(GeneratedComparer<Vector3>.Compare(new Vector3(1, 2, 3), new Vector3(1, 2, 3.000001f)));
            Assert.False(GeneratedComparer<Vector3>.Compare(new Vector3(1, 2, 3), new Vector3(1, 2, 3.1f)));
        }
    }
}
