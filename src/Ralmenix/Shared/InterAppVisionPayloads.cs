using System.Collections.Generic;

namespace Ralmenix.Shared;

/// <summary>
/// One finished conveyor group, built by ZVision and relayed by DalraRa.
/// </summary>
internal sealed record InterAppVisionGroupResultPayload(string GroupId, long GroupNumber, string ProfileId, string MesUuid, string SenderUuid, string SenderAppId, string OccurredAt, InterAppVisionRelayTargetPayload Target, IReadOnlyList<InterAppVisionRoiResultPayload>? Results);

internal sealed record InterAppVisionRelayTargetPayload(string Sitecode, string? FactoryCode, int? LocationIdx, int? LineIdx, int? ProcessIdx, int? FacilityIdx);

internal sealed record InterAppVisionRoiResultPayload(int RoiNumber, string Value, string Status);
