namespace Ralmenix.Shared;

/// <summary>
/// Outcome of the startup update check. IsServerUnavailableFailure is set only when the update
/// server gave no answer; an unreadable answer leaves it false.
/// </summary>
internal sealed record WindowsForceUpdateEvaluationResult(
    bool IsCheckSuccessful,
    bool IsServerUnavailableFailure,
    bool IsForceUpdateRequired,
    string? FailureMessage,
    WindowsInstalledVersionInfo InstalledVersion,
    WindowsPublishedUpdateItem? LatestPublishedUpdate);

internal sealed record WindowsPublishedUpdateItem(string? AppVersion, int? VersionCode, bool ForceUpdate);

internal sealed record WindowsInstalledVersionInfo(string? AppVersion, int? VersionCode);
