// Stand-in for FishNet (networking): pack types and the per-type reader/writer slots the generated serializers fill.
using System;

namespace FishNet.Serializing
{
    /// <summary>
    /// How a whole number is written: full width, or as a variable-length packed value.
    /// </summary>
    public enum AutoPackType : byte
    {
        Unpacked = 0,
        Packed = 1
    }

    /// <summary>
    /// The writer of T, set by the generated serializers (built-in types are set by Writer).
    /// </summary>
    public static class GenericWriter<T>
    {
        /// <summary>
        /// Writes a T.
        /// </summary>
        public static Action<Writer, T> Write { get; set; }
    }

    /// <summary>
    /// The reader of T, set by the generated serializers (built-in types are set by Reader).
    /// </summary>
    public static class GenericReader<T>
    {
        /// <summary>
        /// Reads a T.
        /// </summary>
        public static Func<Reader, T> Read { get; set; }
    }
}

namespace FishNet.Serializing.Helping
{
    /// <summary>
    /// Equality tests of T, set by the generated comparers.
    /// </summary>
    public static class GeneratedComparer<T>
    {
        /// <summary>
        /// True when two values are equal.
        /// </summary>
        public static Func<T, T, bool> Compare { get; set; }
        /// <summary>
        /// True when a value counts as default.
        /// </summary>
        public static Func<T, bool> IsDefault { get; set; }
    }
}
