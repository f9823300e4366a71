/*
 * Fixed coordinates for a square label, boxed from 30 to 780 on both axes, with four text rows
 * split by a vertical divider, a barcode under the product value and a QR code below the rows.
 * Box, line, text and QR constants follow the parameter shapes of ITscLabelCommandRuntime Box,
 * Bar, BitmapText and QrCode. Row edges and text offsets depend on each other, so shifting one row
 * means moving the rows after it.
 */
namespace DalraRa;

internal static class TscProductLabelLayout
{
    internal const int OuterBoxLeft = 30;
    internal const int OuterBoxTop = 30;
    internal const int OuterBoxRight = 780;
    internal const int OuterBoxBottom = 780;
    internal const int OuterBoxThickness = 5;

    internal const int DividerVerticalX = 250;
    internal const int DividerVerticalY = 30;
    internal const int DividerVerticalWidth = 2;
    /// <summary>
    /// Height 450 from y 30 ends at y 480, the production lot underline, so the divider stops under
    /// the last text row.
    /// </summary>
    internal const int DividerVerticalHeight = 450;

    /// <summary>
    /// Starts at the divider and spans 530 to x 780, splitting only the right column between
    /// product value above and barcode below.
    /// </summary>
    internal const int ProductHeaderLineX = 250;
    internal const int ProductHeaderLineY = 120;
    internal const int ProductHeaderLineWidth = 530;
    internal const int ProductHeaderLineHeight = 4;

    internal const int ProductLabelX = 120;
    internal const int ProductLabelY = 110;
    internal const int ProductLabelWidth = 70;
    internal const int ProductLabelHeight = 30;

    internal const int ProductValueX = 270;
    internal const int ProductValueY = 65;
    internal const int ProductValueWidth = 500;
    internal const int ProductValueHeight = 30;

    internal const int ProductBarcodeX = 330;
    internal const int ProductBarcodeY = 140;
    /// <summary>
    /// Only position and height are set here; from y 140, height 50 ends at 190, above the product
    /// underline at 210.
    /// </summary>
    internal const int ProductBarcodeHeight = 50;

    internal const int ProductUnderlineX = 30;
    internal const int ProductUnderlineY = 210;
    internal const int ProductUnderlineWidth = 750;
    internal const int ProductUnderlineHeight = 4;

    internal const int ProductionDateLabelX = 110;
    internal const int ProductionDateLabelY = 240;
    internal const int ProductionDateLabelWidth = 70;
    internal const int ProductionDateLabelHeight = 30;

    internal const int ProductionDateValueX = 270;
    internal const int ProductionDateValueY = 245;
    internal const int ProductionDateValueWidth = 500;
    internal const int ProductionDateValueHeight = 30;

    /// <summary>
    /// Underlines sit 90 apart at 210, 300, 390 and 480, each running from x 30 to 780; labels
    /// start 30 below the line above and values 5 lower, e.g. 300 + 30 = 330 and 335 for quantity.
    /// </summary>
    internal const int ProductionDateUnderlineX = 30;
    internal const int ProductionDateUnderlineY = 300;
    internal const int ProductionDateUnderlineWidth = 750;
    internal const int ProductionDateUnderlineHeight = 4;

    internal const int QuantityLabelX = 120;
    internal const int QuantityLabelY = 330;
    internal const int QuantityLabelWidth = 70;
    internal const int QuantityLabelHeight = 30;

    internal const int QuantityValueX = 270;
    internal const int QuantityValueY = 335;
    internal const int QuantityValueWidth = 500;
    internal const int QuantityValueHeight = 30;

    internal const int QuantityUnderlineX = 30;
    internal const int QuantityUnderlineY = 390;
    internal const int QuantityUnderlineWidth = 750;
    internal const int QuantityUnderlineHeight = 4;

    internal const int ProductionLotLabelX = 100;
    internal const int ProductionLotLabelY = 420;
    internal const int ProductionLotLabelWidth = 100;
    internal const int ProductionLotLabelHeight = 30;

    internal const int ProductionLotValueX = 270;
    internal const int ProductionLotValueY = 425;
    internal const int ProductionLotValueWidth = 500;
    internal const int ProductionLotValueHeight = 30;

    internal const int ProductionLotUnderlineX = 30;
    internal const int ProductionLotUnderlineY = 480;
    internal const int ProductionLotUnderlineWidth = 750;
    internal const int ProductionLotUnderlineHeight = 4;

    internal const int QrCodeX = 300;
    /// <summary>
    /// At y 530 it sits below the last underline at 480, where the divider does not reach.
    /// </summary>
    internal const int QrCodeY = 530;
    internal const int QrCodeCellWidth = 8;

    internal const int BottomFinishLineX = 30;
    internal const int BottomFinishLineY = 780;
    internal const int BottomFinishLineWidth = 750;
    internal const int BottomFinishLineHeight = 4;

    internal const float DefaultFontSize = 25;
    internal const string DefaultFontName = "";
}
