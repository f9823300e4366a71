using DalraRa;
using Xunit;

namespace Ralmenix.Tests.DalraRa;

public class DalraRaLabelTemplateTests
{
    [Fact]
    public void D001_label_draws_the_product_values_into_its_text_barcode_and_qr_commands()
    {
        var runtime = new RecordingRuntime();

        // A lowercase template code and the uppercase "PRODUCTNAME" key still resolve, so both
        // lookups ignore case.
        Assert.True(LabelPrinterTemplates.TryBuildTemplateFromJson(
            "d001",
            "{\"PRODUCTNAME\":\"볼트\",\"productCode\":\"P-100\",\"productionDate\":\"2025-01-02\",\"quantity\":50,\"productionLot\":\"L7\",\"qrContent\":\"QR-1\"}",
            runtime,
            out var result,
            out _));

        // This is the same count the hub reports for a D001 print.
        Assert.Equal(18, result.Commands.Count);
        Assert.Equal("BOX 30,30", runtime.Calls[0]);
        Assert.Equal(8, runtime.Calls.Count(call => call.StartsWith("TEXT")));
        Assert.Contains("TEXT 270,65 볼트", runtime.Calls);
        Assert.Contains("TEXT 270,335 50", runtime.Calls);
        Assert.Contains("TEXT 270,425 L7", runtime.Calls);
        Assert.Contains("BARCODE 330,140 P-100", runtime.Calls);
        Assert.Contains("QR 300,530 QR-1", runtime.Calls);
        // A JSON array in place of an object fails with INVALID_DATA rather than throwing.
        Assert.False(LabelPrinterTemplates.TryBuildTemplateFromJson("D001", "[1]", runtime, out _, out var errorCode));
        Assert.Equal("INVALID_DATA", errorCode);
    }

    /// <summary>
    /// Records each call's position and content, and returns empty bytes. Only the order, the count
    /// and the drawn values are checked.
    /// </summary>
    private sealed class RecordingRuntime : ITscLabelCommandRuntime
    {
        public List<string> Calls { get; } = [];

        public byte[] Box(int x1, int y1, int x2, int y2, int thickness) => Record($"BOX {x1},{y1}");

        public byte[] Bar(int x, int y, int width, int height) => Record($"BAR {x},{y}");

        public byte[] BitmapText(int x, int y, int rotation, string text, string fontName, float fontSize, int bitmapWidth, int bitmapHeight, LabelBitmapDitherMode ditherMode) => Record($"TEXT {x},{y} {text}");

        public byte[] BarCode(int x, int y, string codeType, int height, int humanReadable, int rotation, int narrow, int wide, string content) => Record($"BARCODE {x},{y} {content}");

        public byte[] QrCode(int x, int y, string errorCorrectionLevel, int cellWidth, string mode, int rotation, string content) => Record($"QR {x},{y} {content}");

        private byte[] Record(string call)
        {
            Calls.Add(call);
            return [];
        }
    }
}
