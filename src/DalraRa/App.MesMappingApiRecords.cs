/*
 * Nested records inside App that carry the outcomes of local and server MES mapping saves and
 * deletes, map JSON from the generate and save API responses, and snapshot service auto-start
 * targets.
 */
using System.Windows;

namespace DalraRa
{
    public partial class App : Application
    {
        private sealed partial record AppMesMappingLocalSaveResult;

        private sealed record AppMesMappingLocalDeleteResult(
            bool IsSuccess,
            string Message,
            int ConfigVersion);

        private sealed record AppMesMappingServerSaveResult(
            bool IsSuccess,
            string Message,
            int ConfigVersion);

        /// <summary>
        /// Only Data has an explicit JSON name, "data"; Result's JSON name depends on the
        /// serializer's naming options.
        /// </summary>
        private sealed record AppMesMappingGenerateApiResponse(
            string Result,
            [property: System.Text.Json.Serialization.JsonPropertyName("data")] AppMesMappingGenerateDataPayload Data);

        private sealed record AppMesMappingGenerateDataPayload(
            [property: System.Text.Json.Serialization.JsonPropertyName("mes_uuid")] string MesUuid);

        /// <summary>
        /// ConfigVersion is read from the snake_case field "config_version".
        /// </summary>
        private sealed record AppMesMappingSaveApiResponse(
            string Result,
            [property: System.Text.Json.Serialization.JsonPropertyName("config_version")] int ConfigVersion);

        internal sealed record AppServiceAutoStartTargetSnapshot(
            string Identity,
            string TransportLabel,
            string Title,
            string TargetKey,
            string TargetDetail,
            bool IsEnabled);
    }
}
