/*
 * Decides which app may drive a shared laser controller, keeping one owner id and the message id
 * of that owner's latest request under a single lock. TryAcquire gives ownership to the first
 * caller and then rejects other apps. It rejects every caller while a forced release runs, and
 * rejects the owner's next laserData while an earlier one awaits completion. After a laserData
 * request is sent, MarkDirectDataPending records it, and TryRouteAsyncResult sends each
 * asynchronous result back to the owner, clearing that pending state when the result counts as
 * completion. TryReserveForceRelease and CompleteForceRelease bracket a forced disconnect, and the
 * Release and Clear methods undo ownership or pending state when requests end or fail.
 */
using System.Text.Json;
using Ralmenix.Shared;

namespace DalraRa;

/// <summary>
/// Tracks the single app-level owner of the shared inter-app laser controller.
/// </summary>
internal sealed class DalraRaLaserControlOwnership
{
    /// <summary>
    /// Guards every field below; each public method takes this lock except
    /// ReleaseFailedAcquisition, which goes through Release.
    /// </summary>
    private readonly object       syncRoot = new();
    /// <summary>
    /// Normalized id of the current owner; empty means the laser is free.
    /// </summary>
    private string                ownerAppId = string.Empty;
    private string                lastRequestMessageId = string.Empty;
    /// <summary>
    /// Set only by MarkDirectDataPending and reset together with pendingValue and
    /// awaitingDirectCompletion by ClearPendingState.
    /// </summary>
    private string                pendingRequestMessageId = string.Empty;
    private string                pendingValue = string.Empty;
    /// <summary>
    /// True from MarkDirectDataPending until a completion result, a failed-send clear, a release or
    /// a force release; while true the owner's laserData requests are denied.
    /// </summary>
    private bool                  awaitingDirectCompletion;
    /// <summary>
    /// Set by TryReserveForceRelease and cleared only by CompleteForceRelease; while set, every
    /// acquire and any second reservation are denied.
    /// </summary>
    private bool                  forceReleaseInProgress;

    /// <summary>
    /// Returns Allow(true) when the caller has just become owner, so ReleaseFailedAcquisition can
    /// undo it, and Allow(false) for a further request from the existing owner.
    /// </summary>
    public LaserOwnershipDecision TryAcquire(string sourceAppId, string method, string requestMessageId)
    {
        var normalizedSourceAppId = NormalizeAppId(sourceAppId);

        lock (syncRoot)
        {
            if (forceReleaseInProgress)
            {
                return LaserOwnershipDecision.Deny(
                    "LASER_FORCE_DISCONNECT_IN_PROGRESS",
                    "레이저 연결 강제 해제를 처리 중입니다.",
                    ownerAppId);
            }
            // Empty owner means the caller takes ownership; a null or blank sourceAppId becomes
            // owner "unknown".
            if (string.IsNullOrWhiteSpace(ownerAppId))
            {
                ownerAppId = normalizedSourceAppId;
                lastRequestMessageId = requestMessageId;
                return LaserOwnershipDecision.Allow(true, ownerAppId);
            }

            if (!string.Equals(ownerAppId, normalizedSourceAppId, StringComparison.OrdinalIgnoreCase))
            {
                return LaserOwnershipDecision.Deny(
                    BuildInUseErrorCode(ownerAppId),
                    $"레이저는 현재 {ownerAppId}에서 사용 중입니다.",
                    ownerAppId);
            }

            // Only laserData is held back, so other methods from the owner still pass while data
            // is pending.
            if (string.Equals(method, "laserData", StringComparison.Ordinal) && awaitingDirectCompletion)
            {
                return LaserOwnershipDecision.Deny(
                    "LASER_REQUEST_PENDING",
                    $"이전 레이저 요청의 MS:OK를 기다리고 있습니다. VALUE={pendingValue}",
                    ownerAppId);
            }

            lastRequestMessageId = requestMessageId;
            return LaserOwnershipDecision.Allow(false, ownerAppId);
        }
    }

