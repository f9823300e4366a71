/*
 * The App class starts the DalraRa hub process without a window and routes events from the named
 * pipe and the raw-input scanner into one DalraRaHub. OnStartup sets up the pieces in order: the
 * config store and device id, then the pipe and the hub, then the relay runtime (built from hub
 * callbacks) and the scanner. It then starts the relay refresh and the Modbus reads without
 * awaiting them. The four nullable fields are shared between startup, the event handlers and
 * OnExit, which tears them down with bounded waits.
 */
using System.Text.Json.Serialization;
using System.Windows;
using Ralmenix.Shared;

namespace DalraRa;

public partial class App : Application
{
    /// <summary>
    /// The bound applies to each task separately, so the relay and pipe disposals together can hold
    /// up exit for about 600 ms.
    /// </summary>
    private static readonly TimeSpan ShutdownAsyncDisposeWaitTimeout = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// These stay null until OnStartup assigns them, which is why the handlers and OnExit use null
    /// checks.
    /// </summary>
    private InterAppNamedPipeService? pipe;
    private DalraRaHub? hub;
    private DalraRaRelayClientRuntime? relay;
    private RawInputScannerHost? scanner;

    /// <summary>
    /// Starts the hub: the device id and user agent of local.db, the "dalrara" pipe, the relay sockets (whose
    /// vision bridge forwards ZVision's group results), the raw-input scanner host and the
    /// one-time Modbus auto-start reads. No window is opened.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var store = new LocalAppConfigStore();
        // The id is needed before the user agent, the pipe and the hub, because all three take it.
        var deviceUuid = store.GetOrCreateUppercaseUuid("device_uuid");
        // The user agent is written at every start, as LordaDor does, so the relay and GarvaRo find the device id.
        store.SaveConfig("user_agent", ClientUserAgentProvider.Build("WINDOWS", typeof(App).Assembly.GetName().Version?.ToString() ?? "1.0.0.0", deviceUuid));

        var pipeService = new InterAppNamedPipeService(RalmenixAppIds.DalraRa, deviceUuid);
        pipe = pipeService;
        // The send delegate captures the local pipeService rather than the field, so it never sees
        // a null pipe.
        hub = new DalraRaHub(store, deviceUuid, message => pipeService.TrySendAsync(message));
        // The handler is attached before Start, so messages that arrive early are not lost.
        pipeService.MessageReceived += Pipe_MessageReceived;
        pipeService.Start();

        relay = new DalraRaRelayClientRuntime(
            hub.BuildRelayRegistration,
            hub.ResolveRelaySocketAsync,
            hub.ForwardLaserMarkedAsync,
            hub.LogNotifyAsync,
            hub.Log,
            () => store.TryGetConfig("user_agent") ?? string.Empty);
        // This call is fire-and-forget, so any exception from the refresh is not observed here.
        _ = relay.RefreshAsync(hub.ReadRelaySettings());

        // Passing the Dispatcher ties the scanner to the UI thread's dispatcher.
        scanner = new RawInputScannerHost(Dispatcher);
        scanner.ScanReceived += Scanner_ScanReceived;
        scanner.Start();

        // This call is also fire-and-forget, and OnStartup returns before the reads finish.
        _ = hub.ReadAutoStartModbusAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (scanner is not null)
        {
            // The scanner is detached and disposed synchronously, before the async disposals
            // begin.
            scanner.ScanReceived -= Scanner_ScanReceived;
            scanner.Dispose();
        }

        if (pipe is not null)
        {
            // Detaching here means pipe messages that arrive during the relay's teardown no longer
            // reach the hub.
            pipe.MessageReceived -= Pipe_MessageReceived;
        }

        // Each dispose is waited for at most 300 ms, so a stuck socket or pipe cannot hold up exit.
        WaitForShutdown(relay?.DisposeAsync().AsTask());
        // The relay is disposed before the pipe, and each wait finishes or times out before the
        // next one starts.
        WaitForShutdown(pipe?.DisposeAsync().AsTask());
        base.OnExit(e);
    }

    private static void WaitForShutdown(Task? task)
    {
        try
        {
            // A null task does nothing, and a timeout is ignored because the boolean result is
            // dropped. A faulted or cancelled task throws AggregateException, which the catch
            // swallows.
            task?.Wait(ShutdownAsyncDisposeWaitTimeout);
        }
        catch (AggregateException)
        {
        }
    }

    private void Pipe_MessageReceived(object? sender, InterAppMessageReceivedEventArgs e)
    {
        hub?.HandleMessage(e.Message);
    }

    private void Scanner_ScanReceived(object? sender, RawInputScanReceivedEventArgs e)
    {
        hub?.ForwardScan(e.Value, e.DeviceName);
    }

    private sealed partial record RelayResolvedSocketRoute(
        string NodeUrl,
        string AccessToken,
        string Mode,
        string NodeName,
        string NodeRole,
        string RequestedNodeName,
        string RequestedNodeUrl,
        string RouteStatus,
        string FallbackReason,
        string TargetNodeStatus,
        string TargetNodeCheckedAt)
    {
        /// <summary>
        /// The out parameters follow the order of the primary constructor, so a positional
        /// deconstruction maps the same way.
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

    private sealed record ConsolePipeLogEntry(
        string Category,
        string SystemMessage,
        string UserMessage
    );

    /// <summary>
    /// WindowState is kept as a string, not as the WPF enum.
    /// </summary>
    private sealed record DalraRaWindowPlacementConfig(
        double Left,
        double Top,
        double Width,
        double Height,
        string WindowState
    );

    private sealed record StartupForceUpdateDecision(
        bool ShouldBlockStartup,
        StartupUpdateHistoryItem? LatestItem,
        string? FailureReason)
    {
        /// <summary>
        /// Allow has no history item and no failure reason.
        /// </summary>
        public static StartupForceUpdateDecision Allow()
        {
            return new StartupForceUpdateDecision(false, null, null);
        }

        /// <summary>
        /// Block keeps the latest item, which may be null, and the reason defaults to null.
        /// </summary>
        public static StartupForceUpdateDecision Block(StartupUpdateHistoryItem? latestItem, string? failureReason = null)
        {
            return new StartupForceUpdateDecision(true, latestItem, failureReason);
        }
    }

    /// <summary>
    /// Items binds to the JSON key "items" and may be null. In each item, ForceUpdate and
    /// IsPublished are read through FlexibleBooleanJsonConverter instead of the default bool
    /// handling.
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
