using ZVision;
using ZXing;
using ZXing.Common;
using Xunit;

namespace Ralmenix.Tests.ZVision;

public class ZVisionConveyorTests
{
    private const int FrameWidth = 400;
    private const int FrameHeight = 300;

    /// <summary>
    /// Fractions of the frame for left, top, width and height; each ROI is 0.30 × 0.50, i.e. 120 ×
    /// 150 px on 400 × 300.
    /// </summary>
    private static readonly ZVisionRoiFrameBounds[] Rois =
    [
        new(1, 0.02, 0.25, 0.30, 0.50),
        new(2, 0.35, 0.25, 0.30, 0.50),
        new(3, 0.68, 0.25, 0.30, 0.50)
    ];

    [Fact]
    public void Frames_with_three_codes_between_empty_belt_frames_complete_one_group()
    {
        var tracker = new ZVisionConveyorGroupTracker();
        tracker.Reset();
        var emptyBelt = BuildFrame(200);
        var product = BuildFrame(200, "A1", "A2", "A3");

        // The tracker sees ten empty-belt frames before any product frame.
        for (var i = 0; i < 10; i++)
        {
            tracker.Process(ZVisionRoiAnalysis.Analyze(emptyBelt, FrameWidth, FrameHeight, Rois));
        }

        var productAnalyses = ZVisionRoiAnalysis.Analyze(product, FrameWidth, FrameHeight, Rois);
        Assert.Equal(["A1", "A2", "A3"], productAnalyses.Select(analysis => analysis.Result.Value));
        // The group starts on the third product frame, not the first.
        var updates = Enumerable.Range(0, 3).Select(_ => tracker.Process(productAnalyses)).ToList();
        Assert.True(updates[2].GroupStarted);
        Assert.Equal(ZVisionConveyorGroupState.ReadingGroup, tracker.State);

        ZVisionConveyorTrackerUpdate last = updates[2];
        // Five empty-belt frames after the product complete group 1 and return to waiting.
        for (var i = 0; i < 5; i++)
        {
            last = tracker.Process(ZVisionRoiAnalysis.Analyze(emptyBelt, FrameWidth, FrameHeight, Rois));
        }

        Assert.NotNull(last.CompletedGroup);
        Assert.Equal(1, last.CompletedGroup.GroupNumber);
        // Results are keyed by ROI number.
        Assert.Equal(["A1", "A2", "A3"], last.CompletedGroup.Results.OrderBy(pair => pair.Key).Select(pair => pair.Value.Value));
        Assert.Equal(ZVisionConveyorGroupState.WaitingForGroup, tracker.State);
    }

    [Fact]
    public void Roi_past_the_frame_edge_is_clamped_and_reads_the_mean_luma()
    {
        // 0.9 + 0.5 and 0.95 + 0.5 run past the right and bottom edges; after clamping, the mean
        // over a uniform 128 frame is still 128.
        var analysis = Assert.Single(ZVisionRoiAnalysis.Analyze(
            BuildFrame(128), FrameWidth, FrameHeight, [new ZVisionRoiFrameBounds(1, 0.9, 0.95, 0.5, 0.5)]));

        Assert.Equal(128, analysis.AverageLuminance, 1);
        Assert.False(analysis.Result.Success);
        Assert.Equal("Unread", analysis.Result.Status);
    }

    [Fact]
    public void Abandoned_entry_votes_are_dropped_ties_go_to_the_smaller_text_and_unread_rois_say_so()
    {
        var tracker = new ZVisionConveyorGroupTracker();
        tracker.Reset();
        for (var i = 0; i < 10; i++)
        {
            tracker.Process(Frame(120, null, null, null));
        }

        // Two X frames and then an empty frame abandon this entry; a later frame with only ROI 1
        // still leaves the tracker waiting. None of these X votes may reach the group below.
        tracker.Process(Frame(60, "X", null, "X"));
        tracker.Process(Frame(60, "X", null, "X"));
        tracker.Process(Frame(120, null, null, null));
        var partial = tracker.Process([new ZVisionRoiFrameAnalysis(1, 60, ZVisionRoiQrResult.Found("X"))]);
        Assert.Equal(ZVisionConveyorGroupState.WaitingForGroup, partial.State);

        // ROI 1 gets B three times and A three times, a tie that goes to the smaller text "A"; ROI
        // 2 is never read and ROI 3 reads C.
        for (var i = 0; i < 3; i++)
        {
            tracker.Process(Frame(60, "B", null, "C"));
        }

        for (var i = 0; i < 3; i++)
        {
            tracker.Process(Frame(60, "A", null, null));
        }

        ZVisionConveyorTrackerUpdate last = null!;
        for (var i = 0; i < 5; i++)
        {
            last = tracker.Process(Frame(120, null, null, null));
        }

        var results = last.CompletedGroup!.Results;
        Assert.Equal("A", results[1].Value);
        Assert.False(results[2].Success);
        Assert.Equal("Unread", results[2].Status);
        Assert.Equal("C", results[3].Value);
    }

    private static ZVisionRoiFrameAnalysis[] Frame(double luminance, string? roi1, string? roi2, string? roi3)
    {
        return [Roi(1, luminance, roi1), Roi(2, luminance, roi2), Roi(3, luminance, roi3)];

        static ZVisionRoiFrameAnalysis Roi(int number, double luminance, string? value) =>
            new(number, luminance, value is null ? ZVisionRoiQrResult.NotFound("Unread") : ZVisionRoiQrResult.Found(value));
    }

    /// <summary>A gray BGRA frame with a 100 px QR code in the middle of each ROI given a text.</summary>
    private static byte[] BuildFrame(byte gray, params string[] codes)
    {
        // 4 bytes per pixel (BGRA), every channel set to the gray value.
        var frame = Enumerable.Repeat(gray, FrameWidth * FrameHeight * 4).ToArray();
        var writer = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new EncodingOptions { Width = 100, Height = 100, Margin = 2 }
        };
        for (var i = 0; i < codes.Length; i++)
        {
            var code = writer.Write(codes[i]);
            // Centre of ROI i minus half the code; for ROI 1, x = (0.02 + 0.15) × 400 = 68.
            var left = (int)((Rois[i].Left + Rois[i].Width / 2) * FrameWidth) - code.Width / 2;
            var top = (int)((Rois[i].Top + Rois[i].Height / 2) * FrameHeight) - code.Height / 2;
            for (var y = 0; y < code.Height; y++)
            {
                // Copied row by row, because a frame row is 400 px wide and a code row is
                // narrower.
                Buffer.BlockCopy(code.Pixels, y * code.Width * 4, frame, ((top + y) * FrameWidth + left) * 4, code.Width * 4);
            }
        }

        return frame;
    }
}
