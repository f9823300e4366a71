/*
 * Builds and configures the main browser window and holds the launchers it uses for the Windows
 * touch and on-screen keyboards and for restarting the app. The constructor creates three
 * dispatcher timers, the find handler and the credential store, then restores saved bookmarks, UI
 * state and window placement before it hooks the Loaded, Activated and Closing events. In the
 * designer it stops early and shows a static preview instead. The keyboard launcher tries
 * TabTip.exe first, then toggles it through COM, and falls back to osk.exe. The window's
 * per-browser and per-window state lives in dictionaries keyed by browser or window instance, and
 * one debug-chrome flag decides what the main and popup navigation bars show.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.CodeDom.Compiler;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Ink;
using Microsoft.Win32;
using Ralmenix.Shared;
using GarvaRo.Browser;
using GarvaRo.BrowserInterop;

namespace GarvaRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starts a new copy of the running executable through the shell, then shuts down this
        /// instance. If the process path is unknown, the app only exits and does not restart.
        /// </summary>
        private void RestartApplication()
        {
            string? processPath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(processPath))
            {
                Application.Current.Shutdown();
                return;
            }

            // A failed start is ignored on purpose, so the shutdown below still runs in every
            // case.
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = processPath,
                    UseShellExecute = true,
                    WorkingDirectory = AppContext.BaseDirectory
                });
            }
            catch
            {
            }

            Application.Current.Shutdown();
        }

        /// <summary>
        /// Returns a success flag and a user-facing message. Each existing TabTip.exe candidate is
        /// tried in turn, and the first one that starts wins. If starting a candidate throws, it
        /// goes straight to the OSK fallback and does not try the rest. The OSK fallback at the end
        /// is reached only when no candidate file exists.
        /// </summary>
        private (bool Success, string Message) TryLaunchVirtualKeyboard()
        {
            // Candidates come from both Common Program Files environment variables, the special
            // folder and a fixed path. Blank results are dropped, and duplicates are removed
            // case-insensitively, so a folder reported by two sources is tried only once.
            foreach (string candidate in new[]
                     {
                         BuildTabTipPath(Environment.GetEnvironmentVariable("CommonProgramFiles")),
                         BuildTabTipPath(Environment.GetEnvironmentVariable("CommonProgramFiles(x86)")),
                         BuildTabTipPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles)),
                         @"C:\Program Files\Common Files\microsoft shared\ink\TabTip.exe"
                     }
                     .Where(path => !string.IsNullOrWhiteSpace(path))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!File.Exists(candidate))
                {
                    continue;
                }

                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = candidate,
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(candidate) ?? AppContext.BaseDirectory
                    });

                    // Toggle failures are swallowed inside TryToggleTouchKeyboard, so success is
                    // reported whenever Process.Start returned.
                    TryToggleTouchKeyboard();
                    return (true, "Windows 가상 키보드를 실행했습니다.");
                }
                catch (Exception ex)
                {
                    // The TabTip exception message goes into the returned text whether or not OSK
                    // starts.
                    var fallback = TryLaunchOskKeyboard();
                    if (fallback.Success)
                    {
                        return (true, $"TabTip 실행에 실패해 OSK를 실행했습니다. {ex.Message}");
                    }

                    return (false, $"Windows 가상 키보드 실행에 실패했습니다. {ex.Message}");
                }
            }

            var fallbackByCommand = TryLaunchOskKeyboard();
            if (fallbackByCommand.Success)
            {
                return (true, "TabTip.exe를 찾지 못해 OSK를 실행했습니다.");
            }

            return (false, "Windows 가상 키보드(TabTip.exe)와 OSK를 모두 실행하지 못했습니다.");
        }

        /// <summary>
        /// Returns null for a blank folder so the caller's Where filter drops it. Otherwise it
        /// appends microsoft shared\ink\TabTip.exe.
        /// </summary>
        private static string? BuildTabTipPath(string? commonProgramFilesPath)
        {
            if (string.IsNullOrWhiteSpace(commonProgramFilesPath))
            {
                return null;
            }

            return Path.Combine(commonProgramFilesPath, "microsoft shared", "ink", "TabTip.exe");
        }

        /// <summary>
        /// Tries osk.exe in the system directory first, then the bare name for the shell to
        /// resolve. Each failure is swallowed and the next candidate is tried.
        /// </summary>
        private static (bool Success, string Message) TryLaunchOskKeyboard()
        {
            foreach (string candidate in new[]
                     {
                         Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "osk.exe"),
                         "osk.exe"
                     }
                     .Where(path => !string.IsNullOrWhiteSpace(path))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // For the bare "osk.exe", GetDirectoryName returns an empty string, not null,
                    // so the ?? fallback does not apply and WorkingDirectory stays empty.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = candidate,
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(candidate) ?? AppContext.BaseDirectory
                    });

                    return (true, "Windows 화상 키보드(OSK)를 실행했습니다.");
                }
                catch
                {
                }
            }

            return (false, "Windows 화상 키보드(OSK)를 실행하지 못했습니다.");
        }

        /// <summary>
        /// Best-effort request to show or hide the touch keyboard through the ITipInvocation COM
        /// interface. Every exception, including a failure to create the COM object, is swallowed.
        /// </summary>
        private void TryToggleTouchKeyboard()
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                // The handle is zero until the window's native source exists, so the desktop
                // window is used as the target instead.
                if (hwnd == IntPtr.Zero)
                {
                    hwnd = GetDesktopWindow();
                }

                var instance = new UIHostNoLaunch();
                try
                {
                    ((ITipInvocation)instance).Toggle(hwnd);
                }
                finally
                {
                    // Released in finally so the COM reference is dropped even when Toggle throws.
                    Marshal.ReleaseComObject(instance);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Snapshot of each browser's navigation, address and security-indicator state, keyed by
        /// the browser instance.
        /// </summary>
        private readonly Dictionary<WebViewBrowser, MainBrowserUiState> mainBrowserUiStates = new();
        private readonly object completedDownloadSync = new();
        /// <summary>
        /// Download ids are compared ordinally, so ids that differ only in letter case count as
        /// separate entries.
        /// </summary>
        private readonly HashSet<string> completedDownloadIds = new(StringComparer.Ordinal);
        private readonly Dictionary<WebViewBrowser, Window> popupWindows = new();
        private readonly Dictionary<WebViewBrowser, PopupChromeState> popupChromeStates = new();
        private readonly Dictionary<WebViewBrowser, string> browserPageTitles = new();
        private readonly Dictionary<Window, bool> connectivityBlockedWindows = new();
        private readonly Dictionary<WebViewBrowser, Point> pendingBrowserScrollPositions = new();
        private readonly Dictionary<Window, bool> qrScanBlockedWindows = new();
        private readonly List<string> sessionRecentAddresses = new();
        private readonly List<GarvaRoBookmark> garvaroBookmarks = new();
        private readonly CancellationTokenSource shutdownCancellationTokenSource = new();
        private readonly KeyboardBarcodeInputBuffer keyboardBarcodeInputBuffer = new();
        private bool wasMainWindowEnabledBeforeConnectivityWarning = true;
        private string currentDeviceName = string.Empty;
        private string preparedSiteServerUrl = string.Empty;
        private string rawPreparedSiteServerUrl = string.Empty;
        private string preparedWebMode = string.Empty;
        private string pendingInvalidAddressInput = string.Empty;
        private string startupAddress = "https://app.example";
        private int lastKeyboardBarcodeEventTimestamp = -1;
        private string lastScannerInputValue = string.Empty;
        /// <summary>
        /// Tick interval for the address-bar loading progress timer. The connectivity monitor below
        /// fires every 30 seconds.
        /// </summary>
        private static readonly TimeSpan AddressLoadingProgressTickInterval = TimeSpan.FromMilliseconds(120);
        private static readonly TimeSpan ConnectivityMonitorInterval = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan AgentsPrepareRequestRetryDelay = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan AgentsPrepareRequestTimeout = TimeSpan.FromSeconds(45);
        private static readonly TimeSpan AgentsPrepareResponseTimeout = TimeSpan.FromSeconds(45);
        private static readonly TimeSpan OptionalUpdateBannerVisibleDuration = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan PrintPreviewCleanupThreshold = TimeSpan.FromHours(6);
        private static readonly TimeSpan FinalStartupSiteCheckRetryDelay = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Case-insensitive matching lets JSON keys such as "success" bind to a property named
        /// Success.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };
        /// <summary>
        /// Lookup is ordinal and case-sensitive, which is why both the "autonicsLaserStandby" and
        /// "autonicsLaserStandBy" spellings are listed.
        /// </summary>
        private static readonly HashSet<string> DefinedAppBridgeMethods = new(StringComparer.Ordinal)
        {
            "setAnchor",
            "setSetting",
            "getClientUuid",
            "vKeyboard",
            "qrScan",
            "pdfViewer",
            "barcodePrint",
            "autonicsLaserStandby",
            "autonicsLaserStandBy",
            "autonicsLaserReady",
            "autonicsLaserStart",
            "autonicsLaserStop",
            "laserConn",
            "laserData",
            "laserDis",
            "dataMeasurement",
            "scrapKeithleyStart",
            "scrapKeithleyStop",
            "resetCount",
            "startCount",
            "bridgeTest"
        };
        /// <summary>
        /// A single static client for the whole process. The 8-second timeout applies to each
        /// request sent through it.
        /// </summary>
        private static readonly HttpClient HttpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(8)
        };

        /// <summary>
        /// Draws each path-data string as a rounded black stroke on a fixed 24x24 canvas, and the
        /// Viewbox scales it to the requested size. For example, at 16x16 every unit shrinks by
        /// 16/24, so the 2.2 stroke renders at about 1.47. Invalid path data makes Geometry.Parse
        /// throw, and an empty paths array gives a blank icon.
        /// </summary>
        internal static FrameworkElement CreateIcon(double width, double height, params string[] paths)
        {
            var canvas = new Canvas
            {
                Width = 24,
                Height = 24
            };

            foreach (string pathData in paths)
            {
                canvas.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(pathData),
                    Stroke = Brushes.Black,
                    StrokeThickness = 2.2,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round
                });
            }

            return new Viewbox
            {
                Width = width,
                Height = height,
                Child = canvas
            };
        }

        /// <summary>
        /// A new state starts with navigation disabled, an empty address and the Unlocked security
        /// indicator.
        /// </summary>
        private sealed class MainBrowserUiState
        {
            public bool CanGoBack { get; set; }

            public bool CanGoForward { get; set; }

            public bool IsLoading { get; set; }

            public string Address { get; set; } = string.Empty;

            public string PendingInvalidAddressInput { get; set; } = string.Empty;

            public (BrowserSecurityIndicatorState State, string Tooltip) SecurityIndicator { get; set; } =
                (BrowserSecurityIndicatorState.Unlocked, "일반 페이지");
        }

        private sealed partial record ConnectivityCheckResult(
            bool IsAvailable,
            int? StatusCode,
            string? ErrorMessage);

        /// <summary>
        /// InitializeComponent must run first, because the lines after it use named XAML elements
        /// such as ConsoleLogBox. The timers are only created here, not started.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            addressLoadingProgressTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = AddressLoadingProgressTickInterval
            };
            addressLoadingProgressTimer.Tick += AddressLoadingProgressTimer_Tick;
            connectivityMonitorTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = ConnectivityMonitorInterval
            };
            connectivityMonitorTimer.Tick += ConnectivityMonitorTimer_Tick;
            keyboardBarcodeIdleTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = KeyboardBarcodeInputBuffer.IdleCompletionDelay
            };
            keyboardBarcodeIdleTimer.Tick += KeyboardBarcodeIdleTimer_Tick;
            ConsoleLogBox.Document.PagePadding = new Thickness(0);
            SetConsoleInputPlaceholder();
            browserFindHandler = new BrowserFindHandler(HandleBrowserFindResult);
            // Stays null in design mode, because the early return below skips creating the store.
            credentialStore = null;

            // The designer preview returns before any saved configuration or credentials are read.
            if (WpfDesignMode.IsDesignModeFor(this))
            {
                ConfigureDesignTimePreview();
                return;
            }

            credentialStore = new CredentialStore(enableDebugLogging: true);
            ClearStoredRecentBrowserAddress();
            ReloadBookmarkItems();
            RefreshWindowTitles();
            RestoreBrowserUiState();
            RestoreWindowPlacement(this, MainWindowPlacementConfigKey);
            ApplyBuildConfigurationUi();
            RefreshBookmarkButtonState(null);
            // The startup sync message is logged only when it is non-blank.
            if (!string.IsNullOrWhiteSpace(App.StartupSyncLogMessage))
            {
                AppendLog("INFO", App.StartupSyncLogMessage, Brushes.LightSkyBlue, false, false);
            }
            // The address bar starts empty and navigation disabled until a browser reports its own
            // state.
            SetAddressBarText(string.Empty);
            SetNavigationState(false);
            // Handlers are attached last, so Loaded sees all the state restored above.
            Loaded += MainWindow_Loaded;
            Activated += MainWindow_Activated;
            Closing += MainWindow_Closing;
        }

        /// <summary>
        /// Forces the debug chrome on and hides the overlays and popups, so the designer shows the
        /// navigation bar, console and the server base URL in the address bar.
        /// </summary>
        private void ConfigureDesignTimePreview()
        {
            isDebugChromeVisible = true;
            ApplyBuildConfigurationUi();
            StartupOverlay.Visibility = Visibility.Collapsed;
            ConnectivityWarningOverlay.Visibility = Visibility.Collapsed;
            BrowserFindPanel.Visibility = Visibility.Collapsed;
            BookmarkPopup.IsOpen = false;
            SetAddressBarText(AppServerBaseUrl);
            SetNavigationState(false);
        }

        /// <summary>
        /// The debug flag shows or hides the navigation bar and console log, and switches the
        /// console panel between its debug height and the smaller manual-input height. When the log
        /// becomes visible, it scrolls to the end so the newest entries show.
        /// </summary>
        private void ApplyBuildConfigurationUi()
        {
            var chromeVisibility = isDebugChromeVisible ? Visibility.Visible : Visibility.Collapsed;
            NavigationBar.Visibility = chromeVisibility;
            ConsolePanel.Height = isDebugChromeVisible
                ? DebugConsolePanelHeight
                : ManualInputPanelHeight;
            ConsoleLogBox.Visibility = chromeVisibility;
            ApplyPopupDebugChromeVisibility();

            if (isDebugChromeVisible)
            {
                ConsoleLogBox.ScrollToEnd();
            }
        }

        /// <summary>
        /// Only popups already in popupChromeStates are updated. A popup created later must apply
        /// the flag itself.
        /// </summary>
        private void ApplyPopupDebugChromeVisibility()
        {
            var chromeVisibility = isDebugChromeVisible ? Visibility.Visible : Visibility.Collapsed;
            foreach (PopupChromeState popupChromeState in popupChromeStates.Values)
            {
                popupChromeState.NavigationBar.Visibility = chromeVisibility;
            }
        }
    }
}
