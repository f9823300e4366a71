using ZXing;
using ZXing.Common;

namespace ZVision;

/// <summary>
/// Reads the three regions of interest of one BGRA frame: the mean luma (0-255) that the conveyor
/// tracker compares with its empty-belt baseline, and the QR code text inside the region.
/// </summary>
internal static class ZVisionRoiAnalysis
{
    public static IReadOnlyList<ZVisionRoiFrameAnalysis> Analyze(
        byte[] bgra,
        int width,
        int height,
        IReadOnlyList<ZVisionRoiFrameBounds> roiBounds)
    {
        var reader = new BarcodeReaderGeneric
        {
            Options = new DecodingOptions
            {
                TryHarder = true,
                PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE }
            }
        };

        var analyses = new List<ZVisionRoiFrameAnalysis>(roiBounds.Count);
        foreach (var bounds in roiBounds)
        {
            var (cropWidth, cropHeight, crop) = Crop(bgra, width, height, bounds);
            var result = reader.Decode(crop, cropWidth, cropHeight, RGBLuminanceSource.BitmapFormat.BGRA32);
            analyses.Add(new ZVisionRoiFrameAnalysis(
                bounds.RoiNumber,
                AverageLuminance(crop),
                result is null ? ZVisionRoiQrResult.NotFound("Unread") : ZVisionRoiQrResult.Found(result.Text)));
        }

        return analyses;
    }

    /// <summary>
    /// The bounds are fractions of the frame. The crop is clamped inside the frame and is at least
    /// 1x1 px; the returned pixels are tightly packed BGRA rows.
    /// </summary>
    public static (int Width, int Height, byte[] Pixels) Crop(byte[] bgra, int width, int height, ZVisionRoiFrameBounds bounds)
    {
        var left = Math.Clamp((int)(bounds.Left * width), 0, width - 1);
        var top = Math.Clamp((int)(bounds.Top * height), 0, height - 1);
        var cropWidth = Math.Clamp((int)(bounds.Width * width), 1, width - left);
        var cropHeight = Math.Clamp((int)(bounds.Height * height), 1, height - top);

        var pixels = new byte[cropWidth * cropHeight * 4];
        for (var y = 0; y < cropHeight; y++)
        {
            Buffer.BlockCopy(bgra, ((top + y) * width + left) * 4, pixels, y * cropWidth * 4, cropWidth * 4);
        }

        return (cropWidth, cropHeight, pixels);
    }

    private static double AverageLuminance(byte[] bgra)
    {
        var sum = 0d;
        for (var i = 0; i < bgra.Length; i += 4)
        {
            sum += 0.114 * bgra[i] + 0.587 * bgra[i + 1] + 0.299 * bgra[i + 2];
        }

        return sum / (bgra.Length / 4);
    }
}

/// <summary>
/// The QR read of one region. Found carries the text with status "Detected"; NotFound carries an
/// empty value and the given status.
/// </summary>
internal sealed class ZVisionRoiQrResult
{
    private ZVisionRoiQrResult(bool success, string value, string status)
    {
        Success = success;
        Value = value;
        Status = status;
    }

    public bool Success { get; }

    public string Value { get; }

    public string Status { get; }

    public static ZVisionRoiQrResult Found(string value) => new(true, value, "Detected");

    public static ZVisionRoiQrResult NotFound(string status) => new(false, string.Empty, status);
}

internal sealed record ZVisionRoiFrameAnalysis(int RoiNumber, double AverageLuminance, ZVisionRoiQrResult Result);

/// <summary>
/// Left, Top, Width and Height are fractions (0..1) of the frame, the same as of the preview
/// canvas the regions are drawn on.
/// </summary>
internal sealed record ZVisionRoiFrameBounds(int RoiNumber, double Left, double Top, double Width, double Height);
