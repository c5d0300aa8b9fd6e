// Stand-in for FishNet (networking): the interfaces of client-side prediction data.
namespace FishNet.Object.Prediction
{
    /// <summary>
    /// Input data replicated from the owner to the server, stamped with a tick.
    /// </summary>
    public interface IReplicateData
    {
        /// <summary>
        /// Tick of the data.
        /// </summary>
        uint GetTick();
        /// <summary>
        /// Sets the tick of the data.
        /// </summary>
        void SetTick(uint value);
        /// <summary>
        /// Releases what the data holds.
        /// </summary>
        void Dispose();
    }

    /// <summary>
    /// State sent by the server to correct the owner, stamped with a tick.
    /// </summary>
    public interface IReconcileData
    {
        /// <summary>
        /// Tick of the data.
        /// </summary>
        uint GetTick();
        /// <summary>
        /// Sets the tick of the data.
        /// </summary>
        void SetTick(uint value);
        /// <summary>
        /// Releases what the data holds.
        /// </summary>
        void Dispose();
    }
}
