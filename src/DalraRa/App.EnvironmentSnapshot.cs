/*
 * Declares two immutable records inside the partial App class. One reads a site field-alias entry
 * whose JSON keys are snake_case. The other bundles device, license, site, server options, MES
 * mappings, config version and auto-start targets into one value.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace DalraRa;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// JsonPropertyName on each property maps the snake_case keys, while Id and Sitecode bind by
    /// their own names.
    /// </summary>
    private sealed record AppSettingsFieldAliasPayload(
        int Id,
        string Sitecode,
        [property: JsonPropertyName("field_name")] string FieldName,
        [property: JsonPropertyName("field_value")] string FieldValue,
        [property: JsonPropertyName("alias_name")] string AliasName,
        [property: JsonPropertyName("sort_order")] int SortOrder,
        [property: JsonPropertyName("is_enabled")] bool IsEnabled,
        [property: JsonPropertyName("created_at")] string CreatedAt,
        [property: JsonPropertyName("updated_at")] string UpdatedAt);

    /// <summary>
    /// Positional record, so with-expressions yield changed copies while the original stays fixed.
    /// </summary>
    internal sealed record AppEnvironmentSnapshot(
        string DeviceName,
        string WebMode,
        string LicenseKey,
        bool IsDeveloperDevice,
        string Sitecode,
        string SiteServerValueId,
        IReadOnlyList<AppEnvironmentOption> SiteServerOptions,
        IReadOnlyList<AppMesMappingSnapshot> MesMappings,
        int ConfigVersion,
        IReadOnlyList<AppServiceAutoStartTargetSnapshot> ServiceAutoStartTargets);
}
