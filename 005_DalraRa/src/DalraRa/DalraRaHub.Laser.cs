using Ralmenix.Shared;

namespace DalraRa;

internal sealed partial class DalraRaHub
{
    private DalraRaLaserHub? laserHub;

    /// <summary>
    /// The laser methods of SytaVex and GarvaRo go to the laser hub, made at the first of them.
    /// </summary>
    partial void HandleOtherBridgeCall(InterAppMessage request, InterAppBridgeCallPayload call)
    {
        if (call.Method is "laserConn" or "laserData" or "laserDis" or "laserForceDis" or "laserRuntimeContext" ||
            call.Method.StartsWith("autonicsLaser", StringComparison.Ordinal))
        {
            _ = LazyInitializer.EnsureInitialized(ref laserHub, () => new DalraRaLaserHub(store, deviceUuid, send)).HandleBridgeCallAsync(request, call);
        }
    }
}
