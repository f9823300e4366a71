using System.Text.Json.Serialization;
using System.Windows;
using Ralmenix.Shared;

namespace DalraRa;

public partial class App : Application
{
    private sealed partial record RelayResolvedSocketRoute
    {
        /// <summary>
        /// Lets callers unpack a resolved route positionally; the out parameters follow the order
        /// NodeUrl through TargetNodeCheckedAt, so reordering them silently swaps values at every
        /// deconstructing call site.
        /// </summary>
        public void Deconstruct(
            out string NodeUrl,
            out string AccessToken,
            out string Mode,
            out string NodeName,
            out string NodeRole,
            out string RequestedNodeName,
            out string RequestedNodeUrl,
            out string RouteStatus,
            out string FallbackReason,
            out string TargetNodeStatus,
            out string TargetNodeCheckedAt)
        {
            NodeUrl = this.NodeUrl;
            AccessToken = this.AccessToken;
            Mode = this.Mode;
            NodeName = this.NodeName;
            NodeRole = this.NodeRole;
            RequestedNodeName = this.RequestedNodeName;
            RequestedNodeUrl = this.RequestedNodeUrl;
            RouteStatus = this.RouteStatus;
            FallbackReason = this.FallbackReason;
            TargetNodeStatus = this.TargetNodeStatus;
            TargetNodeCheckedAt = this.TargetNodeCheckedAt;
        }
    }

    /// <summary>
    /// One console pipe log line, keeping the system-facing and user-facing text apart.
    /// </summary>
    private sealed record ConsolePipeLogEntry(
        string Category,
        string SystemMessage,
        string UserMessage
    );

    /// <summary>
    /// Saved main-window bounds; WindowState is held as its name string rather than the enum.
    /// </summary>
    private sealed record DalraRaWindowPlacementConfig(
        double Left,
        double Top,
        double Width,
        double Height,
        string WindowState
    );

    /// <summary>
    /// Result of the startup forced-update check; build it through Allow or Block so
    /// ShouldBlockStartup always agrees with the other fields.
    /// </summary>
    private sealed record StartupForceUpdateDecision(
        bool ShouldBlockStartup,
        StartupUpdateHistoryItem? LatestItem,
        string? FailureReason)
    {
        /// <summary>
        /// Allow carries no item and no reason, so both are null whenever startup is not blocked.
        /// </summary>
        public static StartupForceUpdateDecision Allow()
        {
            return new StartupForceUpdateDecision(false, null, null);
        }

        /// <summary>
        /// Block may carry a null item when the history could not be read, with failureReason
        /// explaining why.
        /// </summary>
        public static StartupForceUpdateDecision Block(StartupUpdateHistoryItem? latestItem, string? failureReason = null)
        {
            return new StartupForceUpdateDecision(true, latestItem, failureReason);
        }
    }

    /// <summary>
    /// Response of the update history endpoint; Items is null when the JSON has no "items" array,
    /// so callers must handle null as well as empty.
    /// </summary>
    private sealed record StartupUpdateHistoryApiResponse(
        string? Result,
        [property: JsonPropertyName("items")] StartupUpdateHistoryItem[]? Items
    );

    private sealed partial record StartupUpdateHistoryItem(
        int Id,
        string? Platform,
        [property: JsonPropertyName("install_line")] string? InstallLine,
        [property: JsonPropertyName("app_version")] string? AppVersion,
        [property: JsonPropertyName("version_code")] int? VersionCode,
        [property: JsonPropertyName("update_type")] string? UpdateType,
        string? Title,
        string? Content,
        [property: JsonPropertyName("download_url")] string? DownloadUrl,
        [property: JsonPropertyName("force_update")] [property: JsonConverter(typeof(FlexibleBooleanJsonConverter))] bool ForceUpdate,
        [property: JsonPropertyName("sitecode")] string? Sitecode,
        [property: JsonPropertyName("rollout_mode")] string? RolloutMode,
        [property: JsonPropertyName("rollout_percent")] int? RolloutPercent,
        [property: JsonPropertyName("is_published")] [property: JsonConverter(typeof(FlexibleBooleanJsonConverter))] bool IsPublished,
        [property: JsonPropertyName("published_at")] string? PublishedAt,
        [property: JsonPropertyName("created_at")] string? CreatedAt,
        [property: JsonPropertyName("updated_at")] string? UpdatedAt
    );
}
