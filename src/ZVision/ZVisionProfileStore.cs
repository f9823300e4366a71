/*
 * Persists ZVision profiles in the app-owned config: the profile list and display names as JSON,
 * and the selected profile as plain text. It also ties profiles to the DalraRa MES UUIDs mapped to
 * this device. The default profile is never kept in the stored list; it is put at position 0
 * wherever the full set is needed. At most two custom profiles are kept, and creating one is
 * further capped by the number of enabled MES UUIDs. ResolveMesUuidForProfile pairs profiles and
 * UUIDs by position. With a null config store, reads fall back to empty results or the default,
 * and writes return false or do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Ralmenix.Shared;

namespace ZVision;

/// <summary>
/// ZVision UI configuration is profile-scoped; the default profile is always present.
/// </summary>
internal sealed class ZVisionProfileStore
{
    public const int MaxTotalProfileCount = 3;
    private const string ActiveAppId = RalmenixAppIds.ZVision;
    private const string ProfileListConfigKey = "profiles.list";
    private const string SelectedProfileConfigKey = "profiles.selected";
    private const string ProfileDisplayNamesConfigKey = "profiles.display_names";
    private const int MaxCustomProfileCount = 2;
    /// <summary>
    /// May be null; every member checks it before reading or writing.
    /// </summary>
    private readonly LocalAppConfigStore? localConfigStore;

    public ZVisionProfileStore(LocalAppConfigStore? localConfigStore)
    {
        this.localConfigStore = localConfigStore;
    }

    public IReadOnlyList<string> LoadProfiles()
    {
        List<string> profiles = new();
        string? rawProfiles = localConfigStore?.TryGetOwnedConfig(ActiveAppId, ProfileListConfigKey);
        if (!string.IsNullOrWhiteSpace(rawProfiles))
        {
            try
            {
                // Malformed JSON is swallowed and treated as an empty list.
                List<string>? storedProfiles = JsonSerializer.Deserialize<List<string>>(rawProfiles);
                if (storedProfiles != null)
                {
                    profiles.AddRange(storedProfiles);
                }
            }
            catch (JsonException)
            {
            }
        }

        // Stored ids are normalized, the default is dropped, duplicates are merged
        // case-insensitively keeping the first, then the list is sorted and cut to two. For
        // example, ["b","A","a","default","c"] gives b, A, c after merging, sorts to A, b, c, and
        // ends as ["A","b"].
        return profiles
            .Select(ZVisionSettingsProfile.NormalizeProfileId)
            .Where(profile => !ZVisionSettingsProfile.IsDefaultProfileId(profile))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(profile => profile, StringComparer.OrdinalIgnoreCase)
            .Take(MaxCustomProfileCount)
            .ToList();
    }

    /// <summary>
    /// profileId is stored as given. LoadProfiles normalizes it on later reads.
    /// </summary>
    public bool SaveProfile(string profileId)
    {
        if (localConfigStore == null || ZVisionSettingsProfile.IsDefaultProfileId(profileId))
        {
            return false;
        }

        List<string> profiles = LoadProfiles().ToList();
        // A profile already in the list is re-saved without a capacity check; only a new id must
        // pass CanCreateProfile.
        if (!profiles.Contains(profileId, StringComparer.OrdinalIgnoreCase))
        {
            if (!CanCreateProfile())
            {
                return false;
            }

            profiles.Add(profileId);
        }

        profiles = profiles
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(profile => profile, StringComparer.OrdinalIgnoreCase)
            .ToList();
        localConfigStore.SaveOwnedConfig(ActiveAppId, ProfileListConfigKey, JsonSerializer.Serialize(profiles));
        return true;
    }

    /// <summary>
    /// Without a stored name, the default profile gets a fixed Korean label and any other profile
    /// shows its normalized id.
    /// </summary>
    public string LoadProfileDisplayName(string profileId)
    {
        string normalizedProfileId = ZVisionSettingsProfile.NormalizeProfileId(profileId);
        Dictionary<string, string> displayNames = LoadProfileDisplayNames();
        if (displayNames.TryGetValue(normalizedProfileId, out string? displayName) && !string.IsNullOrWhiteSpace(displayName))
        {
            return displayName.Trim();
        }

        return ZVisionSettingsProfile.IsDefaultProfileId(normalizedProfileId)
            ? "기본 설정"
            : normalizedProfileId;
    }

    /// <summary>
    /// Only the default profile or a currently listed profile can be named. A blank name is
    /// rejected; it does not clear an existing entry.
    /// </summary>
    public bool SaveProfileDisplayName(string profileId, string displayName)
    {
        if (localConfigStore is null)
        {
            return false;
        }

        string normalizedProfileId = ZVisionSettingsProfile.NormalizeProfileId(profileId);
        if (!ZVisionSettingsProfile.IsDefaultProfileId(normalizedProfileId)
            && !LoadProfiles().Contains(normalizedProfileId, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        string normalizedDisplayName = (displayName ?? string.Empty).Trim();
        if (normalizedDisplayName.Length <= 0)
        {
            return false;
        }

        Dictionary<string, string> displayNames = LoadProfileDisplayNames();
        displayNames[normalizedProfileId] = normalizedDisplayName;
        localConfigStore.SaveOwnedConfig(
            ActiveAppId,
            ProfileDisplayNamesConfigKey,
            JsonSerializer.Serialize(displayNames));
        return true;
    }

    /// <summary>
    /// Names are deduplicated case-insensitively, so two other profiles that share a name appear
    /// only once.
    /// </summary>
    public IReadOnlyList<string> LoadOtherProfileDisplayNames(string profileId)
    {
        string normalizedProfile = ZVisionSettingsProfile.NormalizeProfileId(profileId);
        return LoadAllProfileIds()
            .Where(profile => !string.Equals(profile, normalizedProfile, StringComparison.OrdinalIgnoreCase))
            .Select(LoadProfileDisplayName)
            .Where(displayName => !string.IsNullOrWhiteSpace(displayName))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public IReadOnlyList<string> LoadAllProfileDisplayNames()
    {
        return LoadAllProfileIds()
            .Select(LoadProfileDisplayName)
            .Where(displayName => !string.IsNullOrWhiteSpace(displayName))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A missing key means the default profile. The stored value is normalized again, so a blank
    /// value also becomes "default".
    /// </summary>
    public string LoadSelectedProfile()
    {
        return ZVisionSettingsProfile.NormalizeProfileId(
            localConfigStore?.TryGetOwnedConfig(ActiveAppId, SelectedProfileConfigKey)
            ?? ZVisionSettingsProfile.DefaultId);
    }

    /// <summary>
    /// The id is saved without checking that the profile is in the stored list.
    /// </summary>
    public void SaveSelectedProfile(string profileId)
    {
        if (localConfigStore == null)
        {
            return;
        }

        string normalizedProfileId = ZVisionSettingsProfile.NormalizeProfileId(profileId);
        localConfigStore.SaveOwnedConfig(
            ActiveAppId,
            SelectedProfileConfigKey,
            normalizedProfileId);
    }

    /// <summary>
    /// Both limits must hold. For example, with 2 enabled UUIDs and 1 custom profile, the total is
    /// 2, which is not below 2, so creation is refused.
    /// </summary>
    public bool CanCreateProfile()
    {
        return LoadProfiles().Count < MaxCustomProfileCount
            && LoadTotalProfileCount() < LoadActiveMesUuidCount();
    }

    public bool CanUseProfiles()
    {
        return LoadActiveMesUuidCount() > 0;
    }

    /// <summary>
    /// The default profile always counts as one.
    /// </summary>
    public int LoadTotalProfileCount()
    {
        return 1 + LoadProfiles().Count;
    }

    public int LoadActiveMesUuidCount()
    {
        return LoadActiveMesUuids().Count;
    }

    /// <summary>
    /// Enabled MES UUIDs mapped to this device, upper-cased and without duplicates,
    /// in the order DalraRa provides them.
    /// </summary>
    public IReadOnlyList<string> LoadActiveMesUuids()
    {
        // Without a device guid no mappings can be looked up, so the UUID count is zero and
        // CanUseProfiles returns false.
        if (localConfigStore == null || string.IsNullOrWhiteSpace(App.LocalDeviceGuid))
        {
            return Array.Empty<string>();
        }

        List<string> uuids = new();
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (LocalAppMesMappingEntry mapping in localConfigStore.GetAppMesMappings(App.LocalDeviceGuid)
                     .Where(mapping => mapping.IsEnabled))
        {
            string uuid = (mapping.MesUuid ?? string.Empty).Trim().ToUpperInvariant();
            if (uuid.Length > 0 && seen.Add(uuid))
            {
                uuids.Add(uuid);
            }
        }

        return uuids;
    }

    /// <summary>
    /// Pairing is positional: the default profile takes the first UUID and the sorted custom
    /// profiles take the following ones. An unknown profile falls back to index 0, the default's
    /// UUID, and a profile with no UUID at its position gets an empty string.
    /// </summary>
    public string ResolveMesUuidForProfile(ZVisionSettingsProfile settingsProfile)
    {
        IReadOnlyList<string> mesUuids = LoadActiveMesUuids();
        if (mesUuids.Count <= 0)
        {
            return string.Empty;
        }

        List<string> orderedProfileIds = new() { ZVisionSettingsProfile.DefaultId };
        // Because LoadProfiles sorts ids, adding a profile that sorts before an existing one moves
        // that existing profile onto the next UUID.
        orderedProfileIds.AddRange(LoadProfiles());
        int profileIndex = orderedProfileIds.FindIndex(profileId =>
            string.Equals(profileId, settingsProfile.Id, StringComparison.OrdinalIgnoreCase));
        if (profileIndex < 0)
        {
            profileIndex = 0;
        }

        return profileIndex < mesUuids.Count ? mesUuids[profileIndex] : string.Empty;
    }

    /// <summary>
    /// The checks run in the order of the creation limits. The final message covers the case where
    /// the UUID count is the limit that applies.
    /// </summary>
    public string BuildCreateProfileUnavailableMessage()
    {
        int activeMesUuidCount = LoadActiveMesUuidCount();
        if (activeMesUuidCount <= 0)
        {
            return "DalraRa에 등록된 MES UUID가 없어 새 프로필을 등록할 수 없습니다.";
        }

        if (LoadProfiles().Count >= MaxCustomProfileCount)
        {
            return $"프로필은 기본 포함 최대 {MaxTotalProfileCount}개까지만 사용할 수 있습니다.";
        }

        return $"DalraRa MES UUID 수량({activeMesUuidCount})과 ZVision 프로필 수량({LoadTotalProfileCount()})이 같아 새 프로필을 추가할 수 없습니다.";
    }

    /// <summary>
    /// Keys are normalized and entries with blank keys or values are dropped; invalid JSON gives an
    /// empty map. The case-insensitive comparer merges keys such as "Line-A" and "line-a", and the
    /// later entry wins.
    /// </summary>
    private Dictionary<string, string> LoadProfileDisplayNames()
    {
        string? raw = localConfigStore?.TryGetOwnedConfig(ActiveAppId, ProfileDisplayNamesConfigKey);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            Dictionary<string, string>? stored = JsonSerializer.Deserialize<Dictionary<string, string>>(raw);
            if (stored == null)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            Dictionary<string, string> normalized = new(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> item in stored)
            {
                if (!string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Value))
                {
                    normalized[ZVisionSettingsProfile.NormalizeProfileId(item.Key)] = item.Value.Trim();
                }
            }

            return normalized;
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The order is the default profile, then the sorted custom profiles, matching the positions
    /// used by ResolveMesUuidForProfile.
    /// </summary>
    private IReadOnlyList<string> LoadAllProfileIds()
    {
        List<string> profileIds = new() { ZVisionSettingsProfile.DefaultId };
        profileIds.AddRange(LoadProfiles());
        return profileIds;
    }
}
