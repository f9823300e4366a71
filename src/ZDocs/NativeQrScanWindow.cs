/*
 * Runs a WPF window that streams webcam frames through AForge DirectShow, shows them as a live
 * preview and decodes QR codes and 1D barcodes with ZXing. On Loaded, StartScannerAsync picks a
 * camera by name keywords, asks for the capability closest to 1280x720 and starts capture, while a
 * 3-second watchdog retries once at the device default if no frame arrives. Each frame on the
 * capture thread refreshes the preview and, when the throttle and the decodeInProgress gate allow,
 * hands a clone to one background decode. A value must repeat within a keep-alive window and reach
 * a hit count and hold time before ScanDetected fires and capture stops. Closing without a result
 * or a warning raises ScanCancelled.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;
using Imaging = System.Drawing.Imaging;
using ZXing;
using ZXing.Common;
using AForge.Video;
using AForge.Video.DirectShow;
using System.Runtime.InteropServices;

namespace ZDocs;

internal sealed class NativeQrScanWindow : Window
{
    /// <summary>
    /// Minimum gap between starting two decodes; frames that arrive sooner still refresh the
    /// preview but are not decoded.
    /// </summary>
    private static readonly TimeSpan DecodeAttemptInterval = TimeSpan.FromMilliseconds(120);
    /// <summary>
    /// Measured from the candidate's last sighting: if the same value is not seen again within this
    /// gap, its hit count and start time restart.
    /// </summary>
    private static readonly TimeSpan CandidateKeepAliveWindow = TimeSpan.FromMilliseconds(1200);
    /// <summary>
    /// For QR the first sighting must be at least this old when the final hit lands; with
    /// RequiredDetectionHitCount, a code seen at 0 ms and every 120 ms is accepted at the first hit
    /// at or after 1200 ms.
    /// </summary>
    private static readonly TimeSpan RequiredDetectionHoldTime = TimeSpan.FromMilliseconds(1200);
    /// <summary>
    /// Shorter hold for every non-QR format, paired with OneDimensionalRequiredDetectionHitCount:
    /// two hits and 450 ms since the first sighting.
    /// </summary>
    private static readonly TimeSpan OneDimensionalDetectionHoldTime = TimeSpan.FromMilliseconds(450);
    /// <summary>
    /// Matched as substrings against the lowercased, trimmed device name with ordinal comparison,
    /// so entries must stay lowercase to match.
    /// </summary>
    private static readonly string[] PreferredCameraKeywords =
    {
        "integrated",
        "internal",
        "built-in",
        "builtin",
        "usb2.0 hd uvc",
        "hd webcam",
        "webcam",
        "camera",
        "내장"
    };
    /// <summary>
    /// Any device whose normalized name contains one of these is removed before preferred matching,
    /// so a blocked name loses even when it also contains a preferred keyword.
    /// </summary>
    private static readonly string[] BlockedCameraKeywords =
    {
        "phone",
        "mobile",
        "android",
        "iphone",
        "galaxy",
        "pixel",
        "continuity",
        "phone link",
        "link to windows",
        "휴대폰",
        "스마트폰",
        "virtual",
        "epoccam",
        "iriun",
        "droidcam",
        "camo"
    };
    /// <summary>
    /// Shared by all instances; within one window the decodeInProgress gate keeps calls to it one
    /// at a time. Only the listed formats are attempted, and the rotate, try-harder and inverted
    /// options widen the search at extra CPU cost per region.
    /// </summary>
    private static readonly BarcodeReaderGeneric BarcodeReader = new()
    {
        AutoRotate = true,
        Options = new DecodingOptions
        {
            TryHarder = true,
            TryInverted = true,
            PossibleFormats = new List<BarcodeFormat>
            {
                BarcodeFormat.QR_CODE,
                BarcodeFormat.CODE_128,
                BarcodeFormat.EAN_13,
                BarcodeFormat.EAN_8,
                BarcodeFormat.CODE_39,
                BarcodeFormat.CODE_93,
                BarcodeFormat.UPC_A,
                BarcodeFormat.UPC_E,
                BarcodeFormat.CODABAR,
                BarcodeFormat.ITF
            }
        }
    };

    private readonly Image previewImage;
    private readonly TextBlock statusText;
    /// <summary>
    /// Starts true and is cleared once by VerifyPreviewStartedAsync, so the retry opens the device
    /// at its default resolution; nothing sets it back.
    /// </summary>
    private bool usePreferredResolution = true;
    /// <summary>
    /// StopCaptureDeviceAsync swaps this to null before stopping, so overlapping stop calls stop a
    /// given device only once.
    /// </summary>
    private VideoCaptureDevice? activeCaptureDevice;
    /// <summary>
    /// Created and replaced only inside the Dispatcher callback in UpdatePreview, when the frame
    /// size changes.
    /// </summary>
    private WriteableBitmap? previewWriteableBitmap;
    /// <summary>
    /// Set by DecodeFrameAsync when a value is accepted; it makes the frame handler drop frames,
    /// silences error and finished messages, and keeps Closed from reporting a cancellation.
    /// </summary>
    private bool scanResolved;
    /// <summary>
    /// Set before the warning dialog is queued, so the watchdog, PlayingFinished and Closed treat
    /// the coming close as a failure, not as a cancellation.
    /// </summary>
    private bool warningCloseRequested;
    private bool previewFrameReceived;
    /// <summary>
    /// 0 or 1, flipped with Interlocked.Exchange: the frame handler takes it before queuing a
    /// decode, and DecodeFrameAsync's finally (or the handler's catch) releases it.
    /// </summary>
    private int decodeInProgress;
    /// <summary>
    /// The pending fields describe one candidate and are written by the single running decode;
    /// StartScannerAsync resets them.
    /// </summary>
    private int pendingDetectedHitCount;
    private string? pendingDetectedValue;
    private string? pendingDetectedFormat;
    private long pendingDetectedStartedTicks;
    private long pendingDetectedLastSeenTicks;
    /// <summary>
    /// Both tick fields hold DateTime.UtcNow ticks (100 ns units) and are read and written through
    /// Interlocked because the capture thread uses them.
    /// </summary>
    private long lastDecodeAttemptTicks;
    private long lastPreviewUpdateTicks;

    /// <summary>
    /// QR needs three matching decodes; with the 120 ms decode interval the 1200 ms hold usually
    /// decides first.
    /// </summary>
    private const int RequiredDetectionHitCount = 3;
    private const int OneDimensionalRequiredDetectionHitCount = 2;

    /// <summary>
    /// Raised on the UI thread with the accepted text and format name; null values are passed as
    /// empty strings.
    /// </summary>
    public event EventHandler<NativeQrScanDetectedEventArgs>? ScanDetected;
    /// <summary>
    /// Raised from Closed only when no scan was accepted and no warning close was requested.
    /// </summary>
    public event EventHandler? ScanCancelled;

    /// <summary>
    /// Builds the UI right away, but camera work waits for Loaded, so the Dispatcher is running and
    /// the warning dialog can use this window as owner.
    /// </summary>
    public NativeQrScanWindow()
    {
        Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#EEF4FA"));

        previewImage = new Image
        {
            Stretch = System.Windows.Media.Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch
        };

        statusText = new TextBlock
        {
            Text = "카메라를 준비하고 있습니다.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4B5563")),
            FontSize = 14,
            LineHeight = 22
        };

        Content = BuildContent();
        Loaded += async (_, _) => await StartScannerAsync();
        Closed += NativeQrScanWindow_Closed;
    }

    /// <summary>
    /// The four children of previewCanvas share one cell and stack in add order: preview image,
    /// translucent dimming layer, 320 px rounded guide frame and a 280 x 3 guide line. The guides
    /// are visual only; decoding uses the regions from BuildDecodeRegions.
    /// </summary>
    private UIElement BuildContent()
    {
        var previewCanvas = new Grid();
        previewCanvas.Children.Add(previewImage);
        previewCanvas.Children.Add(new Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(28, 8, 19, 31))
        });
        previewCanvas.Children.Add(new Border
        {
            Width = 320,
            Height = 320,
            CornerRadius = new CornerRadius(28),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(235, 255, 255, 255)),
            BorderThickness = new Thickness(3),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        previewCanvas.Children.Add(new Border
        {
            Width = 280,
            Height = 3,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(220, 255, 255, 255)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });

        var previewFrame = new Border
        {
            Margin = new Thickness(32, 20, 32, 16),
            CornerRadius = new CornerRadius(24),
            Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#091725")),
            BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0F2740")),
            BorderThickness = new Thickness(1),
            MinHeight = 520,
            SnapsToDevicePixels = true,
            Child = previewCanvas
        };

        var header = new StackPanel
        {
            Margin = new Thickness(32, 28, 32, 0),
            Children =
            {
                new TextBlock
                {
                    Text = "QR 또는 바코드를 카메라에 맞춰 주세요.",
                    FontSize = 28,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0F172A"))
                },
                statusText
            }
        };

        var layout = new Grid();
        // The header row sizes to its text, and the star row gives the preview all remaining
        // height.
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        Grid.SetRow(header, 0);
        Grid.SetRow(previewFrame, 1);

        layout.Children.Add(header);
        layout.Children.Add(previewFrame);

        return layout;
    }

    /// <summary>
    /// Called from Loaded and again by the watchdog retry, so it first clears all per-attempt state
    /// and stops any running device.
    /// </summary>
    private async Task StartScannerAsync()
    {
        SetStatus("카메라를 확인하고 있습니다.");
        scanResolved = false;
        previewFrameReceived = false;
        previewImage.Source = null;
        previewWriteableBitmap = null;
        pendingDetectedHitCount = 0;
        pendingDetectedValue = null;
        pendingDetectedFormat = null;
        pendingDetectedStartedTicks = 0;
        pendingDetectedLastSeenTicks = 0;
        lastDecodeAttemptTicks = 0;

        // Stopping the previous device keeps a retry from leaving two devices feeding the same
        // handlers.
        await StopCaptureDeviceAsync();

        var filterInfos = TryGetVideoFilters();
        // An empty list also results when enumeration throws, because TryGetVideoFilters turns
        // exceptions into an empty list.
        if (filterInfos.Count == 0)
        {
            ShowWarningAndClose("이 컴퓨터에서 사용할 수 있는 카메라를 찾지 못했습니다.");
            return;
        }

        var targetFilter = FindPreferredVideoFilter(filterInfos);

        // Null means every device name hit a blocked keyword.
        if (targetFilter == null)
        {
            ShowWarningAndClose("휴대폰 카메라를 제외한 내장 웹캠을 찾지 못했습니다.");
            return;
        }

        try
        {
            var captureDevice = new VideoCaptureDevice(targetFilter.MonikerString);
            // Null when usePreferredResolution is off or the device reports no capabilities; the
            // device default is then kept.
            var selectedResolution = TrySelectPreferredResolution(captureDevice);
            if (selectedResolution != null)
            {
                captureDevice.VideoResolution = selectedResolution;
            }
            captureDevice.NewFrame += CaptureDevice_NewFrame;
            captureDevice.VideoSourceError += CaptureDevice_VideoSourceError;
            captureDevice.PlayingFinished += CaptureDevice_PlayingFinished;
            // Stored before Start so that Closed or a later restart can detach and stop it even if
            // the window closes right away.
            activeCaptureDevice = captureDevice;

            captureDevice.Start();
            // Fire-and-forget watchdog; it checks after 3 seconds whether any frame arrived.
            _ = VerifyPreviewStartedAsync(targetFilter);
            // Reports ready before any frame has arrived; the watchdog replaces this message if
            // frames never come.
            SetStatus($"내장 웹캠 미리보기를 시작했습니다. {targetFilter.Name}", isReady: true);
        }
        catch (Exception ex)
        {
            // Leaves the window open with an error status; this path does not retry.
            SetStatus($"카메라를 열지 못했습니다. {ex.Message}", isError: true);
        }
    }

    private static List<FilterInfo> TryGetVideoFilters()
    {
        try
        {
            return new FilterInfoCollection(FilterCategory.VideoInputDevice)
                .Cast<FilterInfo>()
                .ToList();
        }
        catch
        {
            return new List<FilterInfo>();
        }
    }

    /// <summary>
    /// Example: devices "Virtual Camera", "Front Cam" and "HD Webcam" in that order; the first is
    /// blocked, and "HD Webcam" is picked over "Front Cam" because it contains a preferred keyword.
    /// With no preferred match, the first allowed device in enumeration order is used.
    /// </summary>
    private static FilterInfo? FindPreferredVideoFilter(IReadOnlyCollection<FilterInfo> filterInfos)
    {
        var allowedFilters = filterInfos
            .Where(filterInfo => !IsBlockedCameraLabel(filterInfo.Name))
            .ToList();

        return allowedFilters.FirstOrDefault(filterInfo => IsPreferredCameraLabel(filterInfo.Name))
            ?? allowedFilters.FirstOrDefault();
    }

    /// <summary>
    /// Sorts by the summed width and height distance from 1280x720, then by larger area. Example:
    /// 640x480 scores 880, 1280x720 scores 0 and 1920x1080 scores 1000, so 1280x720 wins; on a 240
    /// tie, 1280x960 (1,228,800 px) beats 1520x720 (1,094,400 px). Frame rate is not considered.
    /// </summary>
    private VideoCapabilities? TrySelectPreferredResolution(VideoCaptureDevice captureDevice)
    {
        if (!usePreferredResolution)
        {
            return null;
        }

        var capabilities = captureDevice.VideoCapabilities;
        if (capabilities == null || capabilities.Length == 0)
        {
            return null;
        }

        return capabilities
            .OrderBy(capability =>
            {
                var diffWidth = Math.Abs(capability.FrameSize.Width - 1280);
                var diffHeight = Math.Abs(capability.FrameSize.Height - 720);
                return diffWidth + diffHeight;
            })
            .ThenByDescending(capability => capability.FrameSize.Width * capability.FrameSize.Height)
            .FirstOrDefault();
    }

    /// <summary>
    /// Runs at most one retry per window: the first silent start turns off the preferred resolution
    /// and restarts, and a second silent start only reports the problem.
    /// </summary>
    private async Task VerifyPreviewStartedAsync(FilterInfo targetFilter)
    {
        await Task.Delay(TimeSpan.FromSeconds(3));

        // Exits when a scan was accepted, a warning close is pending, any frame has arrived, or
        // the window is no longer loaded after closing.
        if (scanResolved || warningCloseRequested || previewFrameReceived || !IsLoaded)
        {
            return;
        }

        if (usePreferredResolution)
        {
            usePreferredResolution = false;
            await Dispatcher.InvokeAsync(() =>
            {
                SetStatus("기본 해상도로 다시 시도합니다. 잠시만 기다려 주세요.", isError: true);
            });

            await StartScannerAsync();
            return;
        }

        await Dispatcher.InvokeAsync(() =>
        {
            SetStatus($"카메라는 열렸지만 미리보기 프레임을 받지 못했습니다. {targetFilter.Name}", isError: true);
        });
    }

    /// <summary>
    /// An empty name never counts as blocked.
    /// </summary>
    private static bool IsBlockedCameraLabel(string label)
    {
        var normalized = NormalizeLabel(label);
        return normalized.Length > 0 && BlockedCameraKeywords.Any(keyword => normalized.Contains(keyword, StringComparison.Ordinal));
    }

    /// <summary>
    /// An empty name never counts as preferred.
    /// </summary>
    private static bool IsPreferredCameraLabel(string label)
    {
        var normalized = NormalizeLabel(label);
        return normalized.Length > 0 && PreferredCameraKeywords.Any(keyword => normalized.Contains(keyword, StringComparison.Ordinal));
    }

    private static string NormalizeLabel(string? label)
    {
        // Null becomes empty, so the callers' Length checks reject it.
        return (label ?? string.Empty).Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Runs on the capture thread. The event's frame is valid only during this handler, so the
    /// preview and the decode each work on their own clone.
    /// </summary>
    private void CaptureDevice_NewFrame(object sender, NewFrameEventArgs eventArgs)
    {
        if (scanResolved)
        {
            return;
        }

        try
        {
            using var clonedFrame = (Drawing.Bitmap)eventArgs.Frame.Clone();
            UpdatePreview(clonedFrame);

            var now = DateTime.UtcNow.Ticks;
            // Throttle: fewer than 120 ms since the last decode start skips decoding for this
            // frame.
            if (now - Interlocked.Read(ref lastDecodeAttemptTicks) < DecodeAttemptInterval.Ticks)
            {
                return;
            }

            // If a decode is still running, this frame is skipped without updating the timestamp,
            // so the next frame can try again at once.
            if (Interlocked.Exchange(ref decodeInProgress, 1) == 1)
            {
                return;
            }

            // Timestamp is recorded only after the gate is won.
            Interlocked.Exchange(ref lastDecodeAttemptTicks, now);
            // A second clone is needed because clonedFrame is disposed when this method returns,
            // while the decode runs later; DecodeFrameAsync disposes this one.
            var decodeBitmap = (Drawing.Bitmap)eventArgs.Frame.Clone();

            _ = Task.Run(() => DecodeFrameAsync(decodeBitmap));
        }
        catch
        {
            // Any failure while cloning or queuing sets the gate back to 0 so later frames can
            // still be decoded.
            Interlocked.Exchange(ref decodeInProgress, 0);
        }
    }

    private void UpdatePreview(Drawing.Bitmap previewBitmap)
    {
        // Set before the throttle so the watchdog sees frames even when this one is not drawn.
        previewFrameReceived = true;
        var now = DateTime.UtcNow.Ticks;
        // Caps preview refreshes at about one per 16 ms, roughly 60 per second.
        if (now - Interlocked.Read(ref lastPreviewUpdateTicks) < TimeSpan.FromMilliseconds(16).Ticks)
        {
            return;
        }
        Interlocked.Exchange(ref lastPreviewUpdateTicks, now);

        if (!TryReadPreviewFrame(previewBitmap, out var pixels, out var width, out var height, out var stride))
        {
            return;
        }

        // The pixels are copied into a new array on the capture thread, so the queued
        // Render-priority write keeps its own data while later frames arrive.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Render,
            new Action(() =>
            {
                // A new bitmap is made only for the first frame or a size change, such as after
                // the default-resolution retry.
                if (previewWriteableBitmap == null ||
                    previewWriteableBitmap.PixelWidth != width ||
                    previewWriteableBitmap.PixelHeight != height)
                {
                    previewWriteableBitmap = new WriteableBitmap(
                        width,
                        height,
                        96,
                        96,
                        System.Windows.Media.PixelFormats.Bgra32,
                        null);
                    previewImage.Source = previewWriteableBitmap;
                }

                // The stride from TryReadPreviewFrame is width * 4, matching the tightly packed
                // Bgra32 buffer.
                previewWriteableBitmap.WritePixels(
                    new Int32Rect(0, 0, width, height),
                    pixels,
                    stride,
                    0);
            }));
    }

    /// <summary>
    /// Runs on the thread pool and owns decodeBitmap. Example: QR "A" seen at 0, 120 and 240 ms has
    /// 3 hits but only 240 ms hold; sightings continue until one lands at or after 1200 ms. A gap
    /// over 1200 ms between sightings starts over at hit 1, and a different value or format
    /// replaces the candidate.
    /// </summary>
    private async Task DecodeFrameAsync(Drawing.Bitmap decodeBitmap)
    {
        try
        {
            using (decodeBitmap)
            {
                var decodeResult = TryDecodeBitmap(decodeBitmap);
                // A decode already running when another decode accepted a value is ignored here.
                if (decodeResult.Success && !scanResolved)
                {
                    var now = DateTime.UtcNow.Ticks;
                    var sameCandidate =
                        string.Equals(pendingDetectedValue, decodeResult.Value, StringComparison.Ordinal) &&
                        string.Equals(pendingDetectedFormat, decodeResult.Format, StringComparison.Ordinal);

                    // Returning inside the using still runs the finally below, which releases the
                    // gate.
                    if (!sameCandidate)
                    {
                        pendingDetectedValue = decodeResult.Value;
                        pendingDetectedFormat = decodeResult.Format;
                        pendingDetectedStartedTicks = now;
                        pendingDetectedLastSeenTicks = now;
                        pendingDetectedHitCount = 1;
                        return;
                    }

                    // The gap is measured from the last sighting, so a code seen steadily stays
                    // alive no matter how long it takes to qualify.
                    if (now - pendingDetectedLastSeenTicks > CandidateKeepAliveWindow.Ticks)
                    {
                        pendingDetectedStartedTicks = now;
                        pendingDetectedLastSeenTicks = now;
                        pendingDetectedHitCount = 1;
                        return;
                    }

                    pendingDetectedLastSeenTicks = now;
                    pendingDetectedHitCount++;

                    // Only QR_CODE takes the longer hold and higher hit count; all other formats
                    // use the one-dimensional thresholds.
                    var holdTicks = IsTwoDimensionalFormat(decodeResult.Format)
                        ? RequiredDetectionHoldTime.Ticks
                        : OneDimensionalDetectionHoldTime.Ticks;

                    var minimumHitCount = IsTwoDimensionalFormat(decodeResult.Format)
                        ? RequiredDetectionHitCount
                        : OneDimensionalRequiredDetectionHitCount;

                    // Both the hold time and the hit count must be met.
                    if (now - pendingDetectedStartedTicks < holdTicks ||
                        pendingDetectedHitCount < minimumHitCount)
                    {
                        return;
                    }

                    // Set before dispatching so the capture thread starts dropping frames at once.
                    scanResolved = true;
                    // Awaited so ScanDetected handlers run on the UI thread before the finally
                    // stops the device.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        SetStatus($"스캔을 완료했습니다. FORMAT={decodeResult.Format}", isReady: true);
                        ScanDetected?.Invoke(this, new NativeQrScanDetectedEventArgs(decodeResult.Value ?? string.Empty, decodeResult.Format ?? string.Empty));
                    });
                }
            }
        }
        finally
        {
            if (scanResolved)
            {
                // Stops only after an accepted scan; a failed or unconfirmed decode leaves capture
                // running.
                await StopCaptureDeviceAsync();
            }
            Interlocked.Exchange(ref decodeInProgress, 0);
        }
    }

    /// <summary>
    /// Tries the regions in order and returns the first success; the full frame comes last. Any
    /// exception, such as from a crop, counts as no result for the whole frame.
    /// </summary>
    private static NativeQrScanDecodeResult TryDecodeBitmap(Drawing.Bitmap sourceBitmap)
    {
        try
        {
            foreach (var region in BuildDecodeRegions(sourceBitmap.Width, sourceBitmap.Height))
            {
                var regionResult = TryDecodeBitmapRegion(sourceBitmap, region);
                if (regionResult.Success)
                {
                    return regionResult;
                }
            }

            return new NativeQrScanDecodeResult(false, null, null);
        }
        catch
        {
            return new NativeQrScanDecodeResult(false, null, null);
        }
    }

    /// <summary>
    /// Example for 1280x720: wideBand (0,259,1280x201), centerSquare (431,151,417x417), barcodeBand
    /// (64,295,1152x129), upperBand at y 231, lowerBand at y 359, then the full frame. The Min and
    /// Max calls shrink bands on small frames: for 160x120 the band width 180 becomes x 0, width
    /// 160.
    /// </summary>
    private static IReadOnlyList<Drawing.Rectangle> BuildDecodeRegions(int width, int height)
    {
        var squareSize = Math.Min(width, height) * 58 / 100;
        var centerSquare = new Drawing.Rectangle(
            Math.Max(0, (width - squareSize) / 2),
            Math.Max(0, (height - squareSize) / 2),
            Math.Max(1, squareSize),
            Math.Max(1, squareSize));

        var barcodeBandHeight = Math.Max(72, height * 18 / 100);
        var barcodeBandWidth = Math.Max(180, width * 90 / 100);
        var barcodeBand = new Drawing.Rectangle(
            Math.Max(0, (width - barcodeBandWidth) / 2),
            Math.Max(0, (height - barcodeBandHeight) / 2),
            Math.Min(width, barcodeBandWidth),
            Math.Min(height, barcodeBandHeight));

        var wideBandHeight = Math.Max(120, height * 28 / 100);
        var wideBand = new Drawing.Rectangle(
            0,
            Math.Max(0, (height - wideBandHeight) / 2),
            width,
            Math.Min(height, wideBandHeight));

        var upperBand = new Drawing.Rectangle(
            barcodeBand.X,
            Math.Max(0, barcodeBand.Y - barcodeBandHeight / 2),
            barcodeBand.Width,
            barcodeBand.Height);

        var lowerBand = new Drawing.Rectangle(
            barcodeBand.X,
            Math.Min(Math.Max(0, height - barcodeBand.Height), barcodeBand.Y + barcodeBandHeight / 2),
            barcodeBand.Width,
            barcodeBand.Height);

        return new[]
        {
            wideBand,
            centerSquare,
            barcodeBand,
            upperBand,
            lowerBand,
            new Drawing.Rectangle(0, 0, width, height)
        };
    }

    /// <summary>
    /// Compares against the enum name, because TryDecodeBitmapRegion stores the format via
    /// ToString.
    /// </summary>
    private static bool IsTwoDimensionalFormat(string? format)
    {
        return string.Equals(format, BarcodeFormat.QR_CODE.ToString(), StringComparison.Ordinal);
    }

    private static NativeQrScanDecodeResult TryDecodeBitmapRegion(Drawing.Bitmap sourceBitmap, Drawing.Rectangle region)
    {
        // Cropping to 32bpp ARGB gives B, G, R, A byte order in memory, which matches the BGRA32
        // format passed to ZXing. Rows of 4 bytes per pixel need no padding, so the copied buffer
        // is tightly packed.
        using var frameBitmap = sourceBitmap.Clone(region, Drawing.Imaging.PixelFormat.Format32bppArgb);
        var bitmapData = frameBitmap.LockBits(
            new Drawing.Rectangle(0, 0, frameBitmap.Width, frameBitmap.Height),
            Imaging.ImageLockMode.ReadOnly,
            Drawing.Imaging.PixelFormat.Format32bppArgb);

        try
        {
            // Abs keeps the size positive if the rows are stored bottom-up.
            var byteSize = Math.Abs(bitmapData.Stride) * bitmapData.Height;
            var pixels = new byte[byteSize];
            Marshal.Copy(bitmapData.Scan0, pixels, 0, byteSize);

            var result = BarcodeReader.Decode(
                pixels,
                frameBitmap.Width,
                frameBitmap.Height,
                RGBLuminanceSource.BitmapFormat.BGRA32);

            return result == null
                ? new NativeQrScanDecodeResult(false, null, null)
                : new NativeQrScanDecodeResult(true, result.Text, result.BarcodeFormat.ToString());
        }
        finally
        {
            frameBitmap.UnlockBits(bitmapData);
        }
    }

    /// <summary>
    /// Raised off the UI thread, so the status update is marshalled; it only reports the error and
    /// neither stops nor restarts capture.
    /// </summary>
    private void CaptureDevice_VideoSourceError(object sender, VideoSourceErrorEventArgs eventArgs)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (scanResolved)
            {
                return;
            }

            SetStatus(
                string.IsNullOrWhiteSpace(eventArgs.Description)
                    ? "카메라 오류가 발생했습니다. 다시 시도해 주세요."
                    : $"카메라 오류가 발생했습니다. {eventArgs.Description}",
                isError: true);
        }));
    }

    /// <summary>
    /// StopCaptureDeviceAsync detaches this handler before stopping, so deliberate stops do not
    /// show this message.
    /// </summary>
    private void CaptureDevice_PlayingFinished(object sender, ReasonToFinishPlaying reason)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (scanResolved || warningCloseRequested)
            {
                return;
            }

            SetStatus($"카메라 미리보기가 중단되었습니다. 사유: {reason}", isError: true);
        }));
    }

    /// <summary>
    /// Handlers are detached first so no more frames or messages arrive. The blocking WaitForStop
    /// runs on the thread pool to keep the UI thread free; if the signalled stop throws, a forced
    /// Stop is tried and any further failure is ignored.
    /// </summary>
    private async Task StopCaptureDeviceAsync()
    {
        var captureDevice = activeCaptureDevice;
        activeCaptureDevice = null;
        if (captureDevice == null)
        {
            return;
        }

        captureDevice.NewFrame -= CaptureDevice_NewFrame;
        captureDevice.VideoSourceError -= CaptureDevice_VideoSourceError;
        captureDevice.PlayingFinished -= CaptureDevice_PlayingFinished;

        await Task.Run(() =>
        {
            try
            {
                if (captureDevice.IsRunning)
                {
                    captureDevice.SignalToStop();
                    captureDevice.WaitForStop();
                }
            }
            catch
            {
                try
                {
                    captureDevice.Stop();
                }
                catch
                {
                }
            }
        });
    }

    /// <summary>
    /// Touches a UI element, so callers on other threads go through the Dispatcher. isReady takes
    /// precedence over isError.
    /// </summary>
    private void SetStatus(string message, bool isReady = false, bool isError = false)
    {
        statusText.Text = message;
        statusText.Foreground = isReady
            ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0F766E"))
            : isError
                ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#B91C1C"))
                : new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4B5563"));
    }

    private void ShowWarningAndClose(string message)
    {
        // Flag is set now, but the dialog and Close are queued, so StartScannerAsync returns
        // before the modal dialog opens.
        warningCloseRequested = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            MessageBox.Show(
                this,
                message,
                "카메라 없음",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            Close();
        }));
    }

    /// <summary>
    /// Produces a top-down, tightly packed Bgra32 copy (stride = width * 4) for WritePixels. On
    /// failure it returns false with empty outputs, and the frame is not drawn.
    /// </summary>
    private static bool TryReadPreviewFrame(
        Drawing.Bitmap bitmap,
        out byte[] pixels,
        out int width,
        out int height,
        out int stride)
    {
        pixels = Array.Empty<byte>();
        width = 0;
        height = 0;
        stride = 0;

        try
        {
            // Always works on its own copy, so the caller's bitmap is never locked here.
            using var frameBitmap = bitmap.PixelFormat == Drawing.Imaging.PixelFormat.Format32bppArgb
                ? (Drawing.Bitmap)bitmap.Clone()
                : bitmap.Clone(new Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), Drawing.Imaging.PixelFormat.Format32bppArgb);

            var bitmapData = frameBitmap.LockBits(
                new Drawing.Rectangle(0, 0, frameBitmap.Width, frameBitmap.Height),
                Imaging.ImageLockMode.ReadOnly,
                Drawing.Imaging.PixelFormat.Format32bppArgb);

            try
            {
                width = frameBitmap.Width;
                height = frameBitmap.Height;

                var strideValue = bitmapData.Stride;
                var byteSize = Math.Abs(strideValue) * height;
                var sourcePixels = new byte[byteSize];
                Marshal.Copy(bitmapData.Scan0, sourcePixels, 0, byteSize);

                stride = width * 4;
                pixels = new byte[stride * height];

                if (strideValue > 0)
                {
                    // With a positive stride the rows are already in order and a 32bpp stride
                    // equals width * 4, so one block copy fits.
                    Buffer.BlockCopy(sourcePixels, 0, pixels, 0, Math.Min(sourcePixels.Length, pixels.Length));
                }
                else
                {
                    // Otherwise each source row y goes to destination row height - 1 - y; for
                    // height 3, rows 0, 1, 2 land at 2, 1, 0.
                    var absoluteStride = Math.Abs(strideValue);
                    var copyWidth = Math.Min(stride, absoluteStride);
                    for (var y = 0; y < height; y++)
                    {
                        Buffer.BlockCopy(
                            sourcePixels,
                            y * absoluteStride,
                            pixels,
                            (height - 1 - y) * stride,
                            copyWidth);
                    }
                }

                return true;
            }
            finally
            {
                frameBitmap.UnlockBits(bitmapData);
            }
        }
        catch
        {
            pixels = Array.Empty<byte>();
            width = 0;
            height = 0;
            stride = 0;
            return false;
        }
    }

    /// <summary>
    /// Value and Format are null when Success is false.
    /// </summary>
    private sealed record NativeQrScanDecodeResult(
        bool Success,
        string? Value,
        string? Format);

    private void NativeQrScanWindow_Closed(object? sender, EventArgs e)
    {
        // Fire-and-forget stop; the window is already closed, so nothing awaits it.
        _ = StopCaptureDeviceAsync();
        if (!scanResolved && !warningCloseRequested)
        {
            ScanCancelled?.Invoke(this, EventArgs.Empty);
        }
    }
}
