/*
 * Listens for inter-app messages and, when a vision group result arrives, parses its JSON payload,
 * checks it, wraps it in a relay request and POSTs it over HTTP to an endpoint derived from the
 * first configured relay socket URL. UpdateSettings swaps the settings in under a lock, and the
 * send path reads them under the same lock. The constructor subscribes to the static message
 * event, and Dispose unsubscribes once and clears the settings. Each message is sent without the
 * event raiser waiting, so outcomes are reported only through the log callback.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralmenix.Shared;

namespace DalraRa;

internal sealed class DalraRaVisionRelayBridge : IDisposable
{
    private const string VisionRelayMessageType = "vision_group_result";
    /// <summary>
    /// One client is shared by every instance. The 10-second timeout means a stalled relay ends in
    /// an exception, which the send method catches and logs.
    /// </summary>
    private static readonly HttpClient RelayHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>
    /// The same options parse the incoming payload and serialize the outgoing request. Null
    /// properties are left out when writing, names are camelCase, and reading ignores case.
    /// </summary>
    private static readonly JsonSerializerOptions RelayJsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private readonly object settingsLock = new();

    private readonly Func<DalraRaRelayRegistrationSnapshot> registrationProvider;

    /// <summary>
    /// Every call passes a category tag, a detailed message and a second, shorter message.
    /// </summary>
    private readonly Action<string, string, string> log;

    private readonly Func<string> userAgentProvider;

    /// <summary>
    /// Holds only entries with a non-blank WebSocketUrl. The send path only ever uses the first of
    /// them.
    /// </summary>
    private DalraRaRelaySocketSetting[] relaySettings = [];

    /// <summary>
    /// Set from 0 to 1 with Interlocked so that Dispose runs its teardown exactly once.
    /// </summary>
    private int isDisposed;

    public DalraRaVisionRelayBridge(
        Func<DalraRaRelayRegistrationSnapshot> registrationProvider,
        Action<string, string, string> log,
        Func<string> userAgentProvider)
    {
        this.registrationProvider = registrationProvider;
        this.log = log;
        this.userAgentProvider = userAgentProvider;

        // Because the event is static, this instance stays referenced and keeps receiving messages
        // until Dispose removes the handler.
        InterAppNamedPipeService.ProcessMessageReceived += OnProcessMessageReceived;
    }

    public void UpdateSettings(IReadOnlyList<DalraRaRelaySocketSetting> settings)
    {
        lock (settingsLock)
        {
            // A null list counts as empty. The array is replaced as a whole and never mutated, so
            // a reader holding the previous reference still sees consistent contents.
            relaySettings = (settings ?? [])
                .Where(setting => !string.IsNullOrWhiteSpace(setting.WebSocketUrl))
                .ToArray();
        }
    }

    public void Dispose()
    {
        // Exchange returns the previous value, so every call after the first returns here.
        if (Interlocked.Exchange(ref isDisposed, 1) == 1)
        {
            return;
        }

        InterAppNamedPipeService.ProcessMessageReceived -= OnProcessMessageReceived;

        lock (settingsLock)
        {
            relaySettings = [];
        }
    }

    private void OnProcessMessageReceived(
        object? sender,
        InterAppMessageReceivedEventArgs e)
    {
        // Only group results sent from zvision to dalrara are relayed; app ids compare
        // case-insensitively, the message type exactly.
        if (isDisposed != 0
            || !string.Equals(e.Message.FromAppId, RalmenixAppIds.ZVision, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(e.Message.ToAppId, RalmenixAppIds.DalraRa, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                e.Message.MessageType,
                InterAppMessageTypes.VisionGroupResult,
                StringComparison.Ordinal))
        {
            return;
        }

        // The task is discarded so the handler returns at once. Failures inside the send are
        // logged rather than reported back to the raiser.
        _ = SendVisionGroupResultAsync(e.Message.PayloadJson);
    }

    private async Task SendVisionGroupResultAsync(string payloadJson)
    {
        InterAppVisionGroupResultPayload? payload;
        try
        {
            // A blank payload becomes null, and TryValidatePayload then rejects it with the same
            // message used for missing required fields.
            payload = string.IsNullOrWhiteSpace(payloadJson)
                ? null
                : JsonSerializer.Deserialize<InterAppVisionGroupResultPayload>(payloadJson, RelayJsonOptions);
        }
        catch (JsonException ex)
        {
            LogFailure($"ZVision 그룹 relay payload를 해석하지 못했습니다. {ex.Message}");
            return;
        }

        if (!TryValidatePayload(payload, out string validationMessage))
        {
            LogFailure(validationMessage);
            return;
        }

        DalraRaRelaySocketSetting? setting = GetCurrentRelaySetting();
        if (setting is null)
        {
            LogFailure("ZVision 그룹 relay 송신 경로가 없어 전송을 건너뜁니다.");
            return;
        }

        try
        {
            // The HTTP endpoint is built from the WebSocket URL. A malformed URL makes new Uri
            // throw, which the catch below logs.
            var endpoint = RelayEndpointCatalog.BuildHttpUri(new Uri(setting.WebSocketUrl), ApiRouteCatalog.RelaySendPath);
            // payload is non-null here because TryValidatePayload returned true.
            string requestJson = JsonSerializer.Serialize(BuildRelayRequest(payload!), RelayJsonOptions);
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(requestJson, Encoding.UTF8, "application/json"),
            };

            ApplyRequestHeaders(request, setting);
            using HttpResponseMessage response = await RelayHttpClient.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The body is read only for a failed status, and it is shortened by
                // NormalizeResponseBody before logging.
                string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                LogFailure(
                    $"ZVision 그룹 relay 송신에 실패했습니다. GROUP_ID={payload!.GroupId}, "
                    + $"STATUS={(int)response.StatusCode}, RESPONSE={NormalizeResponseBody(responseBody)}");
                return;
            }

            log(
                "RELAY",
                $"ZVision 그룹 relay를 송신했습니다. GROUP_ID={payload!.GroupId}, GROUP_NUMBER={payload.GroupNumber}",
                $"ZVision 그룹 판독 결과를 relay로 전송했습니다. 그룹={payload.GroupNumber}");
        }
        catch (Exception ex)
        {
            LogFailure($"ZVision 그룹 relay 송신 중 오류가 발생했습니다. {ex.Message}");
        }
    }

    private bool TryValidatePayload(InterAppVisionGroupResultPayload? payload, out string validationMessage)
    {
        validationMessage = string.Empty;
        if (payload is null
            || string.IsNullOrWhiteSpace(payload.GroupId)
            || string.IsNullOrWhiteSpace(payload.SenderUuid)
            || string.IsNullOrWhiteSpace(payload.Target?.Sitecode))
        {
            validationMessage = "ZVision 그룹 relay 필수값이 없어 전송을 건너뜁니다.";
            return false;
        }

        // The provider is called once per message, so a change in registration applies to the next
        // message.
        DalraRaRelayRegistrationSnapshot registrationSnapshot = registrationProvider();
        if (!string.Equals(payload.SenderUuid, registrationSnapshot.Uuid, StringComparison.OrdinalIgnoreCase))
        {
            validationMessage = "ZVision 그룹 relay 발신 UUID가 현재 장치 UUID와 일치하지 않습니다.";
            return false;
        }

        // Duplicate ROI numbers collapse before comparison. For example, [3, 1, 2, 2] becomes [1,
        // 2, 3] and passes, while [1, 2] or [1, 2, 3, 4] fails. Null Results becomes an empty
        // list, which also fails.
        var roiNumbers = (payload.Results ?? [])
            .Select(result => result.RoiNumber)
            .Distinct()
            .OrderBy(roiNumber => roiNumber)
            .ToArray();
        if (!roiNumbers.SequenceEqual([1, 2, 3]))
        {
            validationMessage = "ZVision 그룹 relay 결과가 ROI 1·2·3을 모두 포함하지 않습니다.";
            return false;
        }

        return true;
    }

    private DalraRaRelaySocketSetting? GetCurrentRelaySetting()
    {
        lock (settingsLock)
        {
            // Returns null when no setting has a URL, or after Dispose has cleared the array.
            return relaySettings.FirstOrDefault();
        }
    }

    private static DalraRaVisionRelayRequest BuildRelayRequest(InterAppVisionGroupResultPayload payload)
    {
        InterAppVisionRelayTargetPayload target = payload.Target;
        bool hasMesLocation = (target.LineIdx ?? 0) > 0
            || (target.ProcessIdx ?? 0) > 0
            || (target.FacilityIdx ?? 0) > 0;
        var relayTarget = new DalraRaVisionRelayTarget(
            target.Sitecode.Trim(),
            (target.FactoryCode ?? string.Empty).Trim(),
            hasMesLocation ? null : NormalizePositiveIndex(target.LocationIdx),
            NormalizePositiveIndex(target.LineIdx),
            NormalizePositiveIndex(target.ProcessIdx),
            NormalizePositiveIndex(target.FacilityIdx));

        var relayPayload = new DalraRaVisionRelayEventPayload(
            RalmenixAppIds.ZVision,
            payload.GroupId,
            payload.GroupNumber,
            payload.ProfileId,
            payload.MesUuid,
            payload.SenderUuid,
            payload.SenderAppId,
            payload.OccurredAt,
            payload.Results ?? []);

        return new DalraRaVisionRelayRequest(
            VisionRelayMessageType,
            "ZVision 그룹 판독 결과",
            relayPayload,
            relayTarget,
            payload.SenderUuid);
    }

    private void ApplyRequestHeaders(
        HttpRequestMessage request,
        DalraRaRelaySocketSetting setting)
    {
        // A blank user agent or access token leaves that header off. TryAddWithoutValidation adds
        // the value without parsing its format.
        string userAgent = (userAgentProvider() ?? string.Empty).Trim();
        if (userAgent.Length > 0)
        {
            request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
        }

        string accessToken = (setting.AccessToken ?? string.Empty).Trim();
        if (accessToken.Length > 0)
        {
            request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {accessToken}");
        }
    }

    private void LogFailure(string message)
    {
        log("RELAY", message, "ZVision 그룹 판독 결과를 relay로 전송하지 못했습니다.");
    }

    private static int? NormalizePositiveIndex(int? value)
        => value is > 0 ? value : null;

    private static string NormalizeResponseBody(string responseBody)
    {
        string normalized = (responseBody ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            return "empty";
        }

        // Keeps logged response text to at most 500 characters. A blank body is logged as "empty".
        return normalized.Length > 500
            ? normalized[..500]
            : normalized;
    }
}
