/*
 * Nested records give the shape of the JSON exchanged about a site: one MES mapping per device,
 * and a site-values response carrying values and field aliases. Fetch-result records carry either
 * the parsed payload, a not-found flag or an error message.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Threading.Channels;
using System.Windows;
using Microsoft.Data.Sqlite;

namespace DalraRa
{
    public partial class App : System.Windows.Application
    {
        private sealed partial record AppSettingsAppPayload
        {
        }

        /// <summary>
        /// Each positional parameter is bound to a snake_case JSON key by its attribute. Each
        /// hierarchy index (location, line, process, facility) and the factory code sit beside a
        /// matching alias name. A key absent from the JSON leaves its parameter at the type
        /// default: 0, false or null.
        /// </summary>
        private sealed record AppSettingsMesMappingPayload(
            [property: JsonPropertyName("id")] long Id,
            [property: JsonPropertyName("mes_uuid")] string MesUuid,
            [property: JsonPropertyName("client_uuid")] string ClientUuid,
            [property: JsonPropertyName("sitecode")] string Sitecode,
            [property: JsonPropertyName("device_name")] string DeviceName,
            [property: JsonPropertyName("factorycode")] string FactoryCode,
            [property: JsonPropertyName("factorycode_alias_name")] string FactoryCodeAliasName,
            [property: JsonPropertyName("locationidx")] int LocationIdx,
            [property: JsonPropertyName("locationidx_alias_name")] string LocationIdxAliasName,
            [property: JsonPropertyName("lineidx")] int LineIdx,
            [property: JsonPropertyName("lineidx_alias_name")] string LineIdxAliasName,
            [property: JsonPropertyName("processidx")] int ProcessIdx,
            [property: JsonPropertyName("processidx_alias_name")] string ProcessIdxAliasName,
            [property: JsonPropertyName("facilityidx")] int FacilityIdx,
            [property: JsonPropertyName("facilityidx_alias_name")] string FacilityIdxAliasName,
            [property: JsonPropertyName("is_primary")] bool IsPrimary,
            [property: JsonPropertyName("sort_order")] int SortOrder);

        /// <summary>
        /// Lets a caller tell an empty answer (IsNotFound) from a failure (ErrorMessage) without
        /// catching exceptions; Payload is null-able for both cases.
        /// </summary>
        private sealed record AppSiteValuesFetchResult(
            AppSiteValuesApiResponse? Payload,
            bool IsNotFound,
            string? ErrorMessage);

        /// <summary>
        /// Result and Sitecode carry no attribute, so they match JSON keys by their own names,
        /// subject to the serializer options' naming policy and case rules.
        /// </summary>
        private sealed record AppSiteValuesApiResponse(
            string Result,
            string Sitecode,
            [property: JsonPropertyName("site_values")] AppSettingsSiteValuePayload[] SiteValues,
            [property: JsonPropertyName("field_aliases")] AppSettingsFieldAliasPayload[] FieldAliases);

        private sealed partial record AppHidDeviceRulesFetchResult(
            AppHidDeviceRulesApiResponse? Payload,
            bool IsNotFound,
            string? ErrorMessage);
    }
}
