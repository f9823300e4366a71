/*
 * Handles a label-print request that arrives as a JSON payload. It parses PRINT_NAME,
 * TEMPLATE_CODE and DATA, picks an enabled route from this device's label printer settings, and
 * runs that route's template over DATA with a runtime that encodes each command as readable text.
 * Every outcome comes back as a BarcodePrintHandleResult. Its last flag, whether the caller should
 * be told the result, depends only on the matched route's result mode, so failures before a route
 * is found always carry false.
 */
using System.Text;
using System.Text.Json;
using Ralmenix.Shared;

namespace DalraRa;

internal sealed class DalraRaBarcodePrintService
{
    private readonly LocalAppConfigStore localAppConfigStore;
    /// <summary>
    /// Key passed to the config store so each call reads the settings kept for this device.
    /// </summary>
    private readonly string deviceUuid;

    public DalraRaBarcodePrintService(LocalAppConfigStore localAppConfigStore, string deviceUuid)
    {
        this.localAppConfigStore = localAppConfigStore;
        this.deviceUuid = deviceUuid;
    }

    /// <summary>
    /// Checks run in a fixed order: payload, route, feature switch, then template build. Because
    /// the route lookup comes before the IsEnabled check, a disabled feature still reports
    /// TEMPLATE_NOT_FOUND for an unknown template and PRINTER_NOT_FOUND only for a known one.
    /// </summary>
    public BarcodePrintHandleResult HandleBridgeCall(string payloadJson)
    {
        if (!TryParseRequest(payloadJson, out BarcodePrintBridgeRequest request))
        {
            return BarcodePrintHandleResult.Fail("INVALID_DATA", LabelPrinterErrorCodes.GetDefaultMessage("INVALID_DATA"), false);
        }

        // Settings are fetched on every call rather than held in a field.
        LocalLabelPrinterFeatureSettings settings = localAppConfigStore.GetLabelPrinterSettings(deviceUuid);
        LocalLabelPrinterRouteEntry? matchedRoute = FindMatchedRoute(settings, request.PrintName, request.TemplateCode);
        if (matchedRoute is null)
        {
            string errorCode = string.IsNullOrWhiteSpace(request.TemplateCode) ? "INVALID_DATA" : "TEMPLATE_NOT_FOUND";
            return BarcodePrintHandleResult.Fail(errorCode, LabelPrinterErrorCodes.GetDefaultMessage(errorCode), false);
        }

        if (!settings.IsEnabled)
        {
            return BarcodePrintHandleResult.Fail("PRINTER_NOT_FOUND", LabelPrinterErrorCodes.GetDefaultMessage("PRINTER_NOT_FOUND"), ShouldNotifyResult(matchedRoute.ResultMode));
        }

        // A new recording runtime is made for each call. On success only the number of commands it
        // produced is returned, not their bytes.
        RecordingTscLabelCommandRuntime runtime = new RecordingTscLabelCommandRuntime();
        if (!LabelPrinterTemplates.TryBuildTemplateFromJson(matchedRoute.TemplateCode, request.DataJson, runtime, out LabelPrinterTemplateBuildResult buildResult, out string buildErrorCode))
        {
            return BarcodePrintHandleResult.Fail(buildErrorCode, LabelPrinterErrorCodes.GetDefaultMessage(buildErrorCode), ShouldNotifyResult(matchedRoute.ResultMode));
        }

        return BarcodePrintHandleResult.Success(matchedRoute.RouteName, matchedRoute.TemplateCode, matchedRoute.ResultMode, buildResult.Commands.Count, ShouldNotifyResult(matchedRoute.ResultMode));
    }

