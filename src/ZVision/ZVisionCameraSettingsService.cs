/*
 * Saves and loads the chosen camera connection as JSON in an optional local config store, and
 * builds the list of cameras a user can pick from. The list combines DirectShow video input
 * devices, Gigelink devices from a discovery result, a placeholder for a saved Gigelink camera
 * that discovery did not return, and a final IP-camera entry. IsSavedCameraOption holds the one
 * matching rule. BuildCameraOptions uses it to decide whether the placeholder is needed, and
 * ResolveSavedCameraOption uses it to find a saved local camera again. Enumeration and discovery
 * catch exceptions and return empty or partial lists instead of throwing.
 */
using System.Text.Json;
using AForge.Video.DirectShow;

namespace ZVision;

internal sealed class ZVisionCameraSettingsService
{
    /// <summary>
    /// Camera type codes kept in CameraType; every comparison in this file ignores case, so "IP"
    /// and "ip" are treated alike.
    /// </summary>
    internal const string IpCameraType = "ip";
    internal const string GigelinkCameraType = "gigelink";
    internal const string LocalCameraType = "local";
    /// <summary>
    /// Base key only; the profile's BuildConfigKey derives the stored key, and load and save both
    /// go through it, so each profile reads back what it wrote.
    /// </summary>
    private const string CameraSettingsConfigKey = "camera.connection";

    private readonly Ralmenix.Shared.LocalAppConfigStore? localConfigStore;
    private readonly ZVisionSettingsProfile settingsProfile;

    public ZVisionCameraSettingsService(
        Ralmenix.Shared.LocalAppConfigStore? localConfigStore,
        ZVisionSettingsProfile settingsProfile)
    {
        this.localConfigStore = localConfigStore;
        this.settingsProfile = settingsProfile;
    }

