// Stand-in for FishNet (networking): the interface of client-side prediction data.
namespace FishNet.Object.Prediction
{
    /// <summary>
    /// State sent by the server to correct the owner, stamped with a tick.
    /// </summary>
    public interface IReconcileData
    {
    }
}