    /// <summary>
    /// Malformed JSON is caught as JsonException and reported as false. When the JSON parses but
    /// TEMPLATE_CODE or DATA is blank, the filled request is still handed back alongside false;
    /// otherwise a failed parse leaves it as Empty.
    /// </summary>
    private static bool TryParseRequest(string payloadJson, out BarcodePrintBridgeRequest request)
    {
        request = BarcodePrintBridgeRequest.Empty;
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(payloadJson);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            string printName = GetStringValue(root, "PRINT_NAME");
            string templateCode = GetStringValue(root, "TEMPLATE_CODE");
            string dataJson = GetRawJson(root, "DATA");
            request = new BarcodePrintBridgeRequest(printName, templateCode, dataJson);
            // Template code and data are required, while PRINT_NAME is optional and only steers
            // route choice. DATA given as JSON null yields the text "null", which passes this
            // check.
            return !string.IsNullOrWhiteSpace(templateCode) && !string.IsNullOrWhiteSpace(dataJson);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only enabled routes are considered, and request values are trimmed before comparing. A named
    /// match needs both the route name and the template code to agree ignoring case. If no route
    /// matches by name, or no name was given, the first enabled route with that template code wins.
    /// Example: PRINT_NAME " line2 " with TEMPLATE_CODE "box" first looks for an enabled route
    /// named LINE2 with template BOX, then falls back to the first enabled BOX route.
    /// </summary>
    private static LocalLabelPrinterRouteEntry? FindMatchedRoute(LocalLabelPrinterFeatureSettings settings, string printName, string templateCode)
    {
        LocalLabelPrinterRouteEntry[] enabledRoutes = settings.Routes.Where(route => route.IsEnabled).ToArray();
        if (enabledRoutes.Length == 0)
        {
            return null;
        }

        string normalizedPrintName = (printName ?? string.Empty).Trim();
        string normalizedTemplateCode = (templateCode ?? string.Empty).Trim();

        if (!string.IsNullOrWhiteSpace(normalizedPrintName))
        {
            LocalLabelPrinterRouteEntry? explicitRoute = enabledRoutes.FirstOrDefault(route =>
                string.Equals(route.RouteName, normalizedPrintName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(route.TemplateCode, normalizedTemplateCode, StringComparison.OrdinalIgnoreCase));
            if (explicitRoute is not null)
            {
                return explicitRoute;
            }
        }

        return enabledRoutes.FirstOrDefault(route => string.Equals(route.TemplateCode, normalizedTemplateCode, StringComparison.OrdinalIgnoreCase));
    }

    private static string GetStringValue(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out JsonElement property))
        {
            return string.Empty;
        }

        // Strings are trimmed, and numbers keep their JSON text, so 12.50 stays "12.50". Booleans
        // become lowercase words, and null, objects and arrays become empty.
        return property.ValueKind switch
        {
            JsonValueKind.String => (property.GetString() ?? string.Empty).Trim(),
            JsonValueKind.Number => property.ToString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => string.Empty,
        };
    }

    private static string GetRawJson(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out JsonElement property))
        {
            return string.Empty;
        }

        // Returns the value's raw JSON text whatever its kind, so DATA may be an object, array or
        // scalar and reaches the template builder unparsed.
        return property.ValueKind == JsonValueKind.Undefined ? string.Empty : property.GetRawText();
    }

    /// <summary>
    /// Only the mode "return_to_works", compared after trimming and ignoring case, asks for
    /// notification; null or any other mode gives false.
    /// </summary>
    private static bool ShouldNotifyResult(string resultMode)
    {
        return string.Equals((resultMode ?? string.Empty).Trim(), "return_to_works", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Implements the command runtime by encoding each command as UTF-8 text: a tag such as BOX or
    /// QRCODE followed by its arguments joined with '|'. For example, Box(10, 20, 300, 200, 2)
    /// gives "BOX|10|20|300|200|2".
    /// </summary>
    private sealed class RecordingTscLabelCommandRuntime : ITscLabelCommandRuntime
    {
        public byte[] Box(int x1, int y1, int x2, int y2, int thickness)
        {
            return Encode($"BOX|{x1}|{y1}|{x2}|{y2}|{thickness}");
        }

        public byte[] Bar(int x, int y, int width, int height)
        {
            return Encode($"BAR|{x}|{y}|{width}|{height}");
        }

        public byte[] BitmapText(
            int x,
            int y,
            int rotation,
            string text,
            string fontName,
            float fontSize,
            int bitmapWidth,
            int bitmapHeight,
            LabelBitmapDitherMode ditherMode)
        {
            return Encode($"BITMAP|{x}|{y}|{rotation}|{text}|{fontName}|{fontSize}|{bitmapWidth}|{bitmapHeight}|{ditherMode}");
        }

        public byte[] BarCode(
            int x,
            int y,
            string codeType,
            int height,
            int humanReadable,
            int rotation,
            int narrow,
            int wide,
            string content)
        {
            return Encode($"BARCODE|{x}|{y}|{codeType}|{height}|{humanReadable}|{rotation}|{narrow}|{wide}|{content}");
        }

        public byte[] QrCode(
            int x,
            int y,
            string errorCorrectionLevel,
            int cellWidth,
            string mode,
            int rotation,
            string content)
        {
            return Encode($"QRCODE|{x}|{y}|{errorCorrectionLevel}|{cellWidth}|{mode}|{rotation}|{content}");
        }

        private static byte[] Encode(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }
    }
}
