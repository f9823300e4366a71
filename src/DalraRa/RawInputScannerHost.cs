using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DalraRa;

/// <summary>
/// Separates barcode scanner bursts from ordinary typing by timing, and reports each finished scan
/// with its source device.
/// </summary>
internal sealed class RawInputScannerHost : IDisposable
{
    private const int WmInput = 0x00FF;
    private const int RidInput = 0x10000003;
    private const int RidHeader = 0x10000005;
    private const int RidiDevicename = 0x20000007;
    private const int RidInputSink = 0x00000100;
    private const int RimTypeKeyboard = 1;
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const int VkReturn = 0x0D;
    private const int VkBack = 0x08;
    private const int VkTab = 0x09;
    private const int VkShift = 0x10;
    private const int VkControl = 0x11;
    private const int VkMenu = 0x12;
    private const int VkCapital = 0x14;
    private const int VkEscape = 0x1B;
    private const int VkSpace = 0x20;
    private const int VkLeft = 0x25;
    private const int VkUp = 0x26;
    private const int VkRight = 0x27;
    private const int VkDown = 0x28;
    private const int VkDelete = 0x2E;
    private const int InputBurstThresholdMilliseconds = 50;
    private const int InputIdleTimeoutMilliseconds = 120;
    private const int MinimumScanLength = 4;
    private const int KeyboardUsagePage = 0x01;
    private const int KeyboardUsage = 0x06;
    private static readonly IntPtr HwndMessage = new(-3);

    private readonly Dispatcher dispatcher;
    private readonly DispatcherTimer idleTimer;
    private readonly StringBuilder buffer = new();
    private readonly List<DateTimeOffset> timestamps = [];
    private readonly Dictionary<IntPtr, string> deviceNameCache = new();
    private HwndSource? hwndSource;
    private IntPtr currentDeviceHandle;
    private string currentDeviceName = string.Empty;
    private bool isShiftDown;

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputDevice
    {
        public ushort UsagePage;
        public ushort Usage;
        public int Flags;
        public IntPtr Target;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputHeader
    {
        public int Type;
        public int Size;
        public IntPtr Device;
        public IntPtr WParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawKeyboard
    {
        public ushort MakeCode;
        public ushort Flags;
        public ushort Reserved;
        public ushort VirtualKey;
        public int Message;
        public int ExtraInformation;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInput
    {
        public RawInputHeader Header;
        public RawKeyboard Keyboard;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RawInputDevice[] devices, uint deviceCount, uint size);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputData(IntPtr rawInput, uint command, IntPtr data, ref uint size, uint headerSize);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetRawInputDeviceInfo(IntPtr device, uint command, IntPtr data, ref uint size);

    [DllImport("user32.dll")]
    private static extern bool GetKeyboardState(byte[] keyState);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint code, uint mapType);

    [DllImport("user32.dll")]
    private static extern int ToUnicodeEx(uint virtualKey, uint scanCode, byte[] keyState, StringBuilder receivingBuffer, int bufferSize, uint flags, IntPtr keyboardLayout);

    [DllImport("user32.dll")]
    private static extern IntPtr GetKeyboardLayout(uint threadId);

    public RawInputScannerHost(Dispatcher dispatcher)
    {
        this.dispatcher = dispatcher;
        idleTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(InputIdleTimeoutMilliseconds)
        };
        idleTimer.Tick += IdleTimer_Tick;
    }

    public event EventHandler<RawInputScanReceivedEventArgs>? ScanReceived;

    public void Start()
    {
        // Calling Start again is ignored, so the window and registration are created only once.
        if (hwndSource is not null)
            return;

        // A message-only window receives raw input without showing anything on screen.
        var parameters = new HwndSourceParameters("DalraRaRawInputHost")
        {
            ParentWindow = HwndMessage,
            WindowStyle = 0,
            Width = 0,
            Height = 0
        };

        hwndSource = new HwndSource(parameters);
        hwndSource.AddHook(WndProc);
        RegisterKeyboardRawInput(hwndSource.Handle);
    }

    public void Dispose()
    {
        idleTimer.Stop();
        idleTimer.Tick -= IdleTimer_Tick;

        if (hwndSource is not null)
        {
            hwndSource.RemoveHook(WndProc);
            hwndSource.Dispose();
            hwndSource = null;
        }
    }

    /// <summary>
    /// With no further key for 120 ms, a scanner that sends no Enter still completes its scan.
    /// </summary>
    private void IdleTimer_Tick(object? sender, EventArgs e)
    {
        CompleteCurrentScan();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WmInput)
            return IntPtr.Zero;

        if (TryReadKeyboardInput(lParam, out var virtualKey, out var makeCode, out var keyboardMessage, out var deviceHandle, out var deviceName))
        {
            HandleKeyboardInput(virtualKey, makeCode, keyboardMessage, deviceHandle, deviceName);
        }

        // The message is left unhandled so normal keyboard processing continues for the rest of
        // the application.
        handled = false;
        return IntPtr.Zero;
    }

