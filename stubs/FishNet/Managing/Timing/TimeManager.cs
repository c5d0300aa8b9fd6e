// Stand-in for FishNet (networking): round trip time and the PreciseTick value.
namespace FishNet.Managing.Timing
{
    /// <summary>
    /// Network timing; only the round trip time is kept.
    /// </summary>
    public sealed class TimeManager
    {
        /// <summary>
        /// Round trip time to the server in milliseconds; 0 in host mode.
        /// </summary>
        public long RoundTripTime { get; internal set; }
    }

    /// <summary>
    /// A tick and the fraction of the tick passed.
    /// </summary>
    public struct PreciseTick
    {
        /// <summary>
        /// The tick.
        /// </summary>
        public uint Tick;
        /// <summary>
        /// Fraction of the tick, 0 to 1.
        /// </summary>
        public double Percent;
    }
}
