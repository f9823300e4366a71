/*
 * Represents a settings profile whose id is reduced to a restricted character set, and prefixes
 * the config keys of every profile except the default. FromProfileId maps blank input, or input
 * that normalizes to "default", to the shared Default instance.
 */
using System;
using System.Text;

namespace ZVision;

/// <summary>
/// Keeps ZVision UI settings isolated by profile; the default profile uses
/// the unprefixed config keys.
/// </summary>
internal sealed class ZVisionSettingsProfile
{
    private const string DefaultProfileId = "default";
    private const string ProfileConfigKeyPrefix = "profiles";

    private ZVisionSettingsProfile(string id, bool isDefault)
    {
        Id = id;
        IsDefault = isDefault;
    }

    public static ZVisionSettingsProfile Default { get; } = new(DefaultProfileId, true);

    public string Id { get; }

    public bool IsDefault { get; }

    public static string DefaultId => DefaultProfileId;

    /// <summary>
    /// For example, id "line_a" with key "camera" gives "profiles.line_a.camera", while the default
    /// profile returns "camera" unchanged.
    /// </summary>
    public string BuildConfigKey(string configKey)
    {
        if (IsDefault)
        {
            return configKey;
        }

        return $"{ProfileConfigKeyPrefix}.{Id}.{configKey}";
    }

    public static ZVisionSettingsProfile FromProfileId(string? profileId)
    {
        if (string.IsNullOrWhiteSpace(profileId))
        {
            return Default;
        }

        string normalized = NormalizeProfileId(profileId);
        return IsDefaultProfileId(normalized)
            ? Default
            : new ZVisionSettingsProfile(normalized, false);
    }

    /// <summary>
    /// The comparison trims and ignores case, so " Default " counts as the default id.
    /// </summary>
    public static bool IsDefaultProfileId(string? profileId)
    {
        return string.Equals(profileId?.Trim(), DefaultProfileId, StringComparison.OrdinalIgnoreCase);
    }

    public static string NormalizeProfileId(string profile)
    {
        StringBuilder normalized = new();
        string trimmed = profile.Trim();
        for (int index = 0; index < trimmed.Length; index++)
        {
            char current = trimmed[index];
            if (char.IsLetterOrDigit(current) || current == '-' || current == '_' || current == '.')
            {
                normalized.Append(current);
                continue;
            }

            if (char.IsWhiteSpace(current))
            {
                normalized.Append('_');
            }
        }

        string value = normalized.ToString().Trim('.', '_', '-');
        return string.IsNullOrWhiteSpace(value) ? DefaultProfileId : value;
    }
}