    private void HandleKeyboardInput(int virtualKey, int makeCode, int keyboardMessage, IntPtr deviceHandle, string deviceName)
    {
        // Shift is followed from the raw input itself, press and release, because the thread
        // keyboard state does not see keys typed into another window.
        if (virtualKey == VkShift)
            isShiftDown = keyboardMessage is WmKeyDown or WmSysKeyDown;

        if (keyboardMessage is not WmKeyDown and not WmSysKeyDown)
            return;

        // Enter ends a scan immediately instead of waiting for the idle timer; it is checked
        // before the ignore list so it is never swallowed.
        if (virtualKey == VkReturn)
        {
            CompleteCurrentScan();
            return;
        }

        if (ShouldIgnoreVirtualKey(virtualKey))
            return;

        // Backspace cancels the whole burst rather than removing one character, since a scanner
        // does not send it.
        if (virtualKey == VkBack)
        {
            ResetBuffer();
            return;
        }

        // Keys that produce no text or only whitespace, including space and tab, are skipped
        // without touching the timing history.
        if (!TryTranslateVirtualKey(virtualKey, makeCode, isShiftDown, out var translatedText) || string.IsNullOrWhiteSpace(translatedText))
            return;

        // Keys from a second device while a scan is in progress discard the partial scan, so
        // interleaved input from two keyboards never merges into one value; a zero handle on
        // either side skips this check.
        if (buffer.Length > 0 && currentDeviceHandle != IntPtr.Zero && deviceHandle != IntPtr.Zero && currentDeviceHandle != deviceHandle)
        {
            ResetBuffer();
        }

        var now = Ralmenix.Shared.KstTime.Now;
        // A gap longer than the burst threshold since the previous key means ordinary typing, so
        // everything gathered so far is dropped and this key may start a new burst.
        if (timestamps.Count > 0 && (now - timestamps[^1]).TotalMilliseconds > InputBurstThresholdMilliseconds)
        {
            ResetBuffer();
        }

        // Device identity is captured only by the first character of a burst and cleared again by
        // every reset.
        if (buffer.Length == 0)
        {
            currentDeviceHandle = deviceHandle;
            currentDeviceName = deviceName ?? string.Empty;
        }

        buffer.Append(translatedText);
        timestamps.Add(now);
        RestartIdleTimer();
    }

    private void RestartIdleTimer()
    {
        idleTimer.Stop();
        idleTimer.Start();
    }

    private void CompleteCurrentScan()
    {
        idleTimer.Stop();

        // Bursts shorter than four characters are discarded, for example a fast double keystroke
        // by hand.
        if (buffer.Length < MinimumScanLength)
        {
            ResetBuffer();
            return;
        }

        if (!LooksLikeScannerBurst())
        {
            ResetBuffer();
            return;
        }

        // Values are copied before the reset so the event still carries them after the buffer is
        // cleared.
        var value = buffer.ToString();
        var deviceHandle = currentDeviceHandle;
        var deviceName = currentDeviceName;
        ResetBuffer();

        // Handlers run on the dispatcher thread after the state is already reset, so a handler may
        // start reading the next burst safely.
        ScanReceived?.Invoke(this, new RawInputScanReceivedEventArgs(value, deviceHandle, deviceName));
    }

