namespace DalraRa;

/// <summary>
/// One DS command: the bare text, the STX/ETX frame sent to the laser, a printable form and the
/// object names bound in order.
/// </summary>
internal sealed record LaserDsCommandBuildResult(
    string CommandText,
    string FrameText,
    string DisplayText,
    string[] ObjectBindings)
{
    public static LaserDsCommandBuildResult Empty { get; } = new(string.Empty, string.Empty, string.Empty, Array.Empty<string>());
}

internal sealed record LaserOwnershipDecision(
    bool IsAllowed,
    bool AcquiredNew,
    string ErrorCode,
    string Message,
    string OwnerAppId)
{
    public static LaserOwnershipDecision Allow(bool acquiredNew, string ownerAppId)
    {
        return new LaserOwnershipDecision(true, acquiredNew, string.Empty, string.Empty, ownerAppId);
    }

    public static LaserOwnershipDecision Deny(string errorCode, string message, string ownerAppId)
    {
        return new LaserOwnershipDecision(false, false, errorCode, message, ownerAppId);
    }
}

/// <summary>
/// OwnerAppId is the owner before the release when allowed, the current owner when denied.
/// </summary>
internal sealed record LaserForceReleaseDecision(
    bool IsAllowed,
    string OwnerAppId,
    string Message)
{
    public static LaserForceReleaseDecision Allow(string previousOwnerAppId)
    {
        return new LaserForceReleaseDecision(true, previousOwnerAppId, string.Empty);
    }

    public static LaserForceReleaseDecision Deny(string ownerAppId, string message)
    {
        return new LaserForceReleaseDecision(false, ownerAppId, message);
    }
}

/// <summary>
/// One row of laser_runtime_session, in its column order.
/// </summary>
internal sealed record LaserReadyRuntimeContext(
    long SessionId,
    string RouteKey,
    string TargetTransport,
    string TargetClientKey,
    string TransportDetail,
    string SerialHead,
    int StartNo,
    int NextStartNo,
    int Digits,
    int CreateCount,
    string ObjName,
    string[] ObjNames,
    string[] ResolvedObjectNames,
    string FileName,
    string Status,
    string LastMarkingMode,
    string ConnectedState,
    string LastStatusCode,
    long LastBatchId,
    string[] LastMarkedSerialValues,
    string ReadyAtUtc,
    string UpdatedAtUtc);

internal sealed record LaserRuntimeBatchRecord(
    long BatchId,
    long SessionId,
    int BatchStartNo,
    int BatchEndNo,
    int ItemCount,
    string MarkingMode,
    string Status,
    string StartedAt,
    string UpdatedAt);

internal sealed record LaserBatchStopResult(long BatchId, int StoppedItemCount, bool HasItems);

internal sealed record LaserPendingCleanupResult(int DeletedItems, int DeletedBatches);

/// <summary>
/// The route columns of laser_runtime_session: which app call route reached the laser and over
/// which transport ("ip:port" or the COM port in TransportDetail).
/// </summary>
internal sealed record LaserTransportRouteResolution(
    string RouteKey,
    string TargetTransport,
    string TargetClientKey,
    string TransportDetail);
