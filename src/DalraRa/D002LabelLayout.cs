/*
 * Fixed coordinates and sizes for a label drawn as an outer box split into a QR cell, two stacked
 * value rows on the right and two full-width name rows below. Box constants follow the x1, y1, x2,
 * y2, thickness shape of ITscLabelCommandRuntime.Box, line constants the x, y, width, height shape
 * of Bar, and text constants the position and bitmap size of BitmapText. Many values meet one
 * another's edges, so moving one line means checking the lines it touches.
 */
namespace DalraRa;

internal static class D002LabelLayout
{
    internal const int OuterBoxLeft = 10;
    internal const int OuterBoxTop = 10;
    internal const int OuterBoxRight = 540;
    internal const int OuterBoxBottom = 380;
    internal const int OuterBoxThickness = 5;

    internal const int QrCodeX = 30;
    internal const int QrCodeY = 30;
    internal const int QrCodeCellWidth = 6;

    /// <summary>
    /// Runs from the box top at y 10 down 370 to y 380, the box bottom, splitting the label into
    /// left and right columns.
    /// </summary>
    internal const int RightVerticalLineX = 200;
    internal const int RightVerticalLineY = 10;
    internal const int RightVerticalLineWidth = 2;
    internal const int RightVerticalLineHeight = 370;

    internal const int MiddleHorizontalLineX = 10;
    internal const int MiddleHorizontalLineY = 200;
    /// <summary>
    /// Width 530 from x 10 reaches x 540, the box right edge.
    /// </summary>
    internal const int MiddleHorizontalLineWidth = 530;
    internal const int MiddleHorizontalLineHeight = 4;

    internal const int ProductionDateLabelX = 210;
    internal const int ProductionDateLabelY = 45;
    internal const int ProductionDateLabelWidth = 100;
    internal const int ProductionDateLabelHeight = 40;

    internal const int ProductionDateValueX = 340;
    internal const int ProductionDateValueY = 50;
    internal const int ProductionDateValueWidth = 150;
    internal const int ProductionDateValueHeight = 40;

    internal const int ProductionDateUnderlineX = 200;
    /// <summary>
    /// Spans x 200 to 540 at y 105, separating the date row from the quantity row in the upper
    /// right area.
    /// </summary>
    internal const int ProductionDateUnderlineY = 105;
    internal const int ProductionDateUnderlineWidth = 340;
    internal const int ProductionDateUnderlineHeight = 4;

    internal const int ProductionDateRightLineX = 330;
    internal const int ProductionDateRightLineY = 10;
    internal const int ProductionDateRightLineWidth = 2;
    /// <summary>
    /// Height 190 from y 10 ends at y 200, the middle line, so labels at x 210 and values at x 340
    /// are split only in the upper half.
    /// </summary>
    internal const int ProductionDateRightLineHeight = 190;

    internal const int QuantityLabelX = 210;
    internal const int QuantityLabelY = 140;
    internal const int QuantityLabelWidth = 100;
    internal const int QuantityLabelHeight = 40;

    internal const int QuantityValueX = 340;
    internal const int QuantityValueY = 145;
    internal const int QuantityValueWidth = 150;
    internal const int QuantityValueHeight = 40;

    internal const int ProductNameLabelX = 30;
    internal const int ProductNameLabelY = 230;
    internal const int ProductNameLabelWidth = 100;
    internal const int ProductNameLabelHeight = 40;

    internal const int ProductNameValueX = 210;
    internal const int ProductNameValueY = 230;
    /// <summary>
    /// Width 300 from x 210 ends at 510, inside the box right edge at 540.
    /// </summary>
    internal const int ProductNameValueWidth = 300;
    internal const int ProductNameValueHeight = 40;

    internal const int ProductNameUnderlineX = 10;
    internal const int ProductNameUnderlineY = 290;
    internal const int ProductNameUnderlineWidth = 530;
    internal const int ProductNameUnderlineHeight = 4;

    internal const int WorkerNameLabelX = 30;
    internal const int WorkerNameLabelY = 320;
    internal const int WorkerNameLabelWidth = 100;
    internal const int WorkerNameLabelHeight = 40;

    internal const int WorkerNameValueX = 210;
    internal const int WorkerNameValueY = 320;
    internal const int WorkerNameValueWidth = 300;
    internal const int WorkerNameValueHeight = 40;

    internal const float DefaultFontSize = 30;
    internal const string DefaultFontName = "";
}