    /// <summary>
    /// Yields null when there is no store, when nothing or only whitespace is stored, or when the
    /// JSON does not parse, so callers need a single fallback path.
    /// </summary>
    public CameraConnectionSettings? TryLoadCameraSettings()
    {
        if (localConfigStore is null)
        {
            return null;
        }

        var json = localConfigStore.TryGetOwnedConfig(
            Ralmenix.Shared.RalmenixAppIds.ZVision,
            settingsProfile.BuildConfigKey(CameraSettingsConfigKey));

        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<CameraConnectionSettings>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Without a store this does nothing; otherwise the whole object replaces whatever was stored
    /// under the same key that TryLoadCameraSettings reads.
    /// </summary>
    public void SaveCameraSettings(CameraConnectionSettings settings)
    {
        if (localConfigStore is null)
        {
            return;
        }

        var json = JsonSerializer.Serialize(settings);
        localConfigStore.SaveOwnedConfig(
            Ralmenix.Shared.RalmenixAppIds.ZVision,
            settingsProfile.BuildConfigKey(CameraSettingsConfigKey),
            json);
    }

    /// <summary>
    /// Options come in a fixed order: local cameras, discovered Gigelink cameras, the saved-camera
    /// placeholder when needed, and the IP entry last. Example: saved Gigelink DeviceId "A" with
    /// discovery finding only "B" gives B, placeholder A, then IP. When discovery is null or has no
    /// message, the status falls back to a waiting text.
    /// </summary>
    public static CameraSelectionOptionsResult BuildCameraOptions(
        bool includeLocalCameras,
        CameraConnectionSettings? savedSettings,
        ZVisionGigelinkDiscoveryResult? gigelinkDiscovery)
    {
        // EnumerateLocalCameraOptions returns a new list on each call, so appending to it here
        // changes no shared state.
        var options = includeLocalCameras
            ? EnumerateLocalCameraOptions()
            : [];

        if (gigelinkDiscovery is not null)
        {
            options.AddRange(
                gigelinkDiscovery.Devices.Select(CameraSelectionOption.CreateGigelinkCamera));
        }

        // Only a saved Gigelink camera gets a placeholder, matched by DeviceId; a saved local
        // camera that is unplugged just does not appear.
        if (savedSettings is not null &&
            string.Equals(savedSettings.CameraType, GigelinkCameraType, StringComparison.OrdinalIgnoreCase) &&
            options.All(option => !IsSavedCameraOption(option, savedSettings)))
        {
            options.Add(
                CameraSelectionOption.CreateSavedGigelinkCamera(
                    savedSettings.DeviceId,
                    savedSettings.DeviceName,
                    savedSettings.DeviceSerialNumber,
                    savedSettings.DeviceUserId,
                    savedSettings.DeviceModelName));
        }

        // Appended unconditionally, so the returned list always holds at least this one entry.
        options.Add(CameraSelectionOption.CreateIpCamera());

        return new CameraSelectionOptionsResult(
            options,
            gigelinkDiscovery?.StatusMessage ?? "Gigelink 카메라 검색 대기");
    }

    /// <summary>
    /// For a local camera, devices are enumerated again and the first match is returned, or null if
    /// it is absent. For Gigelink, a placeholder is built from the stored fields without any
    /// discovery, but only when DeviceId is not blank. IP and unknown types yield null.
    /// </summary>
    public static CameraSelectionOption? ResolveSavedCameraOption(CameraConnectionSettings settings)
    {
        if (string.Equals(settings.CameraType, LocalCameraType, StringComparison.OrdinalIgnoreCase))
        {
            return EnumerateLocalCameraOptions()
                .FirstOrDefault(option => IsSavedCameraOption(option, settings));
        }

        if (string.Equals(settings.CameraType, GigelinkCameraType, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(settings.DeviceId))
        {
            return CameraSelectionOption.CreateSavedGigelinkCamera(
                settings.DeviceId,
                settings.DeviceName,
                settings.DeviceSerialNumber,
                settings.DeviceUserId,
                settings.DeviceModelName);
        }

        return null;
    }

    /// <summary>
    /// Only local and Gigelink count; "ip", unknown text and null all give false.
    /// </summary>
    public static bool IsSupportedFrameSourceType(string? cameraType)
    {
        return string.Equals(cameraType, LocalCameraType, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(cameraType, GigelinkCameraType, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An IP setting matches any IP option. Otherwise the types must agree and be local or
    /// Gigelink. Gigelink then matches on DeviceId alone, while local matches on DeviceId,
    /// DeviceName or DisplayName. Example: a local camera whose moniker changed still matches if
    /// its name equals the saved DeviceName.
    /// </summary>
    public static bool IsSavedCameraOption(
        CameraSelectionOption option,
        CameraConnectionSettings settings)
    {
        if (string.Equals(settings.CameraType, IpCameraType, StringComparison.OrdinalIgnoreCase))
        {
            return string.Equals(option.CameraType, IpCameraType, StringComparison.OrdinalIgnoreCase);
        }

        if (!string.Equals(option.CameraType, settings.CameraType, StringComparison.OrdinalIgnoreCase) ||
            !IsSupportedFrameSourceType(option.CameraType))
        {
            return false;
        }

        if (string.Equals(option.CameraType, GigelinkCameraType, StringComparison.OrdinalIgnoreCase))
        {
            return HasSameCameraText(option.DeviceId, settings.DeviceId);
        }

        return HasSameCameraText(option.DeviceId, settings.DeviceId) ||
            HasSameCameraText(option.DeviceName, settings.DeviceName) ||
            HasSameCameraText(option.DisplayName, settings.DeviceName);
    }

    /// <summary>
    /// DeviceId takes the DirectShow moniker string, and the friendly name is used as both name and
    /// display text.
    /// </summary>
    private static List<CameraSelectionOption> EnumerateLocalCameraOptions()
    {
        var options = new List<CameraSelectionOption>();

        try
        {
            foreach (FilterInfo device in new FilterInfoCollection(FilterCategory.VideoInputDevice))
            {
                options.Add(CameraSelectionOption.CreateLocalCamera(device.MonikerString, device.Name));
            }
        }
        catch
        {
            return options;
        }

        return options;
    }

    /// <summary>
    /// Lists the Gigelink cameras the SDK finds. A failing search yields no devices and its message
    /// as the status, so the caller never sees an exception.
    /// </summary>
    internal static ZVisionGigelinkDiscoveryResult GetGigelinkDiscovery(bool refresh)
    {
        try
        {
            var devices = Gigelink.GigelinkCameraList.Discover()
                .Select(device => new ZVisionGigelinkDeviceInfo(device.Key, device.DisplayName, device.ModelName, device.SerialNumber, device.UserId))
                .ToList();
            return new ZVisionGigelinkDiscoveryResult(
                devices,
                devices.Count == 0 ? "Gigelink 카메라를 찾지 못했습니다." : $"Gigelink 카메라 {devices.Count}대 검색됨");
        }
        catch (Exception ex)
        {
            return new ZVisionGigelinkDiscoveryResult([], $"Gigelink 카메라 검색 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// Fields that are blank on either side never match, so empty saved fields cannot pair with
    /// empty option fields; the comparison trims and ignores case.
    /// </summary>
    private static bool HasSameCameraText(string? left, string? right)
    {
        return !string.IsNullOrWhiteSpace(left) &&
            !string.IsNullOrWhiteSpace(right) &&
            string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// The parameterless constructor and settable properties let JsonSerializer fill the object. JSON
/// properties that are missing keep the defaults below: local type and empty strings.
/// </summary>
internal sealed class CameraConnectionSettings
{
    public CameraConnectionSettings()
    {
    }

    public CameraConnectionSettings(
        string cameraType,
        string deviceId,
        string deviceName,
        string deviceSerialNumber,
        string deviceUserId,
        string deviceModelName,
        string ipAddress,
        string port)
    {
        CameraType = cameraType;
        DeviceId = deviceId;
        DeviceName = deviceName;
        DeviceSerialNumber = deviceSerialNumber;
        DeviceUserId = deviceUserId;
        DeviceModelName = deviceModelName;
        IpAddress = ipAddress;
        Port = port;
    }

    public string CameraType { get; set; } = ZVisionCameraSettingsService.LocalCameraType;
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string DeviceSerialNumber { get; set; } = string.Empty;
    public string DeviceUserId { get; set; } = string.Empty;
    public string DeviceModelName { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public string Port { get; set; } = string.Empty;
}

/// <summary>
/// Immutable and created only through the factory methods. DeviceId identifies the device, and
/// DisplayName is the label shown to the user.
/// </summary>
internal sealed class CameraSelectionOption
{
    private CameraSelectionOption(
        string cameraType,
        string deviceId,
        string deviceName,
        string displayName,
        string deviceSerialNumber = "",
        string deviceUserId = "",
        string deviceModelName = "")
    {
        CameraType = cameraType;
        DeviceId = deviceId;
        DeviceName = deviceName;
        DisplayName = displayName;
        DeviceSerialNumber = deviceSerialNumber;
        DeviceUserId = deviceUserId;
        DeviceModelName = deviceModelName;
    }

    public string CameraType { get; }
    public string DeviceId { get; }
    public string DeviceName { get; }
    public string DisplayName { get; }
    public string DeviceSerialNumber { get; }
    public string DeviceUserId { get; }
    public string DeviceModelName { get; }

    public static CameraSelectionOption CreateLocalCamera(string deviceId, string deviceName)
    {
        return new CameraSelectionOption(
            ZVisionCameraSettingsService.LocalCameraType,
            deviceId,
            deviceName,
            deviceName);
    }

    public static CameraSelectionOption CreateGigelinkCamera(ZVisionGigelinkDeviceInfo device)
    {
        // DeviceName falls back to the display name when the model is blank, while DeviceModelName
        // still keeps the raw, possibly blank model.
        var modelName = string.IsNullOrWhiteSpace(device.ModelName) ? device.DisplayName : device.ModelName;

        return new CameraSelectionOption(
            ZVisionCameraSettingsService.GigelinkCameraType,
            device.DeviceKey,
            modelName,
            "Gigelink · " + device.DisplayName,
            device.SerialNumber,
            device.DeviceUserId,
            device.ModelName);
    }

    public static CameraSelectionOption CreateSavedGigelinkCamera(
        string deviceId,
        string deviceName,
        string deviceSerialNumber,
        string deviceUserId,
        string deviceModelName)
    {
        // The label uses the model, then the name, then the id. Example: model "", name "", id
        // "K1" yields "Gigelink · K1" followed by the saved/not-found suffix.
        var labelName = string.IsNullOrWhiteSpace(deviceModelName)
            ? (string.IsNullOrWhiteSpace(deviceName) ? deviceId : deviceName)
            : deviceModelName;

        return new CameraSelectionOption(
            ZVisionCameraSettingsService.GigelinkCameraType,
            deviceId,
            deviceName,
            "Gigelink · " + labelName + " (저장됨, 현재 미검색)",
            deviceSerialNumber,
            deviceUserId,
            deviceModelName);
    }

    /// <summary>
    /// DeviceId is empty because IP options are matched by type alone.
    /// </summary>
    public static CameraSelectionOption CreateIpCamera()
    {
        return new CameraSelectionOption(
            ZVisionCameraSettingsService.IpCameraType,
            string.Empty,
            "IP Camera",
            "IP 카메라 직접 입력");
    }
}

internal sealed record CameraSelectionOptionsResult(
    IReadOnlyList<CameraSelectionOption> Options,
    string GigelinkStatus);

internal sealed record ZVisionGigelinkDeviceInfo(
    string DeviceKey,
    string DisplayName,
    string ModelName,
    string SerialNumber,
    string DeviceUserId);

/// <summary>
/// StatusMessage may be null; BuildCameraOptions replaces a null with its default waiting text.
/// </summary>
internal sealed record ZVisionGigelinkDiscoveryResult(
    IReadOnlyList<ZVisionGigelinkDeviceInfo> Devices,
    string? StatusMessage);
