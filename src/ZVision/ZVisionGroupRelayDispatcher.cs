/*
 * Relays a completed conveyor group to DalraRa as a group-result payload, or returns false without
 * sending when a required piece is missing. TryDispatchAsync first takes the trimmed, upper-cased
 * device id. It then asks ZVisionProfileStore for the MES UUID paired with the current settings
 * profile. Next it finds an enabled mapping for that UUID, which supplies the sitecode and target
 * indexes, and only then builds the payload. The group id is a SHA-256 digest of sender, profile,
 * group number and timestamp, so the same completion always yields the same id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Ralmenix.Shared;

namespace ZVision;

/// <summary>
/// Sends each completed conveyor group, with its ROI results and MES target,
/// to DalraRa.
/// </summary>
internal sealed class ZVisionGroupRelayDispatcher
{
    private readonly LocalAppConfigStore localConfigStore;
    private readonly ZVisionSettingsProfile settingsProfile;

    public ZVisionGroupRelayDispatcher(LocalAppConfigStore localConfigStore, ZVisionSettingsProfile settingsProfile)
    {
        this.localConfigStore = localConfigStore ?? throw new ArgumentNullException(nameof(localConfigStore));
        this.settingsProfile = settingsProfile ?? throw new ArgumentNullException(nameof(settingsProfile));
    }

    /// <summary>
    /// Each early exit returns a completed false task instead of throwing. The result of
    /// App.TrySendToDalraRaAsync is returned only when every lookup succeeds.
    /// </summary>
    public Task<bool> TryDispatchAsync(ZVisionCompletedConveyorGroup completedGroup)
    {
        if (completedGroup is null || App.InterAppPipe is null)
        {
            return Task.FromResult(false);
        }

        // The trimmed, upper-cased form is used for both the mapping lookup and the group id hash,
        // so the two stay consistent.
        string senderUuid = (App.LocalDeviceGuid ?? string.Empty).Trim().ToUpperInvariant();
        if (senderUuid.Length == 0)
        {
            return Task.FromResult(false);
        }

        // The store holds no cached state, so each dispatch reads the current profile list and
        // mappings.
        ZVisionProfileStore profileStore = new(localConfigStore);
        string profileMesUuid = profileStore.ResolveMesUuidForProfile(settingsProfile).Trim().ToUpperInvariant();
        if (profileMesUuid.Length == 0)
        {
            return Task.FromResult(false);
        }

        // A mapping counts only if it is enabled and its MES UUID matches case-insensitively. If
        // several mappings match, the first one returned is used.
        LocalAppMesMappingEntry? mapping = localConfigStore.GetAppMesMappings(senderUuid)
            .FirstOrDefault(candidate =>
                candidate.IsEnabled
                && string.Equals(candidate.MesUuid?.Trim(), profileMesUuid, StringComparison.OrdinalIgnoreCase));
        string sitecode = mapping?.Sitecode?.Trim() ?? string.Empty;
        if (mapping is null || sitecode.Length == 0)
        {
            return Task.FromResult(false);
        }

        // The round-trip "O" text is computed once and used both as the payload timestamp and
        // inside the group id hash, so the two carry identical text.
        string occurredAt = completedGroup.CompletedAt.ToString("O", CultureInfo.InvariantCulture);
        InterAppVisionGroupResultPayload payload = new(
            BuildGroupId(senderUuid, settingsProfile.Id, completedGroup.GroupNumber, occurredAt),
            completedGroup.GroupNumber,
            settingsProfile.Id,
            profileMesUuid,
            senderUuid,
            RalmenixAppIds.ZVision,
            occurredAt,
            BuildTarget(sitecode, mapping),
            BuildResults(completedGroup));

        return App.TrySendToDalraRaAsync(InterAppMessageTypes.VisionGroupResult, payload);
    }

    /// <summary>
    /// A missing factory code is sent as an empty string. Indexes pass through ToNullableIndex.
    /// </summary>
    private static InterAppVisionRelayTargetPayload BuildTarget(string sitecode, LocalAppMesMappingEntry mapping)
    {
        return new InterAppVisionRelayTargetPayload(
            sitecode,
            (mapping.FactoryCode ?? string.Empty).Trim(),
            ToNullableIndex(mapping.LocationIdx),
            ToNullableIndex(mapping.LineIdx),
            ToNullableIndex(mapping.ProcessIdx),
            ToNullableIndex(mapping.FacilityIdx));
    }

    private static IReadOnlyList<InterAppVisionRoiResultPayload> BuildResults(
        ZVisionCompletedConveyorGroup completedGroup)
    {
        // The payload always holds ROI 1 to 3 in order. For example, if only ROI 2 succeeded with
        // value "ABC" and an empty status, the entries are (1, "", Unread), (2, "ABC", Detected)
        // and (3, "", Unread).
        List<InterAppVisionRoiResultPayload> results = new(3);
        for (int roiNumber = 1; roiNumber <= 3; roiNumber++)
        {
            if (!completedGroup.Results.TryGetValue(roiNumber, out ZVisionRoiQrResult? result) || result is null)
            {
                results.Add(new InterAppVisionRoiResultPayload(roiNumber, string.Empty, "Unread"));
                continue;
            }

            // A failed read never sends a value, even if one was captured. A non-blank stored
            // status overrides the default label.
            string value = result.Success ? (result.Value ?? string.Empty).Trim() : string.Empty;
            string status = (result.Status ?? string.Empty).Trim();
            if (status.Length == 0)
            {
                status = result.Success ? "Detected" : "Unread";
            }

            results.Add(new InterAppVisionRoiResultPayload(roiNumber, value, status));
        }

        return results;
    }

    private static string BuildGroupId(
        string senderUuid,
        string profileId,
        long groupNumber,
        string occurredAt)
    {
        // The fields are joined with "|" before hashing. The 32-byte digest becomes a 64-character
        // upper-case hex string.
        string source = string.Join(
            "|",
            senderUuid,
            profileId,
            groupNumber.ToString(CultureInfo.InvariantCulture),
            occurredAt);
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Zero or negative indexes count as unset and are sent as null, so 0 becomes null and 5 stays
    /// 5.
    /// </summary>
    private static int? ToNullableIndex(int value)
        => value > 0 ? value : null;
}
