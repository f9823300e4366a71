using L = DalraRa.D002LabelLayout;

namespace DalraRa;

/// <summary>
/// The D002 label: QR code of QrContent on the left, production date and quantity beside it,
/// product name and worker below, one command per element.
/// </summary>
internal sealed class D002LabelTemplate : ILabelTemplate<ProductLabelData>
{
    /// <summary>
    /// The template code and the display name are the same string.
    /// </summary>
    public string TemplateCode => "D002";

    public string TemplateName => "D002";

    public LabelPrinterTemplateBuildResult Build(ProductLabelData data, ITscLabelCommandRuntime runtime)
    {
        // Each entry is one command, kept in this order in the result: the frame and ruled lines,
        // then the QR code, then the fixed Korean captions, each followed by the value taken from
        // data unchanged.
        var commands = new List<byte[]>
        {
            runtime.Box(L.OuterBoxLeft, L.OuterBoxTop, L.OuterBoxRight, L.OuterBoxBottom, L.OuterBoxThickness),
            runtime.QrCode(L.QrCodeX, L.QrCodeY, "M", L.QrCodeCellWidth, "A", 0, data.QrContent),
            runtime.Bar(L.RightVerticalLineX, L.RightVerticalLineY, L.RightVerticalLineWidth, L.RightVerticalLineHeight),
            runtime.Bar(L.MiddleHorizontalLineX, L.MiddleHorizontalLineY, L.MiddleHorizontalLineWidth, L.MiddleHorizontalLineHeight),
            Text(runtime, L.ProductionDateLabelX, L.ProductionDateLabelY, "생산일자", L.ProductionDateLabelWidth, L.ProductionDateLabelHeight),
            Text(runtime, L.ProductionDateValueX, L.ProductionDateValueY, data.ProductionDate, L.ProductionDateValueWidth, L.ProductionDateValueHeight),
            runtime.Bar(L.ProductionDateUnderlineX, L.ProductionDateUnderlineY, L.ProductionDateUnderlineWidth, L.ProductionDateUnderlineHeight),
            runtime.Bar(L.ProductionDateRightLineX, L.ProductionDateRightLineY, L.ProductionDateRightLineWidth, L.ProductionDateRightLineHeight),
            Text(runtime, L.QuantityLabelX, L.QuantityLabelY, "수량", L.QuantityLabelWidth, L.QuantityLabelHeight),
            Text(runtime, L.QuantityValueX, L.QuantityValueY, data.Quantity, L.QuantityValueWidth, L.QuantityValueHeight),
            Text(runtime, L.ProductNameLabelX, L.ProductNameLabelY, "품명", L.ProductNameLabelWidth, L.ProductNameLabelHeight),
            Text(runtime, L.ProductNameValueX, L.ProductNameValueY, data.ProductName, L.ProductNameValueWidth, L.ProductNameValueHeight),
            runtime.Bar(L.ProductNameUnderlineX, L.ProductNameUnderlineY, L.ProductNameUnderlineWidth, L.ProductNameUnderlineHeight),
            Text(runtime, L.WorkerNameLabelX, L.WorkerNameLabelY, "작업자", L.WorkerNameLabelWidth, L.WorkerNameLabelHeight),
            Text(runtime, L.WorkerNameValueX, L.WorkerNameValueY, data.WorkerName, L.WorkerNameValueWidth, L.WorkerNameValueHeight),
        };
        return new LabelPrinterTemplateBuildResult(commands);
    }

    private static byte[] Text(ITscLabelCommandRuntime runtime, int x, int y, string text, int width, int height)
    {
        // Every text element is drawn as a dithered bitmap at rotation 0 in the layout's default
        // font and size. Only the position, the text and the box size differ between elements.
        return runtime.BitmapText(x, y, 0, text, L.DefaultFontName, L.DefaultFontSize, width, height, LabelBitmapDitherMode.Dithering);
    }
}
