// Stand-in for FishNet (networking): logging levels named by [Client(Logging = ...)].
namespace FishNet.Managing.Logging
{
    /// <summary>
    /// How much is logged.
    /// </summary>
    public enum LoggingType : byte
    {
        Off = 0,
        Warning = 2
    }
}
