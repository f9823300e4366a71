namespace Ralmenix.Shared;

internal static class ApiRouteCatalog
{
    /// <summary>
    /// Root constants carry no trailing slash, while the full paths below end with one, so
    /// appending a segment to a root needs its own separator.
    /// </summary>
    public const string AdminRoot = "/api/admin";
    public const string AuthRoot = "/api/auth";
    public const string ClientRoot = "/api/client";
    public const string MessageRoot = "/api/message";
    public const string RelayRoot = "/api/relay";
    /// <summary>
    /// Unlike the other roots, this one does not start with "/api".
    /// </summary>
    public const string ClientRelayRoot = "/relay/client";

    /// <summary>
    /// Every full path ends with "/", so a caller that adds a trailing slash would produce a
    /// doubled separator.
    /// </summary>
    public const string RelayConnectResolvePath = "/api/relay/connect-resolve/";
    public const string RelaySendPath = "/api/relay/send/";
    public const string RelayLaserMarkedPath = "/api/relay/laser-marked/";
    public const string RelayScannedSerialPath = "/api/relay/scanned-serial/";
    public const string RelayClientSessionsPath = "/api/relay/client-sessions/";

    public const string ClientRegisterPath = "/api/client/register/";
    public const string ClientBootstrapPath = "/api/client/bootstrap/";
    public const string ClientSettingsPath = "/api/client/settings/";
    public const string ClientSiteValuesPath = "/api/client/site-values/";
    public const string ClientHidDeviceRulesPath = "/api/client/hid-device-rules/";
    public const string ClientHeartbeatPath = "/api/client/heartbeat/";
    public const string ClientLogsPath = "/api/client/client-logs/";
    public const string ClientUpdateHistoryPath = "/api/client/update-history/";
    public const string ClientEnvironmentSettingsPath = "/api/client/environment-settings/";

    /// <summary>
    /// These three share the "mes-mappings" segment and differ only in the final action name.
    /// </summary>
    public const string ClientMesMappingGeneratePath = "/api/client/mes-mappings/generate/";
    public const string ClientMesMappingSavePath = "/api/client/mes-mappings/save/";
    public const string ClientMesMappingDeletePath = "/api/client/mes-mappings/delete/";

    /// <summary>
    /// Each feature sync path below is this root plus a feature segment plus a trailing "/"; a new
    /// feature path should keep that shape.
    /// </summary>
    public const string ClientFeatureSettingsRoot = "/api/client/feature-settings";
    public const string LabelPrinterFeatureSyncPath = "/api/client/feature-settings/label-printer/";
    public const string TcpClientFeatureSyncPath = "/api/client/feature-settings/tcp-client/";
    /// <summary>
    /// The segment here is "modbus-tcp-client", which is longer than the constant's name suggests.
    /// </summary>
    public const string ModbusClientFeatureSyncPath = "/api/client/feature-settings/modbus-tcp-client/";
    public const string SerialFeatureSyncPath = "/api/client/feature-settings/serial/";
    public const string WebSocketFeatureSyncPath = "/api/client/feature-settings/websocket-client/";
    public const string AppCallRouteFeatureSyncPath = "/api/client/feature-settings/app-call-routes/";
    public const string ServiceAutoStartFeatureSyncPath = "/api/client/feature-settings/service-auto-start/";
}
