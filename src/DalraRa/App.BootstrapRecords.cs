/*
 * Declares private nested records that System.Text.Json binds to bootstrap and site-settings
 * payloads, mapping snake_case keys through JsonPropertyName attributes. The response holds one
 * app payload and a feature list, and each feature holds its own label routes.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Microsoft.Win32;

namespace DalraRa
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Result and App have no attribute, so they bind by their own names under the serializer's
        /// naming options. App and Features are nullable, so an absent key leaves them null.
        /// </summary>
        private sealed record AppBootstrapApiResponse(
            string Result,
            [property: JsonPropertyName("config_version")] int ConfigVersion,
            AppBootstrapAppPayload? App,
            [property: JsonPropertyName("features")] AppBootstrapFeaturePayload[]? Features);

        private sealed record AppBootstrapAppPayload(
            string Uuid,
            string Sitecode,
            [property: JsonPropertyName("site_name")] string? SiteName,
            [property: JsonPropertyName("site_server_value_id")] int? SiteServerValueId,
            [property: JsonPropertyName("site_server_name")] string? SiteServerName,
            [property: JsonPropertyName("site_server_url")] string? SiteServerUrl,
            [property: JsonPropertyName("effective_site_url")] string? EffectiveSiteUrl,
            [property: JsonPropertyName("web_mode")] string? WebMode);

        /// <summary>
        /// IsEnabled is nullable, so a missing is_enabled stays null rather than false. Params
        /// keeps each value as a JsonElement, so it can be read later by its JSON kind.
        /// </summary>
        private sealed record AppBootstrapFeaturePayload(
            [property: JsonPropertyName("feature_code")] string FeatureCode,
            [property: JsonPropertyName("feature_name")] string FeatureName,
            [property: JsonPropertyName("is_enabled")] bool? IsEnabled,
            [property: JsonPropertyName("params")] Dictionary<string, JsonElement>? Params,
            [property: JsonPropertyName("label_routes")] AppBootstrapLabelRoutePayload[]? LabelRoutes);

        /// <summary>
        /// IsEnabled and SortOrder are not nullable, so a route missing either key binds as false
        /// or 0.
        /// </summary>
        private sealed record AppBootstrapLabelRoutePayload(
            [property: JsonPropertyName("route_key")] string RouteKey,
            [property: JsonPropertyName("route_name")] string RouteName,
            [property: JsonPropertyName("template_code")] string TemplateCode,
            [property: JsonPropertyName("result_mode")] string ResultMode,
            [property: JsonPropertyName("pipe_name")] string? PipeName,
            [property: JsonPropertyName("js_function")] string? JsFunction,
            [property: JsonPropertyName("local_db_key")] string? LocalDbKey,
            [property: JsonPropertyName("is_enabled")] bool IsEnabled,
            [property: JsonPropertyName("sort_order")] int SortOrder);

        /// <summary>
        /// The timestamps stay strings, so no date parsing happens while binding.
        /// </summary>
        private sealed record AppSettingsSiteValuePayload(
            int Id,
            string Sitecode,
            [property: JsonPropertyName("field_name")] string FieldName,
            [property: JsonPropertyName("field_value")] string? FieldValue,
            [property: JsonPropertyName("created_at")] string? CreatedAt,
            [property: JsonPropertyName("updated_at")] string? UpdatedAt);
    }
}
