namespace DalraRa;

/// <summary>
/// Builds printer command bytes. BOX takes two corners, while BAR takes a start point plus width
/// and height.
/// </summary>
internal interface ITscLabelCommandRuntime
{
    // BOX 명령을 생성합니다.
    byte[] Box(int x1, int y1, int x2, int y2, int thickness);

    // BAR 명령을 생성합니다.
    byte[] Bar(int x, int y, int width, int height);

    // 비트맵 텍스트 명령을 생성합니다.
    byte[] BitmapText(int x, int y, int rotation, string text, string fontName, float fontSize, int bitmapWidth, int bitmapHeight, LabelBitmapDitherMode ditherMode);

    // BARCODE 명령을 생성합니다.
    byte[] BarCode(int x, int y, string codeType, int height, int humanReadable, int rotation, int narrow, int wide, string content);

    // QRCODE 명령을 생성합니다.
    byte[] QrCode(int x, int y, string errorCorrectionLevel, int cellWidth, string mode, int rotation, string content);
}

/// <summary>
/// This has one member, so its default value of 0 is Dithering.
/// </summary>
internal enum LabelBitmapDitherMode
{
    // 디더링을 적용합니다.
    Dithering,
}
