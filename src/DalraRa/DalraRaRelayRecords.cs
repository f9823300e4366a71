using System.Text.Json.Serialization;
using Ralmenix.Shared;

namespace DalraRa;

/// <summary>
/// One relay WebSocket of this device, named by its client key.
/// </summary>
internal sealed record DalraRaRelaySocketSetting(string ClientKey, string WebSocketUrl, string AccessToken);

/// <summary>
/// The identity sent in the relay connect query and checked against a vision sender.
/// </summary>
internal sealed record DalraRaRelayRegistrationSnapshot(
    string Uuid,
    string Sitecode,
    string FactoryCode,
    int LocationIdx,
    int LineIdx,
    int ProcessIdx,
    string Platform,
    string AppId);

/// <summary>
/// The target of a relay frame; its indexes may come as numbers or as number strings ("1").
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record DalraRaRelayTargetPayload(
    string Sitecode,
    string FactoryCode,
    int? LocationIdx,
    int? LineIdx,
    int? ProcessIdx);

/// <summary>
/// A laser_marked_serial relay message; SerialValue binds to "serialValue".
/// </summary>
internal sealed record DalraRaLaserMarkedRelayPayload(
    string MessageType,
    DalraRaRelayTargetPayload? Target,
    string? SerialValue);

internal sealed record DalraRaNotifyRelayPayload(string? Title, string? Message);

internal sealed record DalraRaVisionRelayTarget(
    string Sitecode,
    string FactoryCode,
    int? LocationIdx,
    int? LineIdx,
    int? ProcessIdx,
    int? FacilityIdx);

internal sealed record DalraRaVisionRelayEventPayload(
    string SourceApp,
    string GroupId,
    long GroupNumber,
    string ProfileId,
    string MesUuid,
    string SenderUuid,
    string SenderAppId,
    string OccurredAt,
    IReadOnlyList<InterAppVisionRoiResultPayload> Results);

internal sealed record DalraRaVisionRelayRequest(
    string MessageType,
    string Title,
    DalraRaVisionRelayEventPayload Payload,
    DalraRaVisionRelayTarget Target,
    string SenderUuid);
