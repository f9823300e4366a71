using ZXing.OneD;
using ZXing.QrCode.Internal;

namespace DalraRa;

/// <summary>
/// One run of a one-dimensional barcode: a bar or a space, WidthUnits narrow modules wide.
/// </summary>
internal readonly record struct BarcodeSegment(bool IsBar, int WidthUnits);

/// <summary>
/// QR code modules of a text at error correction level M, over ZXing.Net.
/// </summary>
internal static class SimpleQrCodeEncoder
{
    /// <summary>
    /// Returns a square matrix indexed [y, x]; true is a dark module.
    /// </summary>
    public static bool[,] EncodeText(string content)
    {
        var matrix = Encoder.encode(content, ErrorCorrectionLevel.M).Matrix;
        var modules = new bool[matrix.Height, matrix.Width];
        for (var y = 0; y < matrix.Height; y++)
        {
            for (var x = 0; x < matrix.Width; x++)
            {
                modules[y, x] = matrix[x, y] == 1;
            }
        }

        return modules;
    }
}

/// <summary>
/// Code 93 bars and spaces of a text as run lengths, over ZXing.Net.
/// </summary>
internal static class SimpleCode93Encoder
{
    public static IReadOnlyList<BarcodeSegment> Encode(string content)
    {
        var pattern = new Code93Writer().encode(content);
        var segments = new List<BarcodeSegment>();
        var start = 0;
        for (var index = 1; index <= pattern.Length; index++)
        {
            if (index == pattern.Length || pattern[index] != pattern[start])
            {
                segments.Add(new BarcodeSegment(pattern[start], index - start));
                start = index;
            }
        }

        return segments;
    }
}
