/*
 * Main window of a camera-based 2D code reader that shows a live preview with three ROI rectangles
 * the user can draw, per-ROI read results and running read counters. A camera chosen from saved
 * settings or the settings window is handed to a frame processor, whose preview, analysis and
 * error events are posted to the dispatcher and applied on the UI thread. Analyses go through a
 * conveyor group tracker; each completed group updates the counters and the result rows and is
 * sent to an optional relay dispatcher in the background. ROI positions are kept as fractions of
 * the canvas size, pushed to the frame processor on every change and saved per settings profile.
 * Camera errors start a three-second timer that restarts the active camera unless the window is
 * closing or the camera is paused for settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Ralmenix.Shared;

namespace ZVision;

public partial class MainWindow : Window
{
    /// <summary>
    /// The ROI number is appended to this prefix and the result goes through the profile's
    /// BuildConfigKey, so each profile stores its own ROI layout.
    /// </summary>
    private const string RoiBoundsConfigKeyPrefix = "roi.bounds.";

    /// <summary>
    /// Left null in design mode, so every method that loads or saves config checks it first.
    /// </summary>
    private readonly LocalAppConfigStore? localConfigStore;
    private readonly ZVisionSettingsProfile settingsProfile;
    /// <summary>
    /// Null in design mode; QueueGroupResultRelay then skips relaying.
    /// </summary>
    private readonly ZVisionGroupRelayDispatcher? groupRelayDispatcher;
    private readonly ZVisionFrameProcessor frameProcessor = new();
    private readonly ZVisionConveyorGroupTracker conveyorGroupTracker = new();
    /// <summary>
    /// Started by OnCameraError; its tick restarts the active camera. Stopped whenever a new frame
    /// arrives, a camera is applied or paused, or the window closes.
    /// </summary>
    private readonly DispatcherTimer cameraReconnectTimer;
    /// <summary>
    /// Latest read result per ROI number (1 to 3). Cleared on camera start, reconnect, group start
    /// and group completion, and read by RefreshRoiResultRow to choose each row's text.
    /// </summary>
    private readonly Dictionary<int, ZVisionRoiQrResult> latestQrResults = [];

    private CameraSelectionOption? activeCamera;
    private CameraSettingsWindow? cameraSettingsWindow;
    /// <summary>
    /// True only while a camera of the Gigelink type has been stopped for the settings window; it
    /// blocks reconnects and error display until the window applies a camera or closes.
    /// </summary>
    private bool cameraPausedForSettings;
    private bool isClosing;
    private bool _isDrawingRoi;
    /// <summary>
    /// Set once the canvas first has a real size; after that, size changes scale the ROIs instead
    /// of placing them again.
    /// </summary>
    private bool _isInitialRoiLayoutApplied;
    private int _recognizedReadCount;
    private int? _selectedRoiNumber;
    private int _totalReadCount;
    private int _unreadCount;
    /// <summary>
    /// UTC ticks of the last preview frame accepted, read and written with Interlocked because
    /// OnPreviewFrameReady runs before the work is posted to the dispatcher.
    /// </summary>
    private long lastPreviewFrameTicks;
    private WriteableBitmap? cameraPreviewBitmap;
    /// <summary>
    /// Anchor corner of the rectangle being dragged, already clamped to the canvas.
    /// </summary>
    private Point _roiDrawStart;

    public MainWindow()
    {
        settingsProfile = App.SettingsProfile;
        InitializeComponent();
        // Config, profile name and relay are created only at run time, so the designer can build
        // the window without touching local storage.
        if (!WpfDesignMode.IsDesignModeFor(this))
        {
            localConfigStore = new LocalAppConfigStore();
            var profileStore = new ZVisionProfileStore(localConfigStore);
            Title = $"ZVision - {profileStore.LoadProfileDisplayName(settingsProfile.Id)}";
            groupRelayDispatcher = new ZVisionGroupRelayDispatcher(localConfigStore, settingsProfile);
        }
        // These handlers are removed again in OnClosed before the processor is disposed.
        frameProcessor.PreviewFrameReady += OnPreviewFrameReady;
        frameProcessor.FrameAnalyzed += OnFrameAnalyzed;
        frameProcessor.CameraError += OnCameraError;
        cameraReconnectTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        cameraReconnectTimer.Tick += OnCameraReconnectTick;
        Loaded += OnMainWindowLoaded;
        // Shows the zeroed counters and the idle status before any camera is applied.
        RefreshRuntimeMetrics();
        // Start with all ROIs selected, so a click on the canvas does not draw until a single ROI
        // is chosen.
        AllRoiRadioButton.IsChecked = true;
        UpdateSelectedRoi(null);
    }

    private void OnMainWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribe at once so the saved camera is applied only on the first load.
        Loaded -= OnMainWindowLoaded;
        // Posted to the dispatcher so the camera starts after the load pass has finished, not
        // inside the Loaded event.
        _ = Dispatcher.BeginInvoke(TryApplySavedCamera);
    }

    private void TryApplySavedCamera()
    {
        if (localConfigStore is null)
        {
            return;
        }

        var cameraSettingsService = new ZVisionCameraSettingsService(localConfigStore, settingsProfile);
        var settings = cameraSettingsService.TryLoadCameraSettings();
        if (settings is null)
        {
            ReadProgressTextBlock.Text = "카메라 설정 대기";
            return;
        }

        // A null option means the saved settings name no camera this window can use, so only a
        // status message is shown.
        var selectedCamera = ZVisionCameraSettingsService.ResolveSavedCameraOption(settings);
        if (selectedCamera is null)
        {
            ReadProgressTextBlock.Text = "지원되는 카메라 설정 필요";
            return;
        }

        ApplySelectedCamera(selectedCamera);
    }

    private void OnCameraReconnectTick(object? sender, EventArgs e)
    {
        // Nothing to restart if the window is closing, the camera is paused for settings or none
        // is active.
        if (isClosing || cameraPausedForSettings || activeCamera is null)
        {
            cameraReconnectTimer.Stop();
            return;
        }

        cameraReconnectTimer.Stop();
        // Group tracking and shown results are dropped before the restart so nothing from before
        // the failure carries over; the read counters are kept, unlike ApplySelectedCamera.
        conveyorGroupTracker.Reset();
        latestQrResults.Clear();
        RefreshRoiResultRows();
        ReadProgressTextBlock.Text = "카메라 재연결 중";
        // Restarts with the current on-screen ROI fractions, so edits made while disconnected take
        // effect.
        frameProcessor.Start(activeCamera.CameraType, activeCamera.DeviceId, BuildCurrentRoiFrameBounds());
    }

    private void OnSaveRoiSettingsClick(object sender, RoutedEventArgs e)
    {
        SaveAllRoiBounds();
    }

    private void OnCaptureRoiDebugClick(object sender, RoutedEventArgs e)
    {
        CaptureRoiDebugImages();
    }

    private void OnSwitchProfileClick(object sender, RoutedEventArgs e)
    {
        if (localConfigStore is null)
        {
            return;
        }

        var profileWindow = new ProfileSelectionWindow(localConfigStore)
        {
            Owner = this
        };
        // Cancel, a closed dialog or no selected profile leaves the current window unchanged.
        if (profileWindow.ShowDialog() != true || profileWindow.SelectedProfile is not { } selectedProfile)
        {
            return;
        }

        // Choosing the profile already in use is a no-op; the ids are compared ignoring case.
        if (string.Equals(selectedProfile.Id, settingsProfile.Id, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!App.TrySwitchSettingsProfile(selectedProfile))
        {
            return;
        }

        // The new window's constructor reads App.SettingsProfile, which now holds the switched
        // profile; closing this one afterwards runs OnClosed and stops its camera.
        var nextMainWindow = new MainWindow();
        Application.Current.MainWindow = nextMainWindow;
        nextMainWindow.Show();
        Close();
    }

    private void OnOpenCameraSettingsClick(object sender, RoutedEventArgs e)
    {
        // Only one settings window is open at a time; a second click brings the open one to the
        // front.
        if (cameraSettingsWindow is not null)
        {
            cameraSettingsWindow.Activate();
            return;
        }

        // Only a Gigelink camera is stopped while settings are edited; other camera types keep
        // previewing and reading.
        if (activeCamera is not null && string.Equals(activeCamera.CameraType, ZVisionCameraSettingsService.GigelinkCameraType, StringComparison.OrdinalIgnoreCase))
        {
            cameraPausedForSettings = true;
            cameraReconnectTimer.Stop();
            StopCameraPreview();
            ReadProgressTextBlock.Text = "Gigelink 카메라 설정 중";
        }

        cameraSettingsWindow = new CameraSettingsWindow(localConfigStore, settingsProfile)
        {
            Owner = this
        };
        cameraSettingsWindow.CameraApplied += OnCameraSettingsApplied;
        cameraSettingsWindow.Closed += OnCameraSettingsWindowClosed;
        cameraSettingsWindow.Show();
    }

    /// <summary>
    /// The pause flag is cleared before applying so the later Closed event does not restart the
    /// camera a second time.
    /// </summary>
    private void OnCameraSettingsApplied(object? sender, CameraSelectionOption selectedCamera)
    {
        cameraPausedForSettings = false;
        ApplySelectedCamera(selectedCamera);
    }

    /// <summary>
    /// Detaches and forgets the settings window; if the camera was paused and nothing was applied,
    /// the previous active camera is started again.
    /// </summary>
    private void OnCameraSettingsWindowClosed(object? sender, EventArgs e)
    {
        if (cameraSettingsWindow is not null)
        {
            cameraSettingsWindow.CameraApplied -= OnCameraSettingsApplied;
            cameraSettingsWindow.Closed -= OnCameraSettingsWindowClosed;
            cameraSettingsWindow = null;
        }

        if (!cameraPausedForSettings)
        {
            return;
        }

        cameraPausedForSettings = false;
        if (!isClosing && activeCamera is not null)
        {
            ApplySelectedCamera(activeCamera);
        }
    }

    private void OnRoiSelectionChanged(object sender, RoutedEventArgs e)
    {
        // All four radio buttons share this handler; the sender tells which ROI was chosen.
        if (ReferenceEquals(sender, Roi1RadioButton))
        {
            UpdateSelectedRoi(1);
            return;
        }

        if (ReferenceEquals(sender, Roi2RadioButton))
        {
            UpdateSelectedRoi(2);
            return;
        }

        if (ReferenceEquals(sender, Roi3RadioButton))
        {
            UpdateSelectedRoi(3);
            return;
        }

        if (ReferenceEquals(sender, AllRoiRadioButton))
        {
            UpdateSelectedRoi(null);
        }
    }

    private void UpdateSelectedRoi(int? roiNumber)
    {
        // Null means every ROI is highlighted and mouse drawing is off.
        _selectedRoiNumber = roiNumber;
        var isAllRoi = roiNumber is null;
        SelectedRoiStatusTextBlock.Text = isAllRoi ? "All ROI selected" : $"ROI {roiNumber} selected";
        SetRoiVisualState(Roi1Rectangle, Roi1LabelTextBlock, isAllRoi || roiNumber == 1);
        SetRoiVisualState(Roi2Rectangle, Roi2LabelTextBlock, isAllRoi || roiNumber == 2);
        SetRoiVisualState(Roi3Rectangle, Roi3LabelTextBlock, isAllRoi || roiNumber == 3);
        RefreshRoiResultRows();
    }

    /// <summary>
    /// Selected ROIs get a thicker, opaque outline and a bold label; the others are faded.
    /// </summary>
    private static void SetRoiVisualState(Rectangle rectangle, TextBlock label, bool isSelected)
    {
        rectangle.StrokeThickness = isSelected ? 4 : 2;
        rectangle.Opacity = isSelected ? 1 : 0.35;
        label.FontWeight = isSelected ? FontWeights.Bold : FontWeights.SemiBold;
        label.Opacity = isSelected ? 1 : 0.45;
    }

    private void RefreshRuntimeMetrics()
    {
        ReadCountTextBlock.Text = _totalReadCount.ToString("N0");
        ReadProgressTextBlock.Text = _totalReadCount > 0 ? "진행 중" : "대기";
        // The rate is recognized over total reads, for example 7 of 9 gives 77.78%; zero reads
        // show 0.00% to avoid dividing by zero.
        RecognitionRateTextBlock.Text = _totalReadCount == 0
            ? "0.00%"
            : $"{_recognizedReadCount * 100d / _totalReadCount:0.00}%";
        RecognitionStatusTextBlock.Text = _totalReadCount == 0 ? "판독 전" : "실시간 집계";
        UnreadCountTextBlock.Text = _unreadCount.ToString("N0");
        UnreadStatusTextBlock.Text = $"누적 {_unreadCount:N0}건";
    }

    private void OnProductViewCanvasSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only the first sized layout places the ROIs. Later size changes resize the preview and
        // scale the ROIs with the canvas, so the shown, analyzed and saved fractions stay the same.
        if (_isInitialRoiLayoutApplied || ProductViewCanvas.ActualWidth <= 0 || ProductViewCanvas.ActualHeight <= 0)
        {
            // Both old and new sizes must be positive; for example a canvas growing from 800 to
            // 1000 wide gives scaleX 1.25, so an ROI at left 200 with width 130 moves to 250 with
            // width 162.5.
            if (_isInitialRoiLayoutApplied && e.PreviousSize.Width > 0 && e.PreviousSize.Height > 0 && e.NewSize.Width > 0 && e.NewSize.Height > 0)
            {
                var scaleX = e.NewSize.Width / e.PreviousSize.Width;
                var scaleY = e.NewSize.Height / e.PreviousSize.Height;
                foreach (var (rectangle, label) in new[] { (Roi1Rectangle, Roi1LabelTextBlock), (Roi2Rectangle, Roi2LabelTextBlock), (Roi3Rectangle, Roi3LabelTextBlock) })
                {
                    SetRoiBounds(rectangle, label, Canvas.GetLeft(rectangle) * scaleX, Canvas.GetTop(rectangle) * scaleY, rectangle.Width * scaleX, rectangle.Height * scaleY);
                }
            }

            ResizeCameraPreviewImage();
            return;
        }

        // Default layout: three 130x76 boxes 30 apart, 450 wide in all, centred. On an 800x400
        // canvas left is 175 and top is 162, so ROI 2 starts at 335 and ROI 3 at 495.
        _isInitialRoiLayoutApplied = true;
        const double roiWidth = 130;
        const double roiHeight = 76;
        const double roiGap = 30;
        var totalWidth = roiWidth * 3 + roiGap * 2;
        var left = (ProductViewCanvas.ActualWidth - totalWidth) / 2;
        var top = (ProductViewCanvas.ActualHeight - roiHeight) / 2;

        SetRoiBounds(Roi1Rectangle, Roi1LabelTextBlock, left, top, roiWidth, roiHeight);
        SetRoiBounds(Roi2Rectangle, Roi2LabelTextBlock, left + roiWidth + roiGap, top, roiWidth, roiHeight);
        SetRoiBounds(Roi3Rectangle, Roi3LabelTextBlock, left + (roiWidth + roiGap) * 2, top, roiWidth, roiHeight);
        // Saved bounds replace the defaults only for ROIs whose config loads, so missing or broken
        // entries keep the centred layout.
        LoadSavedRoiBounds();
        ResizeCameraPreviewImage();
        // Sends the final layout to the frame processor once the canvas size is known.
        UpdateFrameProcessorRoiBounds();
    }

    private void OnProductViewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Drawing needs a single selected ROI; in the all-ROI view clicks do nothing.
        if (_selectedRoiNumber is null)
        {
            return;
        }

        BeginRoiDrawing(e.GetPosition(ProductViewCanvas));
        // Capturing the mouse keeps move and button-up events coming to the canvas even when the
        // pointer leaves it.
        _ = ProductViewCanvas.CaptureMouse();
    }

    private void BeginRoiDrawing(Point startPoint)
    {
        _isDrawingRoi = true;
        _roiDrawStart = ClampProductViewPoint(startPoint);
        var (selectedRectangle, selectedLabel) = GetSelectedRoiElements();
        // Start as a 1x1 box at the anchor, then grow it as the mouse moves.
        SetRoiBounds(selectedRectangle, selectedLabel, _roiDrawStart.X, _roiDrawStart.Y, 1, 1);
    }

    private void OnProductViewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDrawingRoi || _selectedRoiNumber is null)
        {
            return;
        }

        UpdateDrawingRoi(e.GetPosition(ProductViewCanvas));
    }

    private void OnProductViewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDrawingRoi)
        {
            return;
        }

        // Clear the flag and release capture before the last update so a later move event cannot
        // change the box.
        _isDrawingRoi = false;
        ProductViewCanvas.ReleaseMouseCapture();

        UpdateDrawingRoi(e.GetPosition(ProductViewCanvas));
    }

    private Point ClampProductViewPoint(Point point)
    {
        return new Point(
            Math.Max(0, Math.Min(point.X, ProductViewCanvas.ActualWidth)),
            Math.Max(0, Math.Min(point.Y, ProductViewCanvas.ActualHeight)));
    }

    private void UpdateDrawingRoi(Point currentPoint)
    {
        // Taking min and max of the two corners lets the drag go in any direction.
        var left = Math.Min(_roiDrawStart.X, currentPoint.X);
        var top = Math.Min(_roiDrawStart.Y, currentPoint.Y);
        var right = Math.Max(_roiDrawStart.X, currentPoint.X);
        var bottom = Math.Max(_roiDrawStart.Y, currentPoint.Y);

        left = Math.Max(0, Math.Min(left, ProductViewCanvas.ActualWidth));
        top = Math.Max(0, Math.Min(top, ProductViewCanvas.ActualHeight));
        right = Math.Max(0, Math.Min(right, ProductViewCanvas.ActualWidth));
        bottom = Math.Max(0, Math.Min(bottom, ProductViewCanvas.ActualHeight));

        // Boxes are at least 8 pixels each way so a click without a drag still leaves a usable
        // ROI.
        var width = Math.Max(8, right - left);
        var height = Math.Max(8, bottom - top);
        var (selectedRectangle, selectedLabel) = GetSelectedRoiElements();
        SetRoiBounds(selectedRectangle, selectedLabel, left, top, width, height);
    }

    /// <summary>
    /// Falls back to ROI 1 when the selection is null, but callers only draw when a single ROI is
    /// selected.
    /// </summary>
    private (Rectangle rectangle, TextBlock label) GetSelectedRoiElements()
    {
        return _selectedRoiNumber switch
        {
            2 => (Roi2Rectangle, Roi2LabelTextBlock),
            3 => (Roi3Rectangle, Roi3LabelTextBlock),
            _ => (Roi1Rectangle, Roi1LabelTextBlock)
        };
    }

    private void SetRoiBounds(Rectangle rectangle, TextBlock label, double left, double top, double width, double height)
    {
        Canvas.SetLeft(rectangle, left);
        Canvas.SetTop(rectangle, top);
        rectangle.Width = width;
        rectangle.Height = height;

        // The label sits 18 pixels left of the box's centre and 24 pixels above its top, but never
        // above y = 2; a box at top 10 puts its label at 2.
        Canvas.SetLeft(label, left + width / 2 - 18);
        Canvas.SetTop(label, Math.Max(2, top - 24));
        // Every bounds change goes to the frame processor right away, so analysis follows the
        // rectangle as it is dragged.
        UpdateFrameProcessorRoiBounds();
    }

    private void SaveAllRoiBounds()
    {
        // With no config store or an unsized canvas nothing is saved, since the fractions below
        // would divide by zero.
        if (localConfigStore is null || ProductViewCanvas.ActualWidth <= 0 || ProductViewCanvas.ActualHeight <= 0)
        {
            return;
        }

        SaveRoiBounds(1, Roi1Rectangle);
        SaveRoiBounds(2, Roi2Rectangle);
        SaveRoiBounds(3, Roi3Rectangle);
    }

    private void CaptureRoiDebugImages()
    {
        UpdateFrameProcessorRoiBounds();
        // The bounds are passed again so the snapshot uses the same fractions just sent to the
        // processor.
        var result = frameProcessor.SaveDebugSnapshot(BuildCurrentRoiFrameBounds());
        if (!result.Success)
        {
            // On failure all three status rows show the same message.
            Roi1ResultStatusTextBlock.Text = result.Message;
            Roi2ResultStatusTextBlock.Text = result.Message;
            Roi3ResultStatusTextBlock.Text = result.Message;
            return;
        }

        foreach (var image in result.Images)
        {
            UpdateRoiResultStatus(image.RoiNumber, $"Debug crop={image.Width}x{image.Height} saved={image.ImagePath}");
        }
    }

    private void SaveRoiBounds(int roiNumber, Rectangle rectangle)
    {
        // Stored as fractions of the canvas; a box at left 200, width 160 on an 800-wide canvas is
        // saved as 0.25 and 0.2, so it loads at the same place at any size.
        var left = Canvas.GetLeft(rectangle);
        var top = Canvas.GetTop(rectangle);
        var bounds = new RoiBounds(
            left / ProductViewCanvas.ActualWidth,
            top / ProductViewCanvas.ActualHeight,
            rectangle.Width / ProductViewCanvas.ActualWidth,
            rectangle.Height / ProductViewCanvas.ActualHeight);
        var json = JsonSerializer.Serialize(bounds);
        // The null check in SaveAllRoiBounds, the only caller, makes this dereference valid.
        localConfigStore!.SaveOwnedConfig(RalmenixAppIds.ZVision, GetRoiBoundsConfigKey(roiNumber), json);
    }

    private void LoadSavedRoiBounds()
    {
        TryLoadSavedRoiBounds(1, Roi1Rectangle, Roi1LabelTextBlock);
        TryLoadSavedRoiBounds(2, Roi2Rectangle, Roi2LabelTextBlock);
        TryLoadSavedRoiBounds(3, Roi3Rectangle, Roi3LabelTextBlock);
    }

    private void TryLoadSavedRoiBounds(int roiNumber, Rectangle rectangle, TextBlock label)
    {
        if (localConfigStore is null)
        {
            return;
        }

        var json = localConfigStore.TryGetOwnedConfig(RalmenixAppIds.ZVision, GetRoiBoundsConfigKey(roiNumber));
        // A missing or blank entry, bad JSON or a null result keeps the current bounds.
        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        RoiBounds? bounds;
        try
        {
            bounds = JsonSerializer.Deserialize<RoiBounds>(json);
        }
        catch (JsonException)
        {
            return;
        }

        if (bounds is null)
        {
            return;
        }

        // Fractions are clamped before scaling, and width and height get a floor of 0.01 so a
        // saved zero size still shows a box.
        var left = Clamp(bounds.Left, 0, 1) * ProductViewCanvas.ActualWidth;
        var top = Clamp(bounds.Top, 0, 1) * ProductViewCanvas.ActualHeight;
        var width = Clamp(bounds.Width, 0.01, 1) * ProductViewCanvas.ActualWidth;
        var height = Clamp(bounds.Height, 0.01, 1) * ProductViewCanvas.ActualHeight;

        // A box past the right or bottom edge is cut back to fit, keeping the 8-pixel minimum; for
        // example left 0.9 and width 0.2 on 800 pixels gives left 720 and width 80.
        if (left + width > ProductViewCanvas.ActualWidth)
        {
            width = Math.Max(8, ProductViewCanvas.ActualWidth - left);
        }

        if (top + height > ProductViewCanvas.ActualHeight)
        {
            height = Math.Max(8, ProductViewCanvas.ActualHeight - top);
        }

        SetRoiBounds(rectangle, label, left, top, width, height);
    }

    private string GetRoiBoundsConfigKey(int roiNumber)
    {
        return settingsProfile.BuildConfigKey($"{RoiBoundsConfigKeyPrefix}{roiNumber}");
    }

    private static double Clamp(double value, double min, double max)
    {
        return Math.Max(min, Math.Min(value, max));
    }

    private void ApplySelectedCamera(CameraSelectionOption selectedCamera)
    {
        // An unsupported or null camera stops everything and clears activeCamera, so the reconnect
        // timer and settings close have nothing to restart.
        if (selectedCamera is null || !ZVisionCameraSettingsService.IsSupportedFrameSourceType(selectedCamera.CameraType))
        {
            activeCamera = null;
            cameraReconnectTimer.Stop();
            StopCameraPreview();
            return;
        }

        activeCamera = selectedCamera;
        cameraReconnectTimer.Stop();
        // Tracker, results and counters are reset and the ROI fractions pushed before the
        // processor starts, so the first frames are read against a clean state.
        conveyorGroupTracker.Reset();
        latestQrResults.Clear();
        ResetReadResults();
        UpdateFrameProcessorRoiBounds();
        frameProcessor.Start(selectedCamera.CameraType, selectedCamera.DeviceId, BuildCurrentRoiFrameBounds());
        ReadProgressTextBlock.Text = "빈 컨베이어 기준 보정 준비";
    }

    private void StopCameraPreview()
    {
        frameProcessor.Stop();
        // Dropping the bitmap makes the next preview frame allocate a new one.
        cameraPreviewBitmap = null;
        CameraPreviewImage.Source = null;
    }

    private void ResizeCameraPreviewImage()
    {
        // An unsized canvas leaves the preview at its last size.
        if (ProductViewCanvas.ActualWidth <= 0 || ProductViewCanvas.ActualHeight <= 0)
        {
            return;
        }

        CameraPreviewImage.Width = ProductViewCanvas.ActualWidth;
        CameraPreviewImage.Height = ProductViewCanvas.ActualHeight;
    }

    private void OnPreviewFrameReady(object? sender, ZVisionPreviewFrameEventArgs e)
    {
        // Frames less than 16 ms after the last accepted one are dropped, which caps the preview
        // at roughly 60 updates a second.
        var nowTicks = DateTime.UtcNow.Ticks;
        var lastTicks = Interlocked.Read(ref lastPreviewFrameTicks);
        if (nowTicks - lastTicks < TimeSpan.FromMilliseconds(16).Ticks)
        {
            return;
        }

        _ = Interlocked.Exchange(ref lastPreviewFrameTicks, nowTicks);
        _ = Dispatcher.BeginInvoke(() =>
        {
            // A frame arriving means the camera is live again, so any pending reconnect is
            // cancelled.
            cameraReconnectTimer.Stop();
            // The bitmap is reallocated only when the frame size changes and is written in place
            // otherwise.
            if (cameraPreviewBitmap is null ||
                cameraPreviewBitmap.PixelWidth != e.Width ||
                cameraPreviewBitmap.PixelHeight != e.Height)
            {
                // The bitmap is Bgra32 at 96 DPI, so the pixel buffer and stride from the event
                // are written as four bytes per pixel.
                cameraPreviewBitmap = new WriteableBitmap(e.Width, e.Height, 96, 96, PixelFormats.Bgra32, null);
                CameraPreviewImage.Source = cameraPreviewBitmap;
            }

            cameraPreviewBitmap.WritePixels(
                new Int32Rect(0, 0, e.Width, e.Height),
                e.Pixels,
                e.Stride,
                0);
        });
    }

    private void OnFrameAnalyzed(object? sender, ZVisionFrameAnalysisEventArgs e)
    {
        _ = Dispatcher.BeginInvoke(() =>
        {
            // The tracker turns each frame's per-ROI analyses into a group state, current results
            // and, when a group ends, the completed group.
            var update = conveyorGroupTracker.Process(e.Analyses);
            if (update.GroupStarted)
            {
                latestQrResults.Clear();
                RefreshRoiResultRows();
            }

            // Results are kept only while a group is being read, and only successful ones, so an
            // earlier success is not overwritten by a later failed frame.
            foreach (var pair in update.CurrentResults.Where(pair => update.State == ZVisionConveyorGroupState.ReadingGroup && pair.Value.Success))
            {
                latestQrResults[pair.Key] = pair.Value;
            }

            if (update.State == ZVisionConveyorGroupState.ReadingGroup)
            {
                RefreshRoiResultRows();
                // ROIs that have no successful read yet show that a product was detected and
                // reading is in progress.
                foreach (var roiNumber in Enumerable.Range(1, 3))
                {
                    if (!latestQrResults.ContainsKey(roiNumber))
                    {
                        UpdateRoiResultStatus(roiNumber, "제품 감지 - 2D 코드 판독 중");
                    }
                }
            }

            var completedGroup = update.CompletedGroup;
            if (completedGroup is not null)
            {
                // The completed group's results, including failures, replace the partial ones, so
                // unread ROIs show as Unread.
                latestQrResults.Clear();
                foreach (var pair in completedGroup.Results)
                {
                    latestQrResults[pair.Key] = pair.Value;
                }

                var groupRecognizedCount = completedGroup.Results.Count(pair => pair.Value.Success);
                // Every group counts as three reads; a group with 2 successes adds 3 to the total,
                // 2 to recognized and 1 to unread.
                _totalReadCount += 3;
                _recognizedReadCount += groupRecognizedCount;
                _unreadCount += 3 - groupRecognizedCount;
                RefreshRuntimeMetrics();
                RefreshRoiResultRows();
                // The relay runs without being awaited, so the UI thread keeps handling frames.
                QueueGroupResultRelay(completedGroup);
            }

            ReadProgressTextBlock.Text = update.Message;
        });
    }

    private void QueueGroupResultRelay(ZVisionCompletedConveyorGroup completedGroup)
    {
        if (groupRelayDispatcher is null)
        {
            return;
        }

        // The task is discarded; DispatchGroupResultRelayAsync catches its own exceptions.
        _ = DispatchGroupResultRelayAsync(groupRelayDispatcher, completedGroup);
    }

    private static async Task DispatchGroupResultRelayAsync(
        ZVisionGroupRelayDispatcher dispatcher,
        ZVisionCompletedConveyorGroup completedGroup)
    {
        try
        {
            // The dispatch result is ignored; this window does not react to relay outcome.
            _ = await dispatcher.TryDispatchAsync(completedGroup);
        }
        catch (Exception)
        {
            // Relay failures must not interrupt local reading and camera preview.
        }
    }

    private void OnCameraError(object? sender, ZVisionCameraErrorEventArgs e)
    {
        _ = Dispatcher.BeginInvoke(() =>
        {
            // While paused for settings, errors are neither shown nor used to schedule a
            // reconnect.
            if (cameraPausedForSettings)
            {
                cameraReconnectTimer.Stop();
                return;
            }

            Roi1ResultStatusTextBlock.Text = e.Message;
            Roi2ResultStatusTextBlock.Text = e.Message;
            Roi3ResultStatusTextBlock.Text = e.Message;

            // A reconnect is scheduled only when a camera is still active and the window is open;
            // the tick fires after three seconds.
            if (!isClosing && activeCamera is not null)
            {
                ReadProgressTextBlock.Text = "카메라 재연결 대기";
                cameraReconnectTimer.Start();
            }
        });
    }

    private void ResetReadResults()
    {
        _totalReadCount = 0;
        _recognizedReadCount = 0;
        _unreadCount = 0;
        RefreshRuntimeMetrics();
        RefreshRoiResultRows();
    }

    private void RefreshRoiResultRows()
    {
        RefreshRoiResultRow(1, Roi1QrResultTextBlock, Roi1TextResultTextBlock, Roi1ResultStatusTextBlock);
        RefreshRoiResultRow(2, Roi2QrResultTextBlock, Roi2TextResultTextBlock, Roi2ResultStatusTextBlock);
        RefreshRoiResultRow(3, Roi3QrResultTextBlock, Roi3TextResultTextBlock, Roi3ResultStatusTextBlock);
    }

    private void RefreshRoiResultRow(
        int roiNumber,
        TextBlock qrTextBlock,
        TextBlock textTextBlock,
        TextBlock statusTextBlock)
    {
        // The text column always shows this placeholder; only the 2D result and status change
        // below.
        textTextBlock.Text = "TEXT: OCR not configured";

        // Three row states: a successful read shows the value, a stored failed read shows Unread
        // with its status, and no entry shows Waiting.
        if (latestQrResults.TryGetValue(roiNumber, out var qrResult) && qrResult.Success)
        {
            qrTextBlock.Text = $"2D: {qrResult.Value}";
            qrTextBlock.Foreground = FindBrush("GoodBrush");
            statusTextBlock.Text = "Detected";
            statusTextBlock.Foreground = FindBrush("GoodBrush");
            return;
        }

        if (latestQrResults.TryGetValue(roiNumber, out qrResult))
        {
            qrTextBlock.Text = "2D: Unread";
            qrTextBlock.Foreground = FindBrush("WarnBrush");
            statusTextBlock.Text = qrResult.Status;
            statusTextBlock.Foreground = FindBrush("WarnBrush");
            return;
        }

        qrTextBlock.Text = "2D: Waiting";
        qrTextBlock.Foreground = FindBrush("MutedTextBrush");
        statusTextBlock.Text = "Waiting";
        statusTextBlock.Foreground = FindBrush("MutedTextBrush");
    }

    private void UpdateRoiResultStatus(int roiNumber, string status)
    {
        // Unknown ROI numbers fall back to the ROI 1 row.
        var statusTextBlock = roiNumber switch
        {
            2 => Roi2ResultStatusTextBlock,
            3 => Roi3ResultStatusTextBlock,
            _ => Roi1ResultStatusTextBlock
        };

        statusTextBlock.Text = status;
        statusTextBlock.Foreground = FindBrush("MutedTextBrush");
    }

    private Brush FindBrush(string resourceKey)
    {
        // A missing brush resource falls back to white instead of failing.
        return TryFindResource(resourceKey) as Brush ?? Brushes.White;
    }

    private void UpdateFrameProcessorRoiBounds()
    {
        frameProcessor.RoiBounds = BuildCurrentRoiFrameBounds();
    }

    private IReadOnlyList<ZVisionRoiFrameBounds> BuildCurrentRoiFrameBounds()
    {
        // An unsized canvas gives an empty list, as the fractions below would divide by zero.
        if (ProductViewCanvas.ActualWidth <= 0 || ProductViewCanvas.ActualHeight <= 0)
        {
            return [];
        }

        return
        [
            BuildRoiFrameBounds(1, Roi1Rectangle),
            BuildRoiFrameBounds(2, Roi2Rectangle),
            BuildRoiFrameBounds(3, Roi3Rectangle)
        ];
    }

    /// <summary>
    /// Each ROI is given to the processor as left, top, width and height fractions of the canvas,
    /// matching the saved RoiBounds shape.
    /// </summary>
    private ZVisionRoiFrameBounds BuildRoiFrameBounds(int roiNumber, Rectangle rectangle)
    {
        return new ZVisionRoiFrameBounds(
            roiNumber,
            Canvas.GetLeft(rectangle) / ProductViewCanvas.ActualWidth,
            Canvas.GetTop(rectangle) / ProductViewCanvas.ActualHeight,
            rectangle.Width / ProductViewCanvas.ActualWidth,
            rectangle.Height / ProductViewCanvas.ActualHeight);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Set first so that pending dispatcher callbacks and the settings window's Closed handler
        // do not schedule a reconnect or restart the camera.
        isClosing = true;
        cameraReconnectTimer.Stop();
        cameraReconnectTimer.Tick -= OnCameraReconnectTick;
        Loaded -= OnMainWindowLoaded;
        cameraSettingsWindow?.Close();
        StopCameraPreview();
        frameProcessor.PreviewFrameReady -= OnPreviewFrameReady;
        frameProcessor.FrameAnalyzed -= OnFrameAnalyzed;
        frameProcessor.CameraError -= OnCameraError;
        // Disposed only after the camera is stopped and all its handlers are removed.
        frameProcessor.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Serialized to JSON with properties Left, Top, Width and Height, each a fraction of the
    /// canvas size.
    /// </summary>
    private sealed record RoiBounds(double Left, double Top, double Width, double Height);
}
