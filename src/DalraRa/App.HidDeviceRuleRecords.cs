/*
 * Private records nested in App that System.Text.Json can bind HID device rule API responses to: a
 * response carrying enabled-device rules and exclusion rules. JsonPropertyName maps snake_case
 * keys, while unattributed properties depend on the serializer options for their JSON names.
 */
using System.Text.Json.Serialization;
using System.Windows;

namespace DalraRa;

public partial class App : Application
{
    private sealed partial record AppHidDeviceRulesFetchResult;

    /// <summary>
    /// Top-level response body, with the "rules" and "excluded_rules" arrays bound to Rules and
    /// ExcludedRules.
    /// </summary>
    private sealed record AppHidDeviceRulesApiResponse(
        string Result,
        [property: JsonPropertyName("rules")] AppHidDeviceRulePayload[] Rules,
        [property: JsonPropertyName("excluded_rules")] AppHidDeviceExcludeRulePayload[] ExcludedRules);

    /// <summary>
    /// Vid and Pid are non-nullable here, unlike in the exclusion record, and timestamps stay
    /// unparsed strings.
    /// </summary>
    private sealed record AppHidDeviceRulePayload(
        long Id,
        string Vid,
        string Pid,
        [property: JsonPropertyName("hid_key")] string HidKey,
        [property: JsonPropertyName("device_kind")] string DeviceKind,
        [property: JsonPropertyName("reader_mode")] string ReaderMode,
        [property: JsonPropertyName("display_name")] string DisplayName,
        [property: JsonPropertyName("is_enabled")] bool IsEnabled,
        [property: JsonPropertyName("created_at")] string CreatedAt,
        [property: JsonPropertyName("updated_at")] string UpdatedAt);

    /// <summary>
    /// Vid, Pid and Reason are nullable, so an exclusion can omit them.
    /// </summary>
    private sealed record AppHidDeviceExcludeRulePayload(
        long Id,
        string? Vid,
        string? Pid,
        [property: JsonPropertyName("hid_key")] string HidKey,
        [property: JsonPropertyName("display_name")] string DisplayName,
        string? Reason,
        [property: JsonPropertyName("is_enabled")] bool IsEnabled,
        [property: JsonPropertyName("created_at")] string CreatedAt,
        [property: JsonPropertyName("updated_at")] string UpdatedAt);

    /// <summary>
    /// Keeps only the device kind and reader mode, without identifiers or timestamps.
    /// </summary>
    private sealed record RegisteredHidDeviceRule(
        string DeviceKind,
        string ReaderMode);

    private sealed partial record AppBootstrapFetchResult(
        AppBootstrapApiResponse? Payload,
        bool IsNotFound,
        string? ErrorMessage);
}