    private bool LooksLikeScannerBurst()
    {
        // A single timestamp has no interval to measure, so it never counts as a burst.
        if (timestamps.Count <= 1)
            return false;

        // Every gap must be at most 50 ms; with keys at 0, 30 and 90 ms the second gap is 60 ms
        // and the scan is rejected.
        for (var index = 1; index < timestamps.Count; index++)
        {
            if ((timestamps[index] - timestamps[index - 1]).TotalMilliseconds > InputBurstThresholdMilliseconds)
                return false;
        }

        return true;
    }

    private void ResetBuffer()
    {
        buffer.Clear();
        timestamps.Clear();
        currentDeviceHandle = IntPtr.Zero;
        currentDeviceName = string.Empty;
    }

    private static bool ShouldIgnoreVirtualKey(int virtualKey)
    {
        return virtualKey is VkShift or VkControl or VkMenu or VkCapital or VkEscape or VkLeft or VkUp or VkRight or VkDown or VkDelete;
    }

    private static void RegisterKeyboardRawInput(IntPtr targetHandle)
    {
        // Input sink delivers raw keyboard input to this hidden window even while another window
        // has focus.
        var device = new RawInputDevice
        {
            UsagePage = KeyboardUsagePage,
            Usage = KeyboardUsage,
            Flags = RidInputSink,
            Target = targetHandle
        };

        if (!RegisterRawInputDevices([device], 1, (uint)Marshal.SizeOf<RawInputDevice>()))
        {
            throw new InvalidOperationException($"RegisterRawInputDevices failed. Win32Error={Marshal.GetLastWin32Error()}");
        }
    }