    public void MarkDirectDataPending(string sourceAppId, string requestMessageId, string value)
    {
        lock (syncRoot)
        {
            if (!string.Equals(ownerAppId, NormalizeAppId(sourceAppId), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            awaitingDirectCompletion = true;
            pendingRequestMessageId = requestMessageId;
            pendingValue = value;
            lastRequestMessageId = requestMessageId;
        }
    }

    /// <summary>
    /// Both out values are assigned before any check, so even on false the caller receives the
    /// current owner and reply id.
    /// </summary>
    public bool TryRouteAsyncResult(InterAppBridgeResultPayload payload, out string targetAppId, out string replyToMessageId)
    {
        lock (syncRoot)
        {
            targetAppId = ownerAppId;
            // A laserData result replies to the pending data request if one is recorded; every
            // other result replies to the owner's latest request.
            replyToMessageId = string.Equals(payload.Method, "laserData", StringComparison.Ordinal) &&
                               !string.IsNullOrWhiteSpace(pendingRequestMessageId)
                ? pendingRequestMessageId
                : lastRequestMessageId;

            // With no owner, or a method outside the laser set, the result is not routed.
            if (string.IsNullOrWhiteSpace(targetAppId) || !IsLaserMethod(payload.Method))
            {
                return false;
            }

            if (string.Equals(payload.Method, "laserData", StringComparison.Ordinal) &&
                awaitingDirectCompletion &&
                IsDirectCompletionResult(payload))
            {
                ClearPendingState();
            }

            return true;
        }
    }

    /// <summary>
    /// Ignored unless the caller is the current owner, so one app cannot free another app's hold.
    /// </summary>
    public void Release(string sourceAppId)
    {
        lock (syncRoot)
        {
            if (!string.Equals(ownerAppId, NormalizeAppId(sourceAppId), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ownerAppId = string.Empty;
            lastRequestMessageId = string.Empty;
            ClearPendingState();
        }
    }

    /// <summary>
    /// Allowed when the laser is free or held by the target. Ownership is cleared at once, and the
    /// flag blocks new acquires until CompleteForceRelease. The previous owner, which may be empty,
    /// is returned.
    /// </summary>
    public LaserForceReleaseDecision TryReserveForceRelease(string targetAppId)
    {
        var normalizedTargetAppId = NormalizeAppId(targetAppId);

        lock (syncRoot)
        {
            if (forceReleaseInProgress)
            {
                return LaserForceReleaseDecision.Deny(ownerAppId, "레이저 연결 강제 해제를 이미 처리 중입니다.");
            }

            if (!string.IsNullOrWhiteSpace(ownerAppId) &&
                !string.Equals(ownerAppId, normalizedTargetAppId, StringComparison.OrdinalIgnoreCase))
            {
                return LaserForceReleaseDecision.Deny(
                    ownerAppId,
                    $"레이저는 현재 {ownerAppId}에서 사용 중이므로 {normalizedTargetAppId} 강제 해제를 실행할 수 없습니다.");
            }

            var previousOwner = ownerAppId;
            forceReleaseInProgress = true;
            ownerAppId = string.Empty;
            lastRequestMessageId = string.Empty;
            ClearPendingState();
            return LaserForceReleaseDecision.Allow(previousOwner);
        }
    }

    public void CompleteForceRelease()
    {
        lock (syncRoot)
        {
            // Resets to the empty state before dropping the flag, so the next acquire starts with
            // no stale request ids.
            ownerAppId = string.Empty;
            lastRequestMessageId = string.Empty;
            ClearPendingState();
            forceReleaseInProgress = false;
        }
    }

    /// <summary>
    /// acquiredNew is the first flag from TryAcquire's Allow; only a fresh acquisition is released,
    /// and earlier ownership is left in place.
    /// </summary>
    public void ReleaseFailedAcquisition(string sourceAppId, bool acquiredNew)
    {
        if (acquiredNew)
        {
            Release(sourceAppId);
        }
    }

    public void ClearFailedDirectData(string sourceAppId, string requestMessageId)
    {
        lock (syncRoot)
        {
            // Clears only when the failed request is the one recorded as pending, so a newer
            // pending request is kept.
            if (!string.Equals(ownerAppId, NormalizeAppId(sourceAppId), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(pendingRequestMessageId, requestMessageId, StringComparison.Ordinal))
            {
                return;
            }

            ClearPendingState();
        }
    }

    public void ClearPendingForOwner(string sourceAppId)
    {
        lock (syncRoot)
        {
            if (string.Equals(ownerAppId, NormalizeAppId(sourceAppId), StringComparison.OrdinalIgnoreCase))
            {
                ClearPendingState();
            }
        }
    }

    /// <summary>
    /// Any failed result ends the wait. Otherwise a JSON payload completes it through callbackType
    /// inputLaser or deviceStatus MS:OK. With no payload, or JSON that cannot be parsed, the
    /// Message text MS:OK decides.
    /// </summary>
    private static bool IsDirectCompletionResult(InterAppBridgeResultPayload payload)
    {
        if (!payload.Success)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(payload.PayloadJson))
        {
            return string.Equals(payload.Message, "MS:OK", StringComparison.OrdinalIgnoreCase);
        }

        try
        {
            using var document = JsonDocument.Parse(payload.PayloadJson);
            var root = document.RootElement;

            if (root.TryGetProperty("callbackType", out var callbackTypeElement) &&
                string.Equals(callbackTypeElement.GetString(), "inputLaser", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return root.TryGetProperty("deviceStatus", out var deviceStatusElement) &&
                   string.Equals(deviceStatusElement.GetString(), "MS:OK", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(payload.Message, "MS:OK", StringComparison.OrdinalIgnoreCase);
        }
    }

    private static bool IsLaserMethod(string method)
    {
        // Exact names, plus any method that starts with autonicsLaser.
        return string.Equals(method, "laserConn", StringComparison.Ordinal) ||
               string.Equals(method, "laserData", StringComparison.Ordinal) ||
               string.Equals(method, "laserDis", StringComparison.Ordinal) ||
               method.StartsWith("autonicsLaser", StringComparison.Ordinal);
    }

    private static string NormalizeAppId(string appId)
    {
        // Example: " App-A " becomes "app-a", while null, empty or blank ids all become "unknown"
        // and so share one identity.
        return string.IsNullOrWhiteSpace(appId) ? "unknown" : appId.Trim().ToLowerInvariant();
    }

    private static string BuildInUseErrorCode(string ownerAppId)
    {
        // Example: owner "app-a" gives LASER_IN_USE_BY_APP_A.
        return $"LASER_IN_USE_BY_{ownerAppId.Replace('-', '_').ToUpperInvariant()}";
    }

    private void ClearPendingState()
    {
        // Leaves ownerAppId and lastRequestMessageId untouched, so ownership survives a cleared
        // pending request.
        awaitingDirectCompletion = false;
        pendingRequestMessageId = string.Empty;
        pendingValue = string.Empty;
    }
}
