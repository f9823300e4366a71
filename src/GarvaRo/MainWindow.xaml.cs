using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using GarvaRo.Browser;
using Ralmenix.Shared;

namespace GarvaRo;

public partial class MainWindow : Window
{
    private const bool ShowDebugChrome = false;
    private const string AppServerBaseUrl = "https://app.server.example";
    private const string DefaultSiteServerUrl = "default.site.example";
    private const string DalraRaExecutableFileName = "DalraRa.exe";
    private const int ShowWindowRestore = 9;
    private const string LordaDorExecutableFileName = "LordaDor.exe";
    private const string LordaDorForceUpdateArgument = "--force-update";
    private const string MainWindowPlacementConfigKey = "main_window_placement";
    private const string MainWindowRecentUrlConfigKey = "main_window_recent_url";
    private const string DownloadDirectoryConfigKey = "download_directory";
    private const string PrintPreviewWindowPlacementConfigKey = "print_preview_window_placement";
    private const string QrScanWindowPlacementConfigKey = "qr_scan_window_placement";
    private const string CredentialManagerWindowPlacementConfigKey = "credential_manager_window_placement";
    private const string DeviceNameConfigKey = "device_name";
    private const string SiteServerUrlConfigKey = "site_server_url";
    private const string WebModeConfigKey = "web_mode";
    private const string DefaultWindowTitle = "GarvaRo";
    private const string QrScanBridgeMethodName = "qrScan";
    private const string PdfViewerBridgeMethodName = "pdfViewer";
    private const string QrScanWindowTitle = "QR/Barcode 스캔";
    private const string InvalidAddressPageUrl = "https://garvaro.local/invalid-address/";
    /// <summary>
    /// Upper bound on popup entries; it applies both to the unfiltered recent list shown for empty
    /// input and to the filtered matches.
    /// </summary>
    private const int MaxAddressSuggestions = 12;
    private const int MaxRecentAddressEntries = 30;
    /// <summary>
    /// Bookmarks per page, used to compute the last page index in the next-page handler.
    /// </summary>
    private const int BookmarkPageSize = 10;
    private const string StartupOverlayDefaultTitle = "서버 접속 확인";
    private const string StartupOverlayConnectionFailureTitle = "서버 접속에 실패 하였습니다.";
    private const string StartupOverlayConnectionFailureMessage = "서버와 통신이 불가능 하기에 해당 기능은 사용 할 수 없습니다.\n인터넷 혹은 서버 접근을 체크하고 다시 시도해 주시기 바랍니다";
    private const string PrintPreviewDirectoryName = "PrintPreview";
    private const uint RawInputKeyboardDeviceType = 1;
    private const uint RawInputDeviceNameCommand = 0x20000007;
    private const double DefaultPopupWidth = 1024;
    private const double DefaultPopupHeight = 720;
    private const double MinimumPopupWidth = 320;
    private const double MinimumPopupHeight = 240;
    private const double DefaultQrScanWidth = 760;
    private const double DefaultQrScanHeight = 820;
    private const int MaxConsoleLogEntries = 1000;
    private const int JavascriptContextRetryCount = 20;
    private const int JavascriptContextRetryDelayMilliseconds = 150;
    private const int ScannerInputDuplicateWindowMilliseconds = 600;
    private const int FinalStartupSiteCheckRetryCount = 5;
    private const double DebugConsolePanelHeight = 136;
    private const double ManualInputPanelHeight = 50;
    private const string ManualInputPlaceholderText = "바코드,NFC 코드를 입력해주세요.";
    private const string ManualInputSourceName = "manual-input";
    private const string AutonicsLaserStandbyBridgeMethodName = "autonicsLaserStandby";
    private const string AutonicsLaserStandByBridgeMethodAlias = "autonicsLaserStandBy";
    private const string AutonicsLaserReadyBridgeMethodName = "autonicsLaserReady";
    private const string AutonicsLaserStartBridgeMethodName = "autonicsLaserStart";
    private const string AutonicsLaserStopBridgeMethodName = "autonicsLaserStop";
    private const string LaserConnBridgeMethodName = "laserConn";
    private const string LaserDataBridgeMethodName = "laserData";
    private const string LaserDisBridgeMethodName = "laserDis";
    private const string SetSettingBridgeMethodName = "setSetting";
    private const string GetClientUuidBridgeMethodName = "getClientUuid";
    private WebViewBrowser browser;
    private MainBrowserWorkspace mainBrowserWorkspace;
    private WebViewBrowser? qrScanSourceBrowser;
    /// <summary>
    /// Backs every config read and write in this file; writes are skipped while its database does
    /// not exist.
    /// </summary>
    private readonly CredentialStore credentialStore;
    private CancellationTokenSource? optionalUpdateBannerCancellationTokenSource;
    private WindowsPublishedUpdateItem? currentOptionalUpdateItem;
    private readonly DispatcherTimer addressLoadingProgressTimer;
    private readonly DispatcherTimer connectivityMonitorTimer;
    private readonly DispatcherTimer keyboardBarcodeIdleTimer;
    private readonly BrowserFindHandler browserFindHandler;
    private Window? qrScanWindow;
    /// <summary>
    /// While true, text changes in the address bar do not refresh suggestions, and a refresh closes
    /// the popup instead.
    /// </summary>
    private bool suppressAddressBarTextChanged;
    /// <summary>
    /// Set by a mouse press on an unfocused address bar so that the keyboard focus which follows
    /// opens the suggestions; focus arriving any other way leaves the popup closed.
    /// </summary>
    private bool showAddressSuggestionsOnNextFocus;
    private int browserFindMatchCount;
    private int browserFindActiveMatchOrdinal;
    private bool isMainBrowserLoading;
    private bool isDebugChromeVisible;
    /// <summary>
    /// Zero-based page of the bookmark list; the paging buttons keep it within 0 and the last page
    /// index.
    /// </summary>
    private int bookmarkPageIndex;
    /// <summary>
    /// Fraction from 0 to 1 of the address bar width that the loading fill covers.
    /// </summary>
    private double addressLoadingProgressValue;
    /// <summary>
    /// Bumped by each start and each completion so that a delayed hide from an earlier completion
    /// can tell it has been superseded.
    /// </summary>
    private int addressLoadingProgressVersion;
    private long lastScannerInputTicks;
    private bool isDeveloperOptionEnabled;
    private bool isApplicationShutdownRequested;
    private bool isConnectivityCheckInFlight;
    private bool isConnectivityWarningVisible;
    private Uri? connectivityMonitorUri;
    private bool? lastConnectivityAvailable;
    private bool hasLoggedMissingDalraRaExecutable;
    private bool hasAttemptedStartupVirtualKeyboardAutoLaunch;
    private bool isConsoleInputPlaceholderVisible;
    private bool suppressQrScanWindowClosing;
    private StartupOverlayAction primaryStartupOverlayAction = StartupOverlayAction.CheckAgain;
    private StartupOverlayAction secondaryStartupOverlayAction = StartupOverlayAction.None;
    private TaskCompletionSource<StartupOverlayAction>? startupOverlayActionCompletionSource;
    private TaskCompletionSource<InterAppPrepareResultPayload>? agentsPrepareCompletionSource;
    private string? pendingAgentsPrepareRequestMessageId;

