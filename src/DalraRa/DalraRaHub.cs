using System.Diagnostics;
using System.Text.Json;
using Ralmenix.Shared;

namespace DalraRa;

/// <summary>
/// The hub work of DalraRa without WPF: answers the pipe messages of the other apps, feeds the
/// relay runtime from local.db, routes scanner input and runs the Modbus auto-start reads.
/// </summary>
internal sealed class DalraRaHub
{
    private readonly LocalAppConfigStore store;
    private readonly string deviceUuid;
    private readonly Func<InterAppMessage, Task<bool>> send;
    private readonly DalraRaBarcodePrintService printService;
    /// <summary>
    /// Stays null until the first laser method arrives, so a device that never uses the laser opens
    /// no laser state.
    /// </summary>
    private DalraRaLaserHub? laserHub;

    public DalraRaHub(LocalAppConfigStore store, string deviceUuid, Func<InterAppMessage, Task<bool>> send)
    {
        this.store = store;
        this.deviceUuid = deviceUuid;
        this.send = send;
        printService = new DalraRaBarcodePrintService(store, deviceUuid);
    }

    public void Log(string category, string systemMessage, string userMessage)
    {
        Trace.WriteLine($"[{category}] {systemMessage}");
    }

    public void HandleMessage(InterAppMessage message)
    {
        // Message types not listed here are ignored without any reply.
        switch (message.MessageType)
        {
            case InterAppMessageTypes.AppStartup:
                Log("PIPE", $"앱 시작 알림을 받았습니다. FROM={message.FromAppId}", string.Empty);
                break;
            case InterAppMessageTypes.AppConsoleLog:
                var consoleLog = message.DeserializePayload<InterAppConsoleLogPayload>();
                if (consoleLog is not null)
                {
                    Log("CONSOLE", $"[{consoleLog.SourceAppId}/{consoleLog.SourceTag}] {consoleLog.Level} {consoleLog.Message} SOURCE={consoleLog.Source}:{consoleLog.Line}", string.Empty);
                }

                break;
            case InterAppMessageTypes.AppPrepareRequest:
                // The developer flag is true only when the stored value is exactly "1".
                var context = InterAppPrepareStartupContextPayload.Create(
                    store.TryGetConfig("site_server_url"),
                    store.TryGetConfig("web_mode"),
                    store.TryGetConfig("is_developer_device") == "1");
                // The reply carries the request's MessageId as replyTo so the asking app can match
                // it. The send is not awaited.
                _ = SendAsync(message.FromAppId, InterAppMessageTypes.AppPrepareResult, InterAppPrepareResultPayload.Create(RalmenixAppIds.DalraRa, true, "DalraRa 준비가 완료되었습니다.", context), message.MessageId);
                break;
            case InterAppMessageTypes.AppBridgeCall:
                InterAppBridgeCallPayload? call;
                try
                {
                    call = message.DeserializePayload<InterAppBridgeCallPayload>();
                }
                catch (JsonException exception)
                {
                    // A payload that is not valid JSON is logged and dropped, and no bridge result
                    // is sent back.
                    Log("PIPE", $"bridge 호출 payload를 해석하지 못했습니다. FROM={message.FromAppId}, MESSAGE={exception.Message}", string.Empty);
                    break;
                }

                if (call is null)
                {
                    // A null payload is also dropped without a reply.
                    break;
                }

                // A call without a method is answered as an unknown method.
                var method = call.Method ?? string.Empty;
                if (method == "barcodePrint")
                {
                    HandleBarcodePrint(message, call);
                }
                else if (method is "laserConn" or "laserData" or "laserDis" or "laserForceDis" or "laserRuntimeContext" ||
                    method.StartsWith("autonicsLaser", StringComparison.Ordinal))
                {
                    // The laser methods of SytaVex and GarvaRo go to the laser hub, made at the first of them.
                    _ = LazyInitializer.EnsureInitialized(ref laserHub, () => new DalraRaLaserHub(store, deviceUuid, send)).HandleBridgeCallAsync(message, call);
                }
                else
                {
                    // Every other method fails back to its caller, so the page's <method>Result still fires.
                    _ = SendAsync(message.FromAppId, InterAppMessageTypes.AppBridgeResult, InterAppBridgeResultPayload.Create(method, false, $"DalraRa에서 처리하지 않는 메서드입니다. METHOD={method}", "METHOD_NOT_SUPPORTED", string.Empty), message.MessageId);
                }

                break;
        }
    }

    public DalraRaRelayRegistrationSnapshot BuildRelayRegistration()
    {
        // Only the first MES mapping is used. With none, registration still goes out with empty
        // codes and zero indexes.
        var mapping = store.GetAppMesMappings(deviceUuid).FirstOrDefault();
        return new DalraRaRelayRegistrationSnapshot(
            deviceUuid,
            mapping?.Sitecode ?? string.Empty,
            mapping?.FactoryCode ?? string.Empty,
            mapping?.LocationIdx ?? 0,
            mapping?.LineIdx ?? 0,
            mapping?.ProcessIdx ?? 0,
            "WINDOWS",
            RalmenixAppIds.DalraRa);
    }

    public IReadOnlyList<DalraRaRelaySocketSetting> ReadRelaySettings()
    {
        // Disabled socket entries are left out, so ResolveRelaySocketAsync cannot find them
        // either.
        return store.GetWebSocketSettings(deviceUuid)
            .Where(entry => entry.IsEnabled)
            .Select(entry => new DalraRaRelaySocketSetting(entry.ClientKey, entry.WebSocketUrl, string.Empty))
            .ToArray();
    }

