/*
 * Turns each camera frame into a packed Bgra32 byte array, publishes it for preview, and reports
 * the mean luma and QR read of every region of interest. Start picks a source by camera type,
 * subscribes to it and starts it. Frames then arrive in OnSourceFrameReady on the source's thread,
 * are copied, stored as lastFrame and raised as PreviewFrameReady before FrameAnalyzed. Stop
 * detaches and disposes the source. SaveDebugSnapshot writes crops of the stored frame.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Ralmenix.Shared;

namespace ZVision;

/// <summary>
/// Runs the frame source of the chosen camera type. Each frame is copied once into Bgra32 pixels,
/// sent as a preview frame and analysed in the current regions of interest, on the source's own
/// thread. Start and source failures are reported through CameraError, never thrown.
/// </summary>
internal sealed class ZVisionFrameProcessor : IDisposable
{
    private IZVisionFrameSource? source;
    /// <summary>
    /// Written on the source thread and read by SaveDebugSnapshot. It stays null until the first
    /// frame arrives, which makes the snapshot report failure.
    /// </summary>
    private volatile ZVisionPreviewFrameEventArgs? lastFrame;
    /// <summary>
    /// The list is replaced whole, never edited in place, so a frame is analysed with either the
    /// old list or the new one.
    /// </summary>
    private volatile IReadOnlyList<ZVisionRoiFrameBounds> roiBounds = [];

    public event EventHandler<ZVisionPreviewFrameEventArgs>? PreviewFrameReady;

    public event EventHandler<ZVisionFrameAnalysisEventArgs>? FrameAnalyzed;

    public event EventHandler<ZVisionCameraErrorEventArgs>? CameraError;

    /// <summary>Set on the UI thread; the next frame is analysed in the new regions.</summary>
    public IReadOnlyList<ZVisionRoiFrameBounds> RoiBounds
    {
        get => roiBounds;
        set => roiBounds = value;
    }

    public void Start(string cameraType, string deviceId, IReadOnlyList<ZVisionRoiFrameBounds> roiBounds)
    {
        // Stopping first keeps a repeated Start from leaving two sources raising frames into this
        // processor.
        Stop();
        RoiBounds = roiBounds;
        try
        {
            // The type is lowercased before matching. An unknown type throws
            // NotSupportedException, which the catch below turns into a CameraError.
            source = cameraType.ToLowerInvariant() switch
            {
                ZVisionCameraSettingsService.LocalCameraType => new ZVisionLocalCameraFrameSource(),
                ZVisionCameraSettingsService.GigelinkCameraType => new ZVisionGigelinkFrameSource(),
                _ => throw new NotSupportedException($"지원하지 않는 카메라 유형: {cameraType}")
            };
            // Subscribing before source.Start keeps frames raised right after starting from being
            // lost.
            source.FrameReady += OnSourceFrameReady;
            source.CameraError += OnSourceCameraError;
            source.Start(deviceId);
        }
        catch (Exception ex)
        {
            // A source that was created and subscribed but failed in Start, such as an unknown
            // Gigelink key, is detached and disposed here.
            Stop();
            CameraError?.Invoke(this, new ZVisionCameraErrorEventArgs(ex.Message));
        }
    }

    public void Stop()
    {
        // The field is cleared before disposing, so a second Stop or Dispose finds null and does
        // nothing.
        var runningSource = source;
        source = null;
        if (runningSource is null)
        {
            return;
        }

        runningSource.FrameReady -= OnSourceFrameReady;
        runningSource.CameraError -= OnSourceCameraError;
        runningSource.Dispose();
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>Writes each region of the last frame as a PNG file into the app storage folder.</summary>
    public ZVisionDebugSnapshotResult SaveDebugSnapshot(IReadOnlyList<ZVisionRoiFrameBounds> roiBounds)
    {
        var frame = lastFrame;
        if (frame is null)
        {
            return new ZVisionDebugSnapshotResult(false, "저장할 카메라 프레임이 없습니다.", []);
        }

        try
        {
            var stamp = KstTime.NowDateTime.ToString("yyyyMMdd-HHmmss");
            var images = new List<ZVisionRoiDebugImage>();
            foreach (var bounds in roiBounds)
            {
                var (width, height, pixels) = ZVisionRoiAnalysis.Crop(frame.Pixels, frame.Width, frame.Height, bounds);
                var imagePath = WindowsAppStoragePaths.ResolveStorageFilePath($"zvision-roi{bounds.RoiNumber}-{stamp}.png");
                using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                for (var y = 0; y < height; y++)
                {
                    // Rows are copied one at a time because the bitmap's Stride may be padded
                    // beyond width*4, while the crop is packed. For example, a 10 px row is 40
                    // bytes.
                    Marshal.Copy(pixels, y * width * 4, data.Scan0 + y * data.Stride, width * 4);
                }

                // The bits must be unlocked before the bitmap can be saved.
                bitmap.UnlockBits(data);
                bitmap.Save(imagePath, ImageFormat.Png);
                images.Add(new ZVisionRoiDebugImage(bounds.RoiNumber, width, height, imagePath));
            }

            return new ZVisionDebugSnapshotResult(true, $"ROI 디버그 이미지 {images.Count}개 저장", images);
        }
        catch (Exception ex)
        {
            return new ZVisionDebugSnapshotResult(false, $"ROI 디버그 이미지 저장 실패: {ex.Message}", []);
        }
    }

    private void OnSourceFrameReady(object? sender, ZVisionSourceFrameEventArgs e)
    {
        // The source's bitmap is valid only here, so it is copied once into a new array that the
        // preview and the analysis may keep.
        var width = e.Frame.Width;
        var height = e.Frame.Height;
        // The size is four bytes per pixel with no padding, for example 640x480 gives 1,228,800
        // bytes.
        var pixels = new byte[width * height * 4];
        // Locking as Format32bppArgb makes GDI+ convert other source formats, so memory holds B,
        // G, R, A bytes in that order.
        var data = e.Frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (var y = 0; y < height; y++)
            {
                // Scan0 plus y*Stride reaches row y even when Stride is padded or negative
                // (bottom-up bitmaps), so the copy always comes out top-down.
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * width * 4, width * 4);
            }
        }
        finally
        {
            // Unlocking in finally leaves the source bitmap usable even if a copy throws.
            e.Frame.UnlockBits(data);
        }

        var frame = new ZVisionPreviewFrameEventArgs(width, height, pixels, width * 4);
        lastFrame = frame;
        // Handlers run synchronously on the source thread, so slow preview or analysis handlers
        // delay the source's next frame.
        PreviewFrameReady?.Invoke(this, frame);
        FrameAnalyzed?.Invoke(this, new ZVisionFrameAnalysisEventArgs(ZVisionRoiAnalysis.Analyze(pixels, width, height, RoiBounds)));
    }

    private void OnSourceCameraError(object? sender, ZVisionCameraErrorEventArgs e)
    {
        CameraError?.Invoke(this, e);
    }
}

internal sealed class ZVisionPreviewFrameEventArgs : EventArgs
{
    public ZVisionPreviewFrameEventArgs(int width, int height, byte[] pixels, int stride)
    {
        Width = width;
        Height = height;
        Pixels = pixels;
        Stride = stride;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>Tightly packed, top-down Bgra32 rows; never written after the event.</summary>
    public byte[] Pixels { get; }

    public int Stride { get; }
}

internal sealed class ZVisionFrameAnalysisEventArgs : EventArgs
{
    public ZVisionFrameAnalysisEventArgs(IReadOnlyList<ZVisionRoiFrameAnalysis> analyses)
    {
        Analyses = analyses;
    }

    public IReadOnlyList<ZVisionRoiFrameAnalysis> Analyses { get; }
}

internal sealed record ZVisionDebugSnapshotResult(bool Success, string Message, IReadOnlyList<ZVisionRoiDebugImage> Images);

internal sealed record ZVisionRoiDebugImage(int RoiNumber, int Width, int Height, string ImagePath);
