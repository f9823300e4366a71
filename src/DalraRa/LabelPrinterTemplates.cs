using System.Text.Json;

namespace DalraRa;

/// <summary>
/// A barcodePrint bridge request: PRINT_NAME, TEMPLATE_CODE and the raw JSON text of DATA.
/// </summary>
internal sealed record BarcodePrintBridgeRequest(string PrintName, string TemplateCode, string DataJson)
{
    public static BarcodePrintBridgeRequest Empty { get; } = new(string.Empty, string.Empty, string.Empty);
}

/// <summary>
/// Outcome of one barcodePrint call; ShouldNotifyResult tells whether the caller wants a reply.
/// </summary>
internal sealed record BarcodePrintHandleResult(
    bool IsSuccess,
    string ErrorCode,
    string Message,
    string RouteName,
    string TemplateCode,
    string ResultMode,
    int CommandCount,
    bool ShouldNotifyResult)
{
    public static BarcodePrintHandleResult Fail(string errorCode, string message, bool shouldNotify)
    {
        return new BarcodePrintHandleResult(false, errorCode, message, string.Empty, string.Empty, string.Empty, 0, shouldNotify);
    }

    public static BarcodePrintHandleResult Success(string routeName, string templateCode, string resultMode, int commandCount, bool shouldNotify)
    {
        return new BarcodePrintHandleResult(true, string.Empty, "라벨 출력 명령을 생성했습니다.", routeName, templateCode, resultMode, commandCount, shouldNotify);
    }
}

internal static class LabelPrinterErrorCodes
{
    public static string GetDefaultMessage(string errorCode)
    {
        return errorCode switch
        {
            "INVALID_DATA" => "라벨 출력 데이터가 올바르지 않습니다.",
            "TEMPLATE_NOT_FOUND" => "라벨 템플릿을 찾을 수 없습니다.",
            "PRINTER_NOT_FOUND" => "사용 가능한 라벨 프린터가 없습니다.",
            _ => "라벨 출력 중 오류가 발생했습니다.",
        };
    }
}

/// <summary>
/// The printer commands of one label, one byte array per command.
/// </summary>
internal sealed record LabelPrinterTemplateBuildResult(IReadOnlyList<byte[]> Commands)
{
    public static LabelPrinterTemplateBuildResult Empty { get; } = new(Array.Empty<byte[]>());
}

internal static class LabelPrinterTemplates
{
    private static readonly LabelTemplateService TemplateService = new();

    public static bool TryBuildTemplateFromJson(
        string templateCode,
        string payloadJson,
        ITscLabelCommandRuntime runtime,
        out LabelPrinterTemplateBuildResult result,
        out string errorCode)
    {
        return TemplateService.TryBuildProductLabelFromJson(templateCode, payloadJson, runtime, out result, out errorCode);
    }
}

/// <summary>
/// The values a product label draws. Keys of the DATA object match the member names in any case
/// (productName, productCode, productionDate, quantity, productionLot, workerName, qrContent); a
/// missing key reads as empty, a number as its JSON text.
/// </summary>
internal sealed record ProductLabelData(
    string ProductName,
    string ProductCode,
    string ProductionDate,
    string Quantity,
    string ProductionLot,
    string WorkerName,
    string QrContent)
{
    public static bool TryParseJson(string json, out ProductLabelData data)
    {
        data = new ProductLabelData(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            data = new ProductLabelData(
                Read(root, nameof(ProductName)),
                Read(root, nameof(ProductCode)),
                Read(root, nameof(ProductionDate)),
                Read(root, nameof(Quantity)),
                Read(root, nameof(ProductionLot)),
                Read(root, nameof(WorkerName)),
                Read(root, nameof(QrContent)));
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    internal static string Read(JsonElement root, string name)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString() ?? string.Empty,
                    JsonValueKind.Number => property.Value.GetRawText(),
                    _ => string.Empty,
                };
            }
        }

        return string.Empty;
    }
}