    /// <summary>
    /// Array overload, filled with one entry per raw input device; deviceCount carries the array
    /// length in and the number written out.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputDeviceList(
        [In, Out] RawInputDeviceListEntry[]? rawInputDeviceList,
        ref uint deviceCount,
        uint size);

    /// <summary>
    /// Pointer overload, so that a null pointer can be passed to ask only for the device count.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputDeviceList(
        IntPtr rawInputDeviceList,
        ref uint deviceCount,
        uint size);

    /// <summary>
    /// The caller sizes the buffer through size; the command selects which device information goes
    /// into data.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetRawInputDeviceInfo(
        IntPtr deviceHandle,
        uint command,
        IntPtr data,
        ref uint size);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDesktopWindow();

    private void NavigateToAddress(string? rawAddress)
    {
        // Null becomes empty, so blank or whitespace-only input ends the method without navigating
        // or showing an error page.
        var normalizedAddress = (rawAddress ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedAddress))
        {
            return;
        }

        // Text that cannot be resolved shows the invalid-address page and keeps the typed text, so
        // the user can correct it.
        if (!TryResolveManualNavigationAddress(normalizedAddress, out var resolvedAddress))
        {
            ShowInvalidAddressPage(normalizedAddress);
            return;
        }

        // The pending invalid input is cleared in both the window field and the per-browser state
        // before loading, so a later return to this tab does not bring back rejected text.
        pendingInvalidAddressInput = string.Empty;
        var activeBrowser = GetActiveMainBrowser();
        if (activeBrowser is null)
        {
            return;
        }
        var activeState = GetOrCreateMainBrowserUiState(activeBrowser);
        activeState.PendingInvalidAddressInput = string.Empty;
        activeBrowser.Load(resolvedAddress);
    }

    private static bool TryResolveManualNavigationAddress(string rawAddress, out string resolvedAddress)
    {
        resolvedAddress = string.Empty;

        var normalizedAddress = rawAddress.Trim();
        // Inner whitespace is rejected outright rather than escaped, so a search-like phrase is
        // never turned into a URL.
        if (string.IsNullOrWhiteSpace(normalizedAddress) ||
            normalizedAddress.Any(character => char.IsWhiteSpace(character)))
        {
            return false;
        }

        if (!normalizedAddress.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !normalizedAddress.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // Only a missing http or https prefix is added; any other text is prefixed as it
            // stands, and the scheme and host checks below then decide.
            normalizedAddress = "http://" + normalizedAddress;
        }

        // After prefixing, the scheme is checked again so that only http and https ever reach the
        // browser.
        if (!Uri.TryCreate(normalizedAddress, UriKind.Absolute, out var uri) ||
            (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) ||
            !IsSupportedManualNavigationHost(uri.Host))
        {
            return false;
        }

        resolvedAddress = uri.ToString();
        return true;
    }

    private static bool IsSupportedManualNavigationHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        // Localhost is the only host name without a dot that is accepted.
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var hostType = Uri.CheckHostName(host);
        // Literal IPv4 and IPv6 addresses are accepted without further checks on their parts.
        if (hostType is UriHostNameType.IPv4 or UriHostNameType.IPv6)
        {
            return true;
        }

        // A DNS name must contain at least one dot, so single-word input is rejected instead of
        // being sent as a host.
        if (hostType != UriHostNameType.Dns || !host.Contains('.', StringComparison.Ordinal))
        {
            return false;
        }

        // The dotted name passes only if every non-empty label passes the label check.
        return host.Split('.', StringSplitOptions.RemoveEmptyEntries)
            .All(IsSupportedDomainLabel);
    }

    /// <summary>
    /// A label is valid when it has 1 to 63 characters, does not begin or end with a hyphen, and
    /// holds only letters, digits or hyphens; char.IsLetterOrDigit also accepts non-Latin letters.
    /// </summary>
    private static bool IsSupportedDomainLabel(string label)
    {
        if (string.IsNullOrWhiteSpace(label) ||
            label.Length > 63 ||
            label.StartsWith("-", StringComparison.Ordinal) ||
            label.EndsWith("-", StringComparison.Ordinal))
        {
            return false;
        }

        return label.All(character => char.IsLetterOrDigit(character) || character == '-');
    }

    private void ShowInvalidAddressPage(string invalidAddress)
    {
        var activeBrowser = GetActiveMainBrowser();
        if (activeBrowser is null)
        {
            return;
        }

        // The rejected text is kept both in the window field and in the active browser's state, so
        // it belongs to the tab where it was typed.
        pendingInvalidAddressInput = invalidAddress;
        var activeState = GetOrCreateMainBrowserUiState(activeBrowser);
        activeState.PendingInvalidAddressInput = invalidAddress;
        // The tab's address is set to the fixed invalid-address URL while the bar shows the typed
        // text, so the text stays editable and is not replaced by that URL.
        activeState.Address = InvalidAddressPageUrl;
        activeState.SecurityIndicator = (BrowserSecurityIndicatorState.Unlocked, "일반 페이지");
        SetAddressBarText(invalidAddress);
        SetAddressSecurityIndicatorState(activeState.SecurityIndicator);
        // The generated HTML is loaded under the fixed URL, which gives the page a stable address
        // of its own.
        activeBrowser.LoadHtml(BuildInvalidAddressPageHtml(invalidAddress), InvalidAddressPageUrl);
    }

    /// <summary>
    /// The main window and the auxiliary windows keep their placement as the same JSON, each
    /// under its own key.
    /// </summary>
    private void RestoreWindowPlacement(Window window, string configKey)
    {
        // An empty or missing value leaves the window's XAML-defined placement untouched.
        var rawPlacement = TryGetWorksShellConfig(configKey);
        if (string.IsNullOrWhiteSpace(rawPlacement))
        {
            return;
        }

        WindowPlacementConfig? placement;
        try
        {
            // Any deserialization failure is swallowed, so a corrupt stored value falls back to
            // the default placement instead of blocking window creation.
            placement = JsonSerializer.Deserialize<WindowPlacementConfig>(rawPlacement);
        }
        catch
        {
            return;
        }

        if (placement is null || !IsWindowPlacementValid(placement))
        {
            return;
        }

        // Manual startup location is required, or WPF would ignore Left and Top and position the
        // window itself.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = placement.Left;
        window.Top = placement.Top;
        window.Width = placement.Width;
        window.Height = placement.Height;
        // Only the exact stored name "Maximized" restores a maximized window; "Minimized" or any
        // other value opens the window normally, so it is never restored minimized.
        window.WindowState = string.Equals(placement.WindowState, nameof(WindowState.Maximized), StringComparison.Ordinal)
            ? WindowState.Maximized
            : WindowState.Normal;
    }

    private void SaveWindowPlacement(Window window, string configKey)
    {
        // With no database there is nowhere to write, so the placement is dropped.
        if (!credentialStore.DatabaseExists)
        {
            return;
        }

        // A maximized or minimized window reports its current bounds through
        // Left/Top/Width/Height, so RestoreBounds is used to save the normal-size rectangle the
        // window returns to.
        var bounds = window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.Width, window.Height) : window.RestoreBounds;
        var placement = new WindowPlacementConfig(
            bounds.Left,
            bounds.Top,
            bounds.Width,
            bounds.Height,
            window.WindowState.ToString());
        SaveWorksShellConfig(configKey, JsonSerializer.Serialize(placement));
    }

    private void RestoreBrowserUiState()
    {
        // Debug chrome always starts hidden; no stored value is read here.
        isDebugChromeVisible = false;
    }

    private void SaveBrowserUiState()
    {
    }

    private void SaveWorksShellConfig(string key, string value)
    {
        if (!credentialStore.DatabaseExists)
        {
            return;
        }

        // Null is stored as empty text, so a stored value is never null.
        credentialStore.SaveOwnedAppConfig(
            RalmenixAppIds.GarvaRo,
            key,
            value ?? string.Empty);
    }

    /// <summary>
    /// Reads the value under this app's own key first; only when that is blank and a
    /// legacyAppInstanceKey is given does it fall back to the plain app config.
    /// </summary>
    private string? TryGetWorksShellConfig(string key, string? legacyAppInstanceKey = null)
    {
        var ownedValue = credentialStore.TryGetOwnedAppConfig(
            RalmenixAppIds.GarvaRo,
            key);
        // Without a fallback key, a blank owned value is returned as it is, which may be null or
        // whitespace.
        if (!string.IsNullOrWhiteSpace(ownedValue) || string.IsNullOrWhiteSpace(legacyAppInstanceKey))
        {
            return ownedValue;
        }

        var legacyValue = credentialStore.TryGetAppConfig(legacyAppInstanceKey);
        if (!string.IsNullOrWhiteSpace(legacyValue))
        {
            // A non-blank fallback value is copied under the owned key, so later reads find it
            // there; the copy is skipped when the database does not exist.
            SaveWorksShellConfig(key, legacyValue);
        }

        // The fallback value is returned even when blank, so callers must still check for null or
        // whitespace.
        return legacyValue;
    }
    /// <summary>
    /// The fill grows fast, then slower, then slowly: from the start value of 0.12, six ticks of
    /// 0.09 reach about 0.66, five ticks of 0.035 reach about 0.835, and about eight ticks of 0.012
    /// then cap it at 0.93 until the load completes.
    /// </summary>
    private void AddressLoadingProgressTimer_Tick(object? sender, EventArgs e)
    {
        if (addressLoadingProgressValue < 0.6)
        {
            addressLoadingProgressValue += 0.09;
        }
        else if (addressLoadingProgressValue < 0.82)
        {
            addressLoadingProgressValue += 0.035;
        }
        else if (addressLoadingProgressValue < 0.93)
        {
            addressLoadingProgressValue += 0.012;
        }

        // The cap keeps the bar short of full, so only completion draws it at 100%.
        addressLoadingProgressValue = Math.Min(addressLoadingProgressValue, 0.93);
        UpdateAddressLoadingProgressVisual();
    }

    private void StartAddressLoadingProgress()
    {
        // Bumping the version here makes any completion still waiting on its delay skip hiding the
        // bar that this new load has just shown.
        addressLoadingProgressVersion++;
        // The bar starts partly filled so progress is visible at once.
        addressLoadingProgressValue = 0.12;
        addressLoadingProgressTimer.Stop();
        UpdateAddressLoadingProgressVisual(forceVisible: true);
        addressLoadingProgressTimer.Start();
    }

    private async Task CompleteAddressLoadingProgressAsync()
    {
        // Captures the version after bumping it; if a new load starts during the 180 ms delay, the
        // two values differ and the full bar is left for that load to manage.
        var completionVersion = ++addressLoadingProgressVersion;
        addressLoadingProgressTimer.Stop();
        addressLoadingProgressValue = 1;
        UpdateAddressLoadingProgressVisual(forceVisible: true);
        // Keeps the full bar visible briefly before it is hidden.
        await Task.Delay(180);
        if (completionVersion != addressLoadingProgressVersion)
        {
            return;
        }

        addressLoadingProgressValue = 0;
        UpdateAddressLoadingProgressVisual(forceVisible: false);
    }

    private void UpdateAddressLoadingProgressVisual(bool? forceVisible = null)
    {
        // The named elements can be null before the XAML is loaded, so updates in that window are
        // skipped.
        if (AddressLoadingProgressFill is null || AddressBar is null)
        {
            return;
        }

        var barWidth = Math.Max(0, AddressBar.ActualWidth);
        // The fill width is the bar width times the progress clamped to 0..1; for example, a
        // 400-pixel bar at 0.66 gives a 264-pixel fill.
        AddressLoadingProgressFill.Width = barWidth * Math.Max(0, Math.Min(1, addressLoadingProgressValue));
        // An explicit forceVisible chooses the opacity; otherwise the fill is visible only while
        // the progress is above zero.
        AddressLoadingProgressFill.Opacity = forceVisible ?? addressLoadingProgressValue > 0 ? 0.7 : 0;
    }
    private void BookmarkPreviousPageButton_Click(object sender, RoutedEventArgs e)
    {
        if (bookmarkPageIndex <= 0)
        {
            return;
        }

        bookmarkPageIndex--;
        RefreshBookmarkPageItems();
    }

    private void BookmarkNextPageButton_Click(object sender, RoutedEventArgs e)
    {
        // Last page index from the bookmark count; 25 bookmarks give (24 / 10) = 2, so pages 0 to
        // 2, and 0 bookmarks give 0 through integer division toward zero and the Max.
        var maxPageIndex = Math.Max(0, (garvaroBookmarks.Count - 1) / BookmarkPageSize);
        if (bookmarkPageIndex >= maxPageIndex)
        {
            return;
        }

        bookmarkPageIndex++;
        RefreshBookmarkPageItems();
    }
    private void AddressBar_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // With editing locked, the popup is closed and the focus flag cleared, so a later focus
        // does not reopen suggestions.
        if (IsAddressBarEditLocked())
        {
            showAddressSuggestionsOnNextFocus = false;
            CloseAddressSuggestions();
            return;
        }

        // A click in an already focused bar refreshes the suggestions at once, since no focus
        // event will follow.
        if (AddressBar.IsKeyboardFocusWithin)
        {
            RefreshAddressSuggestions(AddressBar.Text);
            return;
        }

        showAddressSuggestionsOnNextFocus = true;
    }

    private void AddressBar_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Programmatic text changes set the suppress flag so they do not reopen the popup.
        if (suppressAddressBarTextChanged)
        {
            return;
        }

        if (IsAddressBarEditLocked())
        {
            CloseAddressSuggestions();
            return;
        }

        RefreshAddressSuggestions(AddressBar.Text);
    }

    private void AddressBar_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (IsAddressBarEditLocked())
        {
            showAddressSuggestionsOnNextFocus = false;
            CloseAddressSuggestions();
            return;
        }

        // Focus gained without a preceding click, such as by tabbing, closes any popup instead of
        // opening it.
        if (!showAddressSuggestionsOnNextFocus)
        {
            CloseAddressSuggestions();
            return;
        }

        showAddressSuggestionsOnNextFocus = false;
        RefreshAddressSuggestions(AddressBar.Text);
    }

    private void AddressBar_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        showAddressSuggestionsOnNextFocus = false;
        // The check is deferred so that focus can first settle on the suggestion list or a click
        // on it can register; closing at once would drop the list before a selection could be
        // committed.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!AddressBar.IsKeyboardFocusWithin &&
                !AddressSuggestionsList.IsKeyboardFocusWithin &&
                !AddressSuggestionsList.IsMouseOver)
            {
                CloseAddressSuggestions();
            }
        }));
    }

    private void AddressBar_KeyDown(object sender, KeyEventArgs e)
    {
        if (IsAddressBarEditLocked())
        {
            CloseAddressSuggestions();
            // Navigation keys are marked handled while locked, so Enter cannot navigate and the
            // arrows cannot move a selection.
            if (e.Key is Key.Down or Key.Up or Key.Escape or Key.Enter)
            {
                e.Handled = true;
            }
            return;
        }

        if (e.Key == Key.Down)
        {
            // Handled only when the selection actually moved, so the key still reaches other
            // handlers when no suggestions exist.
            e.Handled = MoveAddressSuggestionSelection(1);
            return;
        }

        if (e.Key == Key.Up)
        {
            e.Handled = MoveAddressSuggestionSelection(-1);
            return;
        }

        if (e.Key == Key.Escape)
        {
            if (AddressSuggestionsPopup.IsOpen)
            {
                CloseAddressSuggestions();
                e.Handled = true;
            }

            return;
        }

        if (e.Key != Key.Enter)
        {
            return;
        }

        // Enter commits a highlighted suggestion if one exists; otherwise the typed text is
        // navigated to.
        if (TryCommitSelectedAddressSuggestion())
        {
            e.Handled = true;
            return;
        }

        CloseAddressSuggestions();
        NavigateToAddress(AddressBar.Text);
        e.Handled = true;
    }

    private void AddressSuggestionsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Leaves the click unhandled when no item is selected, so normal list behavior continues.
        if (!TryCommitSelectedAddressSuggestion())
        {
            return;
        }

        e.Handled = true;
    }

    private void AddressSuggestionsList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = TryCommitSelectedAddressSuggestion();
            return;
        }

        if (e.Key != Key.Escape)
        {
            return;
        }

        // Escape returns focus to the address bar so typing can resume there.
        CloseAddressSuggestions();
        AddressBar.Focus();
        e.Handled = true;
    }

    private void RefreshAddressSuggestions(string? rawInput)
    {
        // Suggestions are shown only while the address bar has keyboard focus, editing is not
        // locked, no programmatic update is in progress, and the session has recent addresses.
        if (suppressAddressBarTextChanged || IsAddressBarEditLocked() || !AddressBar.IsKeyboardFocusWithin || sessionRecentAddresses.Count == 0)
        {
            CloseAddressSuggestions();
            return;
        }

        var suggestions = GetMatchingAddressSuggestions(rawInput);
        if (suggestions.Count == 0)
        {
            CloseAddressSuggestions();
            return;
        }

        AddressSuggestionsList.ItemsSource = suggestions;
        // Nothing is preselected, so Enter navigates the typed text unless the user picks an entry
        // with the arrows or the mouse.
        AddressSuggestionsList.SelectedIndex = -1;
        AddressSuggestionsPopup.IsOpen = true;
    }

    private bool MoveAddressSuggestionSelection(int offset)
    {
        if (IsAddressBarEditLocked())
        {
            CloseAddressSuggestions();
            return false;
        }

        if (!AddressSuggestionsPopup.IsOpen)
        {
            // An arrow key on a closed popup reopens it first; if that refresh finds nothing, the
            // list is empty and the method returns false.
            RefreshAddressSuggestions(AddressBar.Text);
        }

        if (AddressSuggestionsList.Items.Count == 0)
        {
            return false;
        }

        var currentIndex = AddressSuggestionsList.SelectedIndex;
        // With no selection, Down picks the first item and Up the last; otherwise the index is
        // clamped, so with 3 items Down at index 2 stays at 2.
        var targetIndex = currentIndex < 0
            ? offset > 0 ? 0 : AddressSuggestionsList.Items.Count - 1
            : Math.Max(0, Math.Min(AddressSuggestionsList.Items.Count - 1, currentIndex + offset));

        AddressSuggestionsList.SelectedIndex = targetIndex;
        if (AddressSuggestionsList.SelectedItem is not null)
        {
            AddressSuggestionsList.ScrollIntoView(AddressSuggestionsList.SelectedItem);
        }

        // True even when the clamped index did not change, so the arrow key is still consumed at
        // either end of the list.
        return true;
    }

    private bool TryCommitSelectedAddressSuggestion()
    {
        if (IsAddressBarEditLocked())
        {
            CloseAddressSuggestions();
            return false;
        }

        // Commits only while the popup is open and the selected item is a string address.
        if (!AddressSuggestionsPopup.IsOpen ||
            AddressSuggestionsList.SelectedItem is not string selectedAddress)
        {
            return false;
        }

        // The bar text is set before navigation so that an invalid address page shows the chosen
        // entry.
        SetAddressBarText(selectedAddress);
        CloseAddressSuggestions();
        NavigateToAddress(selectedAddress);
        // Focus is put back on the bar after a mouse commit in the list.
        AddressBar.Focus();
        return true;
    }

    private void CloseAddressSuggestions()
    {
        AddressSuggestionsPopup.IsOpen = false;
        // Clearing the items and selection keeps later checks on Items.Count and SelectedItem from
        // acting on an old list.
        AddressSuggestionsList.ItemsSource = null;
        AddressSuggestionsList.SelectedIndex = -1;
    }

    private List<string> GetMatchingAddressSuggestions(string? rawInput)
    {
        var normalizedInput = (rawInput ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedInput))
        {
            // Blank input lists the first recent addresses in their stored order, up to the
            // suggestion limit.
            return sessionRecentAddresses
                .Take(MaxAddressSuggestions)
                .ToList();
        }

        return sessionRecentAddresses
            .Where(address => IsAddressSuggestionMatch(address, normalizedInput))
            .Take(MaxAddressSuggestions)
            .ToList();
    }

    private static bool IsAddressSuggestionMatch(string address, string rawInput)
    {
        if (string.IsNullOrWhiteSpace(address) || string.IsNullOrWhiteSpace(rawInput))
        {
            return false;
        }

        if (address.IndexOf(rawInput, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        if (!rawInput.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !rawInput.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
            (address.StartsWith("http://" + rawInput, StringComparison.OrdinalIgnoreCase) ||
             address.StartsWith("https://" + rawInput, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Addresses that do not parse as absolute URIs can only match through the text tests
        // above.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri))
        {
            return false;
        }

        var hostAndPath = uri.Host + uri.PathAndQuery;
        return hostAndPath.IndexOf(rawInput, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