    public Task<DalraRaRelaySocketSetting> ResolveRelaySocketAsync(string clientKey, CancellationToken cancellationToken)
    {
        // Keys are matched ignoring case. An unknown key yields a setting with an empty URL rather
        // than null.
        var setting = ReadRelaySettings().FirstOrDefault(entry => string.Equals(entry.ClientKey, clientKey, StringComparison.OrdinalIgnoreCase));
        return Task.FromResult(setting ?? new DalraRaRelaySocketSetting(clientKey, string.Empty, string.Empty));
    }

    public Task ForwardLaserMarkedAsync(DalraRaLaserMarkedRelayPayload payload)
    {
        // A null serial is forwarded as an empty string, with "relay" as the source.
        return SendAsync(RalmenixAppIds.GarvaRo, InterAppMessageTypes.LaserInput, InterAppLaserInputPayload.Create(payload.SerialValue ?? string.Empty, "relay"));
    }

    public Task LogNotifyAsync(DalraRaNotifyRelayPayload payload)
    {
        Log("RELAY", $"릴레이 알림을 받았습니다. TITLE={payload.Title}, MESSAGE={payload.Message}", payload.Message ?? string.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends one finished scan to GarvaRo as scanner or NFC input, by the stored HID rule whose
    /// VID and PID occur in the raw-input device path. Excluded devices, devices without a rule and
    /// rules read directly over HID (hid_direct) send nothing.
    /// </summary>
    public void ForwardScan(string value, string deviceName)
    {
        // The path is upper-cased because the ordinal checks below expect "VID_"/"PID_" in upper
        // case. Stored VID and PID values must therefore be upper-case to match.
        var devicePath = (deviceName ?? string.Empty).ToUpperInvariant();
        // In an exclude rule a blank VID or PID matches any device, so a rule with both blank
        // excludes every device.
        if (store.GetHidDeviceExcludeRules().Any(rule => rule.IsEnabled
                && (string.IsNullOrWhiteSpace(rule.Vid) || devicePath.Contains("VID_" + rule.Vid, StringComparison.Ordinal))
                && (string.IsNullOrWhiteSpace(rule.Pid) || devicePath.Contains("PID_" + rule.Pid, StringComparison.Ordinal))))
        {
            return;
        }

        // Unlike the exclude rules, a blank VID or PID here still requires "VID_"/"PID_" in the
        // path. The first enabled match wins.
        var matchedRule = store.GetHidDeviceRules().FirstOrDefault(rule => rule.IsEnabled
            && devicePath.Contains("VID_" + rule.Vid, StringComparison.Ordinal)
            && devicePath.Contains("PID_" + rule.Pid, StringComparison.Ordinal));
        // Only the "rawinput" reader mode forwards. A device read any other way, such as
        // hid_direct, sends nothing from here.
        if (matchedRule is null || matchedRule.ReaderMode != "rawinput")
        {
            return;
        }

        // Any device kind other than "nfc" is sent as scanner input. The device name goes out as
        // received, not upper-cased.
        _ = matchedRule.DeviceKind == "nfc"
            ? SendAsync(RalmenixAppIds.GarvaRo, InterAppMessageTypes.NfcInput, InterAppNfcInputPayload.Create(value, deviceName ?? string.Empty))
            : SendAsync(RalmenixAppIds.GarvaRo, InterAppMessageTypes.ScannerInput, InterAppScannerInputPayload.Create(value, deviceName ?? string.Empty));
    }

    /// <summary>
    /// Reads the stored tags once for each enabled Modbus client marked for auto start and logs the result.
    /// </summary>
    public async Task ReadAutoStartModbusAsync()
    {
        // Clients are read one after another, each awaited before the next starts.
        foreach (var entry in store.GetModbusClientSettings(deviceUuid).Where(entry => entry.IsEnabled && entry.ServiceAutoStart))
        {
            var result = await DalraRaModbusClientRuntime.ReadConfiguredTagsAsync(entry, CancellationToken.None).ConfigureAwait(false);
            var values = string.Join(", ", result.Values.Select(value => $"{value.TagName}@{value.Address}={value.Value}"));
            Log("MODBUS", $"Modbus 자동시작 읽기 KEY={result.ClientKey}, SUCCESS={result.IsSuccess}, MESSAGE={result.Message}, VALUES={values}", result.Message);
        }
    }

    private void HandleBarcodePrint(InterAppMessage request, InterAppBridgeCallPayload call)
    {
        // The print service decides whether the caller gets an answer. When it says no, nothing is
        // sent.
        var result = printService.HandleBridgeCall(call.PayloadJson);
        if (!result.ShouldNotifyResult)
        {
            return;
        }

        // The result fields are named explicitly in camelCase, because the payload is this
        // anonymous object.
        var resultJson = JsonSerializer.Serialize(new
        {
            routeName = result.RouteName,
            templateCode = result.TemplateCode,
            resultMode = result.ResultMode,
            commandCount = result.CommandCount,
        });
        _ = SendAsync(
            request.FromAppId,
            InterAppMessageTypes.AppBridgeResult,
            InterAppBridgeResultPayload.Create("barcodePrint", result.IsSuccess, result.Message, result.ErrorCode, resultJson),
            request.MessageId);
    }

    /// <summary>
    /// Sends one pipe message from dalrara; replyTo is the message id being answered, if any.
    /// </summary>
    private Task<bool> SendAsync(string toAppId, string messageType, object payload, string? replyTo = null)
    {
        // Payloads are serialized here, so callers pass plain objects, not JSON text.
        return send(InterAppMessage.Create(RalmenixAppIds.DalraRa, toAppId, messageType, JsonSerializer.Serialize(payload), replyTo));
    }
}
