using L = DalraRa.TscProductLabelLayout;

namespace DalraRa;

/// <summary>
/// The D001 product label: outer box, column divider and underlines, four captioned values, a
/// Code 128 barcode of the product code and a QR code of QrContent, one command per element.
/// </summary>
internal sealed class TscProductLabelTemplate : ILabelTemplate<ProductLabelData>
{
    /// <summary>
    /// Code and name come from the caller; the layout and the commands are the same whatever values
    /// are passed.
    /// </summary>
    public TscProductLabelTemplate(string templateCode, string templateName)
    {
        TemplateCode = templateCode;
        TemplateName = templateName;
    }

    public string TemplateCode { get; }

    public string TemplateName { get; }

    /// <summary>
    /// The data values go in as given; nothing here checks or trims them.
    /// </summary>
    public LabelPrinterTemplateBuildResult Build(ProductLabelData data, ITscLabelCommandRuntime runtime)
    {
        // Each element yields one command, and the result keeps them in this order, so a new
        // element goes where its place in the sequence is wanted.
        var commands = new List<byte[]>
        {
            runtime.Box(L.OuterBoxLeft, L.OuterBoxTop, L.OuterBoxRight, L.OuterBoxBottom, L.OuterBoxThickness),
            runtime.Bar(L.DividerVerticalX, L.DividerVerticalY, L.DividerVerticalWidth, L.DividerVerticalHeight),
            runtime.Bar(L.ProductHeaderLineX, L.ProductHeaderLineY, L.ProductHeaderLineWidth, L.ProductHeaderLineHeight),
            Text(runtime, L.ProductLabelX, L.ProductLabelY, "품명", L.ProductLabelWidth, L.ProductLabelHeight),
            Text(runtime, L.ProductValueX, L.ProductValueY, data.ProductName, L.ProductValueWidth, L.ProductValueHeight),
            runtime.BarCode(L.ProductBarcodeX, L.ProductBarcodeY, "128", L.ProductBarcodeHeight, 1, 0, 2, 2, data.ProductCode),
            runtime.Bar(L.ProductUnderlineX, L.ProductUnderlineY, L.ProductUnderlineWidth, L.ProductUnderlineHeight),
            Text(runtime, L.ProductionDateLabelX, L.ProductionDateLabelY, "생산일자", L.ProductionDateLabelWidth, L.ProductionDateLabelHeight),
            Text(runtime, L.ProductionDateValueX, L.ProductionDateValueY, data.ProductionDate, L.ProductionDateValueWidth, L.ProductionDateValueHeight),
            runtime.Bar(L.ProductionDateUnderlineX, L.ProductionDateUnderlineY, L.ProductionDateUnderlineWidth, L.ProductionDateUnderlineHeight),
            Text(runtime, L.QuantityLabelX, L.QuantityLabelY, "수량", L.QuantityLabelWidth, L.QuantityLabelHeight),
            Text(runtime, L.QuantityValueX, L.QuantityValueY, data.Quantity, L.QuantityValueWidth, L.QuantityValueHeight),
            runtime.Bar(L.QuantityUnderlineX, L.QuantityUnderlineY, L.QuantityUnderlineWidth, L.QuantityUnderlineHeight),
            Text(runtime, L.ProductionLotLabelX, L.ProductionLotLabelY, "생산LOT", L.ProductionLotLabelWidth, L.ProductionLotLabelHeight),
            Text(runtime, L.ProductionLotValueX, L.ProductionLotValueY, data.ProductionLot, L.ProductionLotValueWidth, L.ProductionLotValueHeight),
            runtime.Bar(L.ProductionLotUnderlineX, L.ProductionLotUnderlineY, L.ProductionLotUnderlineWidth, L.ProductionLotUnderlineHeight),
            runtime.QrCode(L.QrCodeX, L.QrCodeY, "M", L.QrCodeCellWidth, "A", 0, data.QrContent),
            runtime.Bar(L.BottomFinishLineX, L.BottomFinishLineY, L.BottomFinishLineWidth, L.BottomFinishLineHeight),
        };
        return new LabelPrinterTemplateBuildResult(commands);
    }

    private static byte[] Text(ITscLabelCommandRuntime runtime, int x, int y, string text, int width, int height)
    {
        // Every caption and value is drawn unrotated in the layout's default font as a dithered
        // bitmap fitted to the given width and height; only position, text and box differ between
        // calls.
        return runtime.BitmapText(x, y, 0, text, L.DefaultFontName, L.DefaultFontSize, width, height, LabelBitmapDitherMode.Dithering);
    }
}