    private bool TryReadKeyboardInput(
        IntPtr lParam,
        out int virtualKey,
        out int makeCode,
        out int keyboardMessage,
        out IntPtr deviceHandle,
        out string deviceName)
    {
        virtualKey = 0;
        makeCode = 0;
        keyboardMessage = 0;
        deviceHandle = IntPtr.Zero;
        deviceName = string.Empty;
        var headerSize = (uint)Marshal.SizeOf<RawInputHeader>();
        var size = 0u;

        // The first call only confirms the handle is readable; the second asks for the full packet
        // size, which the third call then fills into a buffer of exactly that size.
        if (GetRawInputData(lParam, RidHeader, IntPtr.Zero, ref headerSize, headerSize) == uint.MaxValue)
            return false;

        if (GetRawInputData(lParam, RidInput, IntPtr.Zero, ref size, headerSize) == uint.MaxValue || size == 0)
            return false;

        // The buffer is freed in the finally block on every path, including when the packet turns
        // out not to be keyboard input.
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (GetRawInputData(lParam, RidInput, buffer, ref size, headerSize) == uint.MaxValue)
                return false;

            // Only the header and the keyboard part are mapped, so reading is limited to keyboard
            // packets, which the type check below enforces.
            var raw = Marshal.PtrToStructure<RawInput>(buffer);
            if (raw.Header.Type != RimTypeKeyboard)
                return false;

            virtualKey = raw.Keyboard.VirtualKey;
            makeCode = raw.Keyboard.MakeCode;
            keyboardMessage = raw.Keyboard.Message;
            deviceHandle = raw.Header.Device;
            deviceName = ResolveDeviceName(raw.Header.Device);
            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private string ResolveDeviceName(IntPtr deviceHandle)
    {
        if (deviceHandle == IntPtr.Zero)
            return string.Empty;

        if (deviceNameCache.TryGetValue(deviceHandle, out var cached))
            return cached;

        string value;
        try
        {
            var size = 0u;
            if (GetRawInputDeviceInfo(deviceHandle, RidiDevicename, IntPtr.Zero, ref size) == uint.MaxValue || size == 0)
            {
                value = string.Empty;
            }
            else
            {
                // The size reported for the device name counts UTF-16 characters, so the byte
                // allocation doubles it.
                var buffer = Marshal.AllocHGlobal((int)size * 2);
                try
                {
                    var actual = GetRawInputDeviceInfo(deviceHandle, RidiDevicename, buffer, ref size);
                    value = actual != uint.MaxValue
                        ? Marshal.PtrToStringUni(buffer) ?? string.Empty
                        : string.Empty;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }
        catch
        {
            value = string.Empty;
        }

        // Failures are cached as empty strings too, so a handle is queried at most once for the
        // lifetime of this host.
        deviceNameCache[deviceHandle] = value;
        return value;
    }

    private static bool TryTranslateVirtualKey(int virtualKey, int makeCode, bool isShiftDown, out string translatedText)
    {
        translatedText = string.Empty;
        var keyState = new byte[256];
        // The caps state is taken from the thread keyboard state and Shift from the raw input, so
        // characters come out in the case the scanner typed.
        if (!GetKeyboardState(keyState))
            return false;

        keyState[VkShift] = isShiftDown ? (byte)0x80 : (byte)0;

        var sb = new StringBuilder(8);
        var layout = GetKeyboardLayout(0);
        // When the packet carries no make code, the scan code is derived from the virtual key so
        // layout translation still works.
        var scanCode = makeCode == 0 ? MapVirtualKey((uint)virtualKey, 0) : (uint)makeCode;
        var result = ToUnicodeEx((uint)virtualKey, scanCode, keyState, sb, sb.Capacity, 0, layout);
        if (result <= 0)
            return false;

        translatedText = sb.ToString(0, result);
        return true;
    }
}

internal sealed class RawInputScanReceivedEventArgs : EventArgs
{
    public RawInputScanReceivedEventArgs(string value, IntPtr deviceHandle, string deviceName)
    {
        Value = value;
        DeviceHandle = deviceHandle;
        DeviceName = deviceName ?? string.Empty;
    }

    public string Value { get; }
    public IntPtr DeviceHandle { get; }
    public string DeviceName { get; }
}

/// <summary>
/// Draws black-on-white preview images for QR codes and Code 93 barcodes at 96 DPI.
/// </summary>
internal static class ScannerPreviewRenderer
{
    public static ImageSource CreateQrImage(string content, int size)
    {
        return CreateQrImageFromMatrix(SimpleQrCodeEncoder.EncodeText(content), size);
    }

    public static ImageSource CreateCode93Image(string content, int width, int height)
    {
        return CreateBarcodeImageFromSegments(SimpleCode93Encoder.Encode(content), width, height);
    }

    private static ImageSource CreateQrImageFromMatrix(bool[,] matrix, int size)
    {
        var moduleCount = matrix.GetLength(0);
        // Scale is at least 4 pixels per module; the 8 reserves the 4-module quiet zone on each
        // side. For 21 modules and size 290, scale is 290 / 29 = 10 and the image is 290 pixels
        // wide.
        var scale = Math.Max(4, size / (moduleCount + 8));
        var border = 4;
        var imageSize = (moduleCount + border * 2) * scale;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, imageSize, imageSize));
            for (var y = 0; y < moduleCount; y++)
            {
                for (var x = 0; x < moduleCount; x++)
                {
                    if (!matrix[y, x])
                        continue;

                    var px = (border + x) * scale;
                    var py = (border + y) * scale;
                    dc.DrawRectangle(Brushes.Black, null, new Rect(px, py, scale, scale));
                }
            }
        }

        var bitmap = new RenderTargetBitmap(imageSize, imageSize, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Frozen bitmaps can be shared across threads and are read-only afterward.
        bitmap.Freeze();
        return bitmap;
    }

    private static ImageSource CreateBarcodeImageFromSegments(IReadOnlyList<BarcodeSegment> segments, int width, int height)
    {
        var totalUnits = 0;
        foreach (var segment in segments)
            totalUnits += segment.WidthUnits;

        const int leftMargin = 20;
        const int rightMargin = 20;
        const int topPadding = 6;
        const int bottomPadding = 10;
        var drawableWidth = Math.Max(1, width - leftMargin - rightMargin);
        var barHeight = Math.Max(20, height - topPadding - bottomPadding);
        // Bar widths are fractional pixels so the whole pattern fits the drawable width; with 200
        // pixels and 100 units each unit is 2 pixels.
        var unitWidth = drawableWidth / (double)Math.Max(1, totalUnits);

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            var x = (double)leftMargin;
            foreach (var segment in segments)
            {
                // Each segment is at least one pixel wide so narrow bars stay visible even when a
                // unit is smaller than a pixel.
                var segmentWidth = Math.Max(1, segment.WidthUnits * unitWidth);
                if (segment.IsBar)
                {
                    dc.DrawRectangle(Brushes.Black, null, new Rect(x, topPadding, segmentWidth, barHeight));
                }

                x += segmentWidth;
            }
        }

        var bitmap = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}
