/*
 * Declares the immutable records that carry app-settings data as JSON, nested privately inside App
 * so only App's code can use them. Each positional parameter becomes a property, and its
 * JsonPropertyName attribute fixes the snake_case key that System.Text.Json reads and writes.
 * Parameters without an attribute, such as Uuid, Platform and Sitecode, fall back to the
 * serializer's own naming. AppSettingsAppPayload groups one device's identity, site, server and
 * document-endpoint choices with its enabled and developer flags.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Net.WebSockets;

namespace DalraRa
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private sealed partial record AppSettingsZServerPayload
        {
        }

        /// <summary>
        /// Four feature flags of a server, read from the keys relay, zmessage, zdocs and zview.
        /// They are plain bools, so a key absent from the JSON gives false when the constructor is
        /// bound, not null.
        /// </summary>
        private sealed record AppSettingsZServerCapabilitiesPayload(
            [property: JsonPropertyName("relay")] bool Relay,
            [property: JsonPropertyName("zmessage")] bool ZMessage,
            [property: JsonPropertyName("zdocs")] bool ZDocs,
            [property: JsonPropertyName("zview")] bool ZView);

        /// <summary>
        /// Nullable ints and strings here turn absent or null keys into null rather than failing,
        /// while IsDefault falls back to false. UpdatedAt is kept as raw text and is not parsed
        /// into a date.
        /// </summary>
        private sealed record AppSettingsZDocPayload(
            [property: JsonPropertyName("id")] int? Id,
            [property: JsonPropertyName("sitecode")] string? Sitecode,
            [property: JsonPropertyName("name")] string? Name,
            [property: JsonPropertyName("base_url")] string? BaseUrl,
            [property: JsonPropertyName("internal_base_url")] string? InternalBaseUrl,
            [property: JsonPropertyName("is_default")] bool IsDefault,
            [property: JsonPropertyName("updated_at")] string? UpdatedAt);

        private sealed partial record AppSettingsAppPayload(
            string? Uuid,
            [property: JsonPropertyName("web_mode")] string? WebMode,
            string? Platform,
            [property: JsonPropertyName("os_info")] string? OsInfo,
            [property: JsonPropertyName("app_version")] string? AppVersion,
            [property: JsonPropertyName("device_name")] string? DeviceName,
            string? Sitecode,
            [property: JsonPropertyName("site_name")] string? SiteName,
            [property: JsonPropertyName("site_server_value_id")] int? SiteServerValueId,
            [property: JsonPropertyName("site_server_field_name")] string? SiteServerFieldName,
            [property: JsonPropertyName("site_server_name")] string? SiteServerName,
            [property: JsonPropertyName("site_server_url")] string? SiteServerUrl,
            [property: JsonPropertyName("effective_site_url")] string? EffectiveSiteUrl,
            [property: JsonPropertyName("zserver_endpoint_id")] int? ZServerEndpointId,
            [property: JsonPropertyName("zserver_name")] string? ZServerName,
            [property: JsonPropertyName("zserver_url")] string? ZServerUrl,
            [property: JsonPropertyName("zdoc_endpoint_id")] int? ZDocEndpointId,
            [property: JsonPropertyName("zdoc_name")] string? ZDocName,
            [property: JsonPropertyName("zdoc_url")] string? ZDocUrl,
            [property: JsonPropertyName("is_enabled")] bool IsEnabled,
            [property: JsonPropertyName("is_developer_device")] bool IsDeveloperDevice);
    }
}
