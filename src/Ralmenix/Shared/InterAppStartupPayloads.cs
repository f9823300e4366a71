/*
 * Immutable message records for inter-app signalling: a startup announcement, prepare and focus
 * requests, and a prepare result that may carry startup context. Each static Create factory stamps
 * the current time string from KstTime.NowIsoString, so callers supply only identity and outcome
 * data.
 */
namespace Ralmenix.Shared;

internal sealed record InterAppStartupPayload(
    string AppId,
    int ProcessId,
    string StartedAtUtc)
{
    public static InterAppStartupPayload Create(string appId)
    {
        // Environment.ProcessId is the current process's id, so the payload names the process that
        // sent it.
        return new InterAppStartupPayload(appId, Environment.ProcessId, KstTime.NowIsoString());
    }
}

internal sealed record InterAppPrepareRequestPayload(
    string RequestedByAppId,
    string RequestedAtUtc)
{
    public static InterAppPrepareRequestPayload Create(string requestedByAppId)
    {
        return new InterAppPrepareRequestPayload(requestedByAppId, KstTime.NowIsoString());
    }
}

internal sealed record InterAppFocusRequestPayload(
    string RequestedByAppId,
    string RequestedAtUtc)
{
    public static InterAppFocusRequestPayload Create(string requestedByAppId)
    {
        return new InterAppFocusRequestPayload(requestedByAppId, KstTime.NowIsoString());
    }
}

internal sealed record InterAppPrepareResultPayload(
    string ResponderAppId,
    bool Success,
    string Message,
    string RespondedAtUtc,
    InterAppPrepareStartupContextPayload? StartupContext)
{
    /// <summary>
    /// startupContext defaults to null, so callers may omit it.
    /// </summary>
    public static InterAppPrepareResultPayload Create(string responderAppId, bool success, string message, InterAppPrepareStartupContextPayload? startupContext = null)
    {
        return new InterAppPrepareResultPayload(responderAppId, success, message, KstTime.NowIsoString(), startupContext);
    }
}

internal sealed record InterAppPrepareStartupContextPayload(
    string SiteServerUrl,
    string WebMode,
    bool IsDeveloperDevice)
{
    /// <summary>
    /// Null inputs become empty strings and surrounding whitespace is trimmed; webMode is also
    /// upper-cased with invariant culture, so " dev " becomes "DEV".
    /// </summary>
    public static InterAppPrepareStartupContextPayload Create(string? siteServerUrl, string? webMode, bool isDeveloperDevice)
    {
        return new InterAppPrepareStartupContextPayload(
            (siteServerUrl ?? string.Empty).Trim(),
            (webMode ?? string.Empty).Trim().ToUpperInvariant(),
            isDeveloperDevice);
    }
}
