/*
 * Runs the main window's interactive flow: startup gating, QR scan hand-off, navigation buttons,
 * bookmarks, keyboard shortcuts, scroll preservation across reloads and the optional update
 * banner. Startup runs as one ordered sequence: update policy check, agent preparation, site
 * configuration check and first navigation, each able to stop on a blocking overlay. QR scanning
 * opens a modal window that disables every other application window and records each one's
 * previous enabled state in qrScanBlockedWindows; all close paths funnel through
 * CloseQrScanWindowAsync and the Closed handler restores that state. Reloads first capture the
 * page scroll offset into pendingBrowserScrollPositions so
 * RestorePendingBrowserScrollPositionAsync can reapply it once.
 */
using System;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using Microsoft.Web.WebView2.Core;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using GarvaRo.BrowserInterop;
using GarvaRo.Browser;
using Ralmenix.Shared;

namespace GarvaRo;

public partial class MainWindow : Window
{
    private async Task HandleSuccessfulQrScanAsync(string scannedValue, string format)
    {
        AppendLog("QRSCAN", $"스캔을 완료했습니다. VALUE={scannedValue}, FORMAT={format}", Brushes.LightGreen, false, false);

        // The result is delivered only if the browser that started the scan is still among the
        // open bridge targets; otherwise it is logged and dropped. A value whose length equals
        // BookmarkPageSize goes through the NFC dispatch path, any other length through the
        // scanner path. The scan window is closed in every case.
        var sourceBrowser = qrScanSourceBrowser;
        if (sourceBrowser is not null && GetOpenBridgeTargetBrowsers().Contains(sourceBrowser))
        {
            var dispatchSucceeded = scannedValue.Length == BookmarkPageSize
                ? await DispatchNfcInputToBrowserAsync(sourceBrowser, scannedValue)
                : await DispatchScannerInputToBrowserAsync(sourceBrowser, scannedValue);
            if (!dispatchSucceeded)
            {
                AppendLog("WARNING", $"QR/Barcode 스캔 결과를 호출한 브라우저로 전달하지 못했습니다. VALUE={scannedValue}", Brushes.Goldenrod, false, false);
            }
        }
        else
        {
            AppendLog("WARNING", "QR/Barcode 스캔을 호출한 브라우저가 닫혀 결과를 전달하지 않습니다.", Brushes.Goldenrod, false, false);
        }

        await CloseQrScanWindowAsync();
    }

    private void ApplyQrScanModalWindowLock(Window modalWindow)
    {
        // Clearing first means only the current set of windows is remembered; each other window's
        // previous IsEnabled value is stored so release can put back exactly what it was,
        // including windows that were already disabled.
        qrScanBlockedWindows.Clear();
        foreach (Window window in global::System.Windows.Application.Current.Windows)
        {
            if (ReferenceEquals(window, modalWindow))
            {
                continue;
            }

            qrScanBlockedWindows[window] = window.IsEnabled;
            window.IsEnabled = false;
        }
    }

    private void ReleaseQrScanModalWindowLock()
    {
        // While the connectivity warning is showing, the stored states are discarded without
        // re-enabling anything, so the other windows stay disabled.
        if (isConnectivityWarningVisible)
        {
            qrScanBlockedWindows.Clear();
            return;
        }

        // ToArray iterates a snapshot; windows that are neither loaded nor visible are skipped and
        // their stored state is simply dropped by the Clear below.
        foreach (var entry in qrScanBlockedWindows.ToArray())
        {
            var window = entry.Key;
            if (window.IsLoaded || window.IsVisible)
            {
                window.IsEnabled = entry.Value;
            }
        }

        qrScanBlockedWindows.Clear();
    }

    private void QrScanWindow_Closing(object? sender, global::System.ComponentModel.CancelEventArgs e)
    {
        // Closes raised by other windows, or made while suppressQrScanWindowClosing is set, pass
        // through unchanged.
        if (!ReferenceEquals(sender, qrScanWindow) || suppressQrScanWindowClosing)
        {
            return;
        }

        // A user-initiated close is cancelled and rerouted through the asynchronous close so
        // cleanup happens on one path.
        e.Cancel = true;
        _ = CloseQrScanWindowAsync();
    }

    private void QrScanWindow_Closed(object? sender, EventArgs e)
    {
        if (sender is not Window window)
        {
            return;
        }

        // Placement is saved and the modal lock released before the fields are reset, and the scan
        // events are unhooked so a closed window cannot raise them again.
        SaveWindowPlacement(window, QrScanWindowPlacementConfigKey);
        ReleaseQrScanModalWindowLock();

        if (sender is ZDocs.NativeQrScanWindow nativeQrScanWindow)
        {
            nativeQrScanWindow.ScanDetected -= QrScanWindow_ScanDetected;
            nativeQrScanWindow.ScanCancelled -= QrScanWindow_ScanCancelled;
        }

        qrScanWindow = null;
        qrScanSourceBrowser = null;
        suppressQrScanWindowClosing = false;
    }

    /// <summary>
    /// The order matters: automation settings and UI state are applied before the startup sequence
    /// decides whether navigation is allowed.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        ApplyBrowserAutomationSettingsToAllBrowsers();
        ApplyBuildConfigurationUi();
        RestoreBrowserUiState();
        InitializeGlobalShortcutHandling();
        AppendLog("INFO", "WebView2 초기화가 완료되었습니다.", Brushes.White, false, false);
        await RunStartupSequenceAsync();
    }

    private void MainWindow_Activated(object? sender, EventArgs e)
    {
        RefreshWindowTitles();
    }

    private void MainWindow_Closing(object? sender, global::System.ComponentModel.CancelEventArgs e)
    {
        // These cleanup steps run on both passes through this handler; the first pass cancels the
        // close and posts RequestApplicationShutdown, and the second pass, with the flag already
        // set, lets the window close.
        shutdownCancellationTokenSource.Cancel();
        optionalUpdateBannerCancellationTokenSource?.Cancel();
        connectivityMonitorTimer.Stop();
        SaveWindowPlacement(this, MainWindowPlacementConfigKey);
        SaveBrowserUiState();
        CloseAddressSuggestions();
        CloseBrowserFindPanel(true);
        ClearStoredRecentBrowserAddress();

        if (isApplicationShutdownRequested)
        {
            return;
        }

        isApplicationShutdownRequested = true;
        e.Cancel = true;
        Dispatcher.BeginInvoke(new Action(RequestApplicationShutdown));
    }

    private async void StartupActionButton_Click(object sender, RoutedEventArgs e)
    {
        await HandleStartupOverlayActionAsync(primaryStartupOverlayAction);
    }

    private async void StartupSecondaryActionButton_Click(object sender, RoutedEventArgs e)
    {
        await HandleStartupOverlayActionAsync(secondaryStartupOverlayAction);
    }

    private void ConnectivityWarningExitButton_Click(object sender, RoutedEventArgs e)
    {
        RequestApplicationShutdown();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Falls back to the single browser field when there is no workspace or no active browser
        // in it.
        var targetBrowser = mainBrowserWorkspace?.ActiveBrowser ?? browser;
        if (targetBrowser?.CanGoBack == true)
        {
            targetBrowser.Back();
        }
    }

    private void ForwardButton_Click(object sender, RoutedEventArgs e)
    {
        var targetBrowser = mainBrowserWorkspace?.ActiveBrowser ?? browser;
        if (targetBrowser?.CanGoForward == true)
        {
            targetBrowser.Forward();
        }
    }

    private async void ReloadButton_Click(object sender, RoutedEventArgs e)
    {
        var targetBrowser = mainBrowserWorkspace?.ActiveBrowser ?? browser;
        if (targetBrowser is null)
        {
            return;
        }

        // The reload button doubles as a stop button; its Tag reads "Stop" while that mode
        // applies, and then it stops the current load instead of reloading.
        if (string.Equals(ReloadButton.Tag as string, "Stop", StringComparison.Ordinal))
        {
            targetBrowser.Stop();
            return;
        }

        await ReloadBrowserAsync(ignoreCache: true);
    }

    private void HomeButton_Click(object sender, RoutedEventArgs e)
    {
        var targetBrowser = mainBrowserWorkspace?.ActiveBrowser ?? browser;
        if (targetBrowser is null || string.IsNullOrWhiteSpace(startupAddress))
        {
            return;
        }

        targetBrowser.Load(startupAddress);
    }

    private void SplitViewButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleMainBrowserSplit();
    }

    private async void BookmarkButton_Click(object sender, RoutedEventArgs e)
    {
        if (BookmarkPopup.IsOpen)
        {
            BookmarkPopup.IsOpen = false;
            return;
        }

        await RefreshBookmarkUiAsync();
        BookmarkPopup.IsOpen = true;
    }

    private void BookmarkPopup_Opened(object? sender, EventArgs e)
    {
        if (BookmarkPopup.Child is not FrameworkElement popupRoot)
        {
            return;
        }

        // Measuring with unbounded space yields the popup's natural width even before it has been
        // laid out; ActualWidth is the fallback when that is zero.
        popupRoot.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var popupWidth = popupRoot.DesiredSize.Width > 0 ? popupRoot.DesiredSize.Width : popupRoot.ActualWidth;
        if (popupWidth <= 0)
        {
            return;
        }

        var buttonTopLeft = BookmarkButton.TranslatePoint(new Point(0, 0), this);
        // Right-aligns the popup with the button, then keeps it at least 12 px inside both window
        // edges. Example: button at X=800, width 40, popup 300, window 1000 gives preferred 540,
        // maximum 688, clamped 540 and offset -260. With the button at X=100, the preferred -160
        // clamps to 12, giving offset -88.
        var preferredPopupLeft = buttonTopLeft.X + BookmarkButton.ActualWidth - popupWidth;
        var minimumPopupLeft = 12d;
        // Math.Max keeps the maximum no smaller than the minimum when the popup is wider than the
        // window, so the popup then pins to the left margin.
        var maximumPopupLeft = Math.Max(minimumPopupLeft, ActualWidth - popupWidth - 12d);
        var clampedPopupLeft = Math.Max(minimumPopupLeft, Math.Min(preferredPopupLeft, maximumPopupLeft));

        BookmarkPopup.HorizontalOffset = clampedPopupLeft - buttonTopLeft.X;
    }

    private void BookmarkPopupCloseButton_Click(object sender, RoutedEventArgs e)
    {
        BookmarkPopup.IsOpen = false;
    }

    private async void AddCurrentBookmarkButton_Click(object sender, RoutedEventArgs e)
    {
        var bookmark = await TryBuildCurrentBookmarkEntryAsync();
        if (bookmark is null)
        {
            AppJsDialogHandler.ShowAlert(this, "북마크", "북마크로 저장할 페이지 주소가 없습니다.");
            return;
        }

        var existingBookmark = FindBookmarkByAddress(bookmark.Url);
        // An existing bookmark for the same address supplies the default title, so saving again
        // edits rather than offering the page title.
        var title = ShowBookmarkTitleDialog(this, existingBookmark?.Title ?? bookmark.Title);
        if (string.IsNullOrWhiteSpace(title))
        {
            return;
        }

        // A blank or cancelled title has already returned above; the trimmed title is stored and
        // logged, and the list, button state and action text are refreshed for the saved address.
        credentialStore.SaveGarvaRoBookmark(title.Trim(), bookmark.Url);
        ReloadBookmarkItems();
        RefreshBookmarkButtonState(bookmark.Url);
        UpdateBookmarkActionButtonText(bookmark.Url);
        AppendLog("INFO", $"북마크를 저장했습니다. TITLE={title.Trim()}, URL={bookmark.Url}", Brushes.LightGreen, false, false);
    }

    private void BookmarkOpenButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: GarvaRoBookmark bookmark })
        {
            return;
        }

        // The visit count is bumped and the list reloaded before navigating, so the popup list
        // reflects the new count next time it opens.
        credentialStore.IncrementGarvaRoBookmarkVisit(bookmark.Id);
        ReloadBookmarkItems();
        BookmarkPopup.IsOpen = false;
        NavigateToAddress(bookmark.Url);
    }

    private void BookmarkDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: GarvaRoBookmark bookmark })
        {
            return;
        }

        if (!ShowCredentialActionConfirmDialog(this, "북마크 삭제", $"'{bookmark.Title}' 북마크를 삭제하시겠습니까?", "삭제"))
        {
            return;
        }

        credentialStore.DeleteGarvaRoBookmark(bookmark.Id);
        ReloadBookmarkItems();
        // The star state is reset and the action text recomputed from the address bar, since the
        // deleted bookmark may or may not be the current page.
        RefreshBookmarkButtonState(null);
        UpdateBookmarkActionButtonText(AddressBar.Text);
        AppendLog("INFO", $"북마크를 삭제했습니다. TITLE={bookmark.Title}, URL={bookmark.Url}", Brushes.LightSkyBlue, false, false);
    }

    private async Task HandleGlobalShortcutAsync(KeyEventArgs e, GarvaRo.Browser.WebViewBrowser? shortcutSourceBrowser)
    {
        if (e.Handled)
        {
            return;
        }

        // Alt combinations arrive as Key.System with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;

        // F8, F9 and F10 require no modifiers at all, while F12 and F5 fire with any modifiers;
        // Ctrl+F and Ctrl+R use HasFlag, so extra modifiers such as Shift also match.
        if (key == Key.F8 && modifiers == ModifierKeys.None)
        {
            ToggleMainBrowserSplit();
            e.Handled = true;
            return;
        }

        if (key == Key.F9 && modifiers == ModifierKeys.None)
        {
            // Handled is set before the await, as for F5, so the key is consumed while it is
            // still routing.
            e.Handled = true;
            var dalraRaResult = await LaunchOrActivateDalraRaAsync();
            if (dalraRaResult.success)
            {
                AppendOperationalLog("INFO", $"F9 단축키로 {dalraRaResult.message}", Brushes.LightGreen);
            }
            else
            {
                AppendOperationalLog("ERROR", dalraRaResult.message, Brushes.IndianRed);
                AppJsDialogHandler.ShowAlert(this, "DalraRa 실행 실패", dalraRaResult.message);
            }

            return;
        }

        if (key == Key.F10 && modifiers == ModifierKeys.None)
        {
            // The launch is synchronous, so setting Handled after it still takes effect during
            // routing.
            var lordaDorResult = LaunchLordaDor(buildPackage: false);
            if (lordaDorResult.success)
            {
                AppendOperationalLog("INFO", $"F10 단축키로 {lordaDorResult.message}", Brushes.LightGreen);
            }
            else
            {
                AppendOperationalLog("ERROR", lordaDorResult.message, Brushes.IndianRed);
                AppJsDialogHandler.ShowAlert(this, "업데이트 실행 실패", lordaDorResult.message);
            }

            e.Handled = true;
            return;
        }

        if (key == Key.F12)
        {
            // The key is consumed even when developer tools are disabled and nothing opens.
            e.Handled = true;
            await OpenDeveloperToolsForActiveBrowserAsync();
            return;
        }

        if (key == Key.F && modifiers.HasFlag(ModifierKeys.Control))
        {
            OpenBrowserFindPanel();
            e.Handled = true;
            return;
        }

        if (key == Key.F5)
        {
            e.Handled = true;
            await ReloadBrowserAsync(shortcutSourceBrowser, ignoreCache: true);
            return;
        }

        if (key == Key.R && modifiers.HasFlag(ModifierKeys.Control))
        {
            e.Handled = true;
            await ReloadBrowserAsync(shortcutSourceBrowser, ignoreCache: true);
            return;
        }

        // Any held Alt+Shift+Z, with or without Ctrl, toggles the debug chrome; the new state is
        // applied and persisted at once.
        if (key != Key.Z || !modifiers.HasFlag(ModifierKeys.Alt) || !modifiers.HasFlag(ModifierKeys.Shift))
        {
            return;
        }

        isDebugChromeVisible = !isDebugChromeVisible;
        ApplyBuildConfigurationUi();
        SaveBrowserUiState();
        e.Handled = true;
    }

    private async Task ReloadBrowserAsync(bool ignoreCache)
    {
        await ReloadBrowserAsync(null, ignoreCache);
    }

    private async Task ReloadBrowserAsync(GarvaRo.Browser.WebViewBrowser? targetBrowser, bool ignoreCache)
    {
        var reloadTargetBrowser = ResolveMainBrowserReloadTarget(targetBrowser);
        if (reloadTargetBrowser is null)
        {
            return;
        }

        // The scroll offset is captured before the reload so it can be reapplied after the page
        // loads again.
        await RememberBrowserScrollPositionAsync(reloadTargetBrowser);
        reloadTargetBrowser.Reload(ignoreCache);
    }

    private GarvaRo.Browser.WebViewBrowser? ResolveMainBrowserReloadTarget(GarvaRo.Browser.WebViewBrowser? targetBrowser)
    {
        // A given browser is used only while it is alive and belongs to the main workspace;
        // popups, disposed browsers or null fall back to the active main browser.
        if (targetBrowser is not null && !targetBrowser.IsDisposed && IsMainBrowser(targetBrowser))
        {
            return targetBrowser;
        }

        return GetActiveMainBrowser();
    }

    private static GarvaRo.Browser.WebViewBrowser? ResolveBrowserKeyboardInputSource(KeyEventArgs e, object? fallbackSource)
    {
        // The original source is preferred over the routed source, and the caller's fallback is
        // used only when neither is a browser.
        return e.OriginalSource as GarvaRo.Browser.WebViewBrowser
            ?? e.Source as GarvaRo.Browser.WebViewBrowser
            ?? fallbackSource as GarvaRo.Browser.WebViewBrowser;
    }

    private GarvaRo.Browser.WebViewBrowser? ActivateMainBrowserFromKeyboardInput(GarvaRo.Browser.WebViewBrowser? inputBrowser)
    {
        var workspace = mainBrowserWorkspace;
        // Returns null for browsers outside the main workspace, so popup input never changes the
        // active main browser.
        if (inputBrowser is null || inputBrowser.IsDisposed || workspace?.ContainsBrowser(inputBrowser) != true)
        {
            return null;
        }

        workspace.ActivateBrowser(inputBrowser);
        return inputBrowser;
    }

    private async Task OpenDeveloperToolsForActiveBrowserAsync()
    {
        if (!isDeveloperOptionEnabled)
        {
            return;
        }

        var developerToolsTargetBrowser = ResolveActiveBrowserForDeveloperTools();
        if (developerToolsTargetBrowser is null || developerToolsTargetBrowser.IsDisposed)
        {
            return;
        }

        await developerToolsTargetBrowser.OpenDevToolsWindowAsync();
    }

    private GarvaRo.Browser.WebViewBrowser? ResolveActiveBrowserForDeveloperTools()
    {
        // An active popup window takes precedence, so tools open for the popup the user is working
        // in; otherwise the active main browser is used.
        foreach (var entry in popupWindows)
        {
            if (entry.Value.IsActive)
            {
                return entry.Key;
            }
        }

        return GetActiveMainBrowser();
    }

    private async Task RememberBrowserScrollPositionAsync(GarvaRo.Browser.WebViewBrowser targetBrowser)
    {
        // Every early exit removes any stored position so a stale offset from an earlier reload is
        // never restored.
        if (targetBrowser.IsDisposed)
        {
            pendingBrowserScrollPositions.Remove(targetBrowser);
            return;
        }

        // Scripts run only for http or https pages other than the invalid-address page, and only
        // once the page's JavaScript context is ready.
        if (!ShouldRunPageScripts(await GetBrowserAddressAsync(targetBrowser))
            || !await WaitForJavascriptContextAsync(targetBrowser))
        {
            pendingBrowserScrollPositions.Remove(targetBrowser);
            return;
        }

        try
        {
            // The page returns its offset as a JSON string; missing scroll values default to 0.
            var response = await targetBrowser.EvaluateScriptAsync("(() => JSON.stringify({\n  x: window.scrollX || window.pageXOffset || 0,\n  y: window.scrollY || window.pageYOffset || 0\n}))();");
            if (!response.Success || response.Result is not string jsonResult || string.IsNullOrWhiteSpace(jsonResult))
            {
                pendingBrowserScrollPositions.Remove(targetBrowser);
                return;
            }

            using var document = JsonDocument.Parse(jsonResult);
            if (!document.RootElement.TryGetProperty("x", out var xElement)
                || !document.RootElement.TryGetProperty("y", out var yElement))
            {
                pendingBrowserScrollPositions.Remove(targetBrowser);
                return;
            }

            // GetDouble throws when a value is not a number, which the catch turns into dropping
            // the entry.
            pendingBrowserScrollPositions[targetBrowser] = new Point(xElement.GetDouble(), yElement.GetDouble());
        }
        catch
        {
            pendingBrowserScrollPositions.Remove(targetBrowser);
        }
    }

    private async Task RestorePendingBrowserScrollPositionAsync(GarvaRo.Browser.WebViewBrowser targetBrowser)
    {
        if (!pendingBrowserScrollPositions.TryGetValue(targetBrowser, out var scrollPosition))
        {
            return;
        }

        // The entry is removed before anything else, so a position is applied at most once even if
        // the browser is disposed or the script fails.
        pendingBrowserScrollPositions.Remove(targetBrowser);
        if (targetBrowser.IsDisposed || !await WaitForJavascriptContextAsync(targetBrowser))
        {
            return;
        }

        // Invariant culture keeps the decimal point a dot in the script, for example 1234.5 rather
        // than 1234,5 under a comma locale.
        var targetX = scrollPosition.X.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var targetY = scrollPosition.Y.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The script clamps the target to the current scrollable range and retries on the next
        // animation frame and after 120 and 360 ms, so content that grows after load can still
        // reach the saved offset.
        var script = $"(() => {{\n  const targetX = {targetX};\n  const targetY = {targetY};\n  const restoreScroll = () => {{\n    const documentElement = document.documentElement;\n    const body = document.body;\n    const maxX = Math.max(\n      0,\n      (documentElement ? documentElement.scrollWidth : 0) - window.innerWidth,\n      (body ? body.scrollWidth : 0) - window.innerWidth);\n    const maxY = Math.max(\n      0,\n      (documentElement ? documentElement.scrollHeight : 0) - window.innerHeight,\n      (body ? body.scrollHeight : 0) - window.innerHeight);\n\n    window.scrollTo(Math.min(targetX, maxX), Math.min(targetY, maxY));\n  }};\n\n  restoreScroll();\n  window.requestAnimationFrame(restoreScroll);\n  window.setTimeout(restoreScroll, 120);\n  window.setTimeout(restoreScroll, 360);\n}})();";
        try
        {
            // Failures are ignored; restoring scroll is best effort.
            await targetBrowser.EvaluateScriptAsync(script);
        }
        catch
        {
        }
    }

    private static string? GetCurrentHost(string address)
    {
        return Uri.TryCreate(address, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Host)
            ? uri.Authority
            : null;
    }

    private static bool ShouldRunPageScripts(string? address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (string.Equals(uri.AbsoluteUri, InvalidAddressPageUrl, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
    }

    private Task<string> GetBrowserAddressAsync(GarvaRo.Browser.WebViewBrowser targetBrowser)
    {
        // Address is read through the Dispatcher so the read runs on the UI thread even when the
        // caller continues elsewhere after an await.
        return Dispatcher.InvokeAsync(() => targetBrowser.Address).Task;
    }

    private async Task RunStartupSequenceAsync(bool forceReload = false)
    {
        // Monitoring stops and navigation is disabled for the whole sequence; each stage either
        // returns on a blocking overlay or falls through to the next.
        StopConnectivityMonitor();
        SetNavigationState(false);
        await ShowStartupOverlayAsync("업데이트 정책을 확인하고 있습니다.", "강제 업데이트 대상 여부를 먼저 확인합니다.", 10d, true, false, "종료", StartupOverlayAction.None, false, "", StartupOverlayAction.None, Visibility.Visible, StartupOverlayDefaultTitle, false);
        var forceUpdateEvaluation = await EvaluateStartupForceUpdateAsync();
        if (!forceUpdateEvaluation.IsCheckSuccessful)
        {
            // An unavailable update server is not treated as blocking and startup continues, but
            // any other check failure stops startup with exit and restart choices.
            if (forceUpdateEvaluation.IsServerUnavailableFailure)
            {
                AppendOperationalLog("WARNING", $"업데이트 서버 장애로 강제 업데이트 판정을 건너뛰고 업무 진입을 계속합니다. {forceUpdateEvaluation.FailureMessage}", Brushes.Goldenrod);
            }
            else
            {
                AppendOperationalLog("WARNING", $"강제 업데이트 여부를 확인하지 못해 업무 진입을 차단합니다. {forceUpdateEvaluation.FailureMessage}", Brushes.Goldenrod);
                await ShowStartupOverlayAsync(
                    "강제 업데이트 여부를 확인하지 못했습니다.",
                    forceUpdateEvaluation.FailureMessage ?? "업데이트 서버 응답을 확인하지 못했습니다.",
                    100d,
                    false,
                    true,
                    "종료",
                    StartupOverlayAction.Exit,
                    true,
                    "다시 시작",
                    StartupOverlayAction.Restart,
                    Visibility.Visible,
                    StartupOverlayDefaultTitle,
                    false);
                await WaitForStartupOverlayActionAsync();
                return;
            }
        }

        // A required forced update ends the sequence here, so the normal site flow never starts.
        if (forceUpdateEvaluation.IsForceUpdateRequired)
        {
            await HandleRequiredForceUpdateAsync(forceUpdateEvaluation);
            return;
        }

        await ShowStartupOverlayAsync("DalraRa 준비를 기다리고 있습니다.", "준비가 완료되면 접속 사이트를 확인합니다.", 25d, true, false, "다시 시작", StartupOverlayAction.None, false, "", StartupOverlayAction.None, Visibility.Visible, StartupOverlayDefaultTitle, false);
        await EnsureDalraRaRunningAsync();

        // The shutdown token lets window closing abort the wait. A null result returns without a
        // new overlay, leaving the current one shown.
        var prepareResult = await RequestAgentsPreparationAsync(shutdownCancellationTokenSource.Token);
        if (prepareResult is null)
        {
            return;
        }

        if (!prepareResult.Success)
        {
            await ShowStartupOverlayAsync(
                "DalraRa 준비가 완료되지 않았습니다.",
                prepareResult.Message,
                100d,
                false,
                true,
                "종료",
                StartupOverlayAction.Exit,
                false,
                "",
                StartupOverlayAction.None,
                Visibility.Visible,
                StartupOverlayDefaultTitle,
                false);
            await WaitForStartupOverlayActionAsync();
            return;
        }

        // The prepared context must yield a complete final site configuration; otherwise startup
        // stops with an exit-only overlay.
        ApplyPreparedStartupContext(prepareResult.StartupContext);
        if (!HasFinalStartupSiteConfiguration())
        {
            await ShowStartupOverlayAsync(
                "최종 접속 사이트 준비가 완료되지 않았습니다.",
                BuildFinalStartupConfigurationFailureMessage(),
                100d,
                false,
                true,
                "종료",
                StartupOverlayAction.Exit,
                false,
                "",
                StartupOverlayAction.None,
                Visibility.Visible,
                StartupOverlayDefaultTitle,
                false);
            await WaitForStartupOverlayActionAsync();
            return;
        }

        // The startup address is resolved only after the configuration check passes, and the
        // banner is considered only after startup completes.
        startupAddress = ResolveStartupAddress();
        SetAddressBarText(startupAddress);
        AppendLog("INFO", $"{prepareResult.ResponderAppId} 준비 완료 신호를 수신했습니다. 접속 사이트를 확인합니다.", Brushes.LightGreen, false, false);
        await CompleteStartupFromStoredConfigurationAsync(forceReload);
        ShowOptionalUpdateBannerIfNeeded(forceUpdateEvaluation);
    }

    private void ShowOptionalUpdateBannerIfNeeded(WindowsForceUpdateEvaluationResult evaluation)
    {
        // A forced or non-newer release, or a failed check, shows nothing.
        if (!IsOptionalUpdateAvailable(evaluation, out var latestItem) || latestItem is null)
        {
            return;
        }

        currentOptionalUpdateItem = latestItem;
        OptionalUpdateBannerTitleText.Text = "사용 가능한 앱 업데이트가 있습니다.";
        OptionalUpdateBannerMessageText.Text = "업데이트 내용을 확인하려면 여기를 눌러 주세요.";
        OptionalUpdateBannerHost.Visibility = Visibility.Visible;

        // Cancelling the previous timer stops an older delay from hiding this newly shown banner
        // early.
        optionalUpdateBannerCancellationTokenSource?.Cancel();
        optionalUpdateBannerCancellationTokenSource = new CancellationTokenSource();
        _ = HideOptionalUpdateBannerAfterDelayAsync(optionalUpdateBannerCancellationTokenSource.Token);
        AppendOperationalLog("INFO", $"선택 업데이트 배너를 표시했습니다. TARGET_VERSION={latestItem.AppVersion ?? "-"}, TARGET_VERSION_CODE={latestItem.VersionCode?.ToString() ?? "-"}", Brushes.LightSkyBlue);
    }

    private static bool IsOptionalUpdateAvailable(WindowsForceUpdateEvaluationResult evaluation, out WindowsPublishedUpdateItem? latestItem)
    {
        latestItem = evaluation.LatestPublishedUpdate;
        // Forced updates are excluded because the startup sequence handles them separately.
        if (!evaluation.IsCheckSuccessful || latestItem is null || latestItem.ForceUpdate)
        {
            return false;
        }

        return IsPublishedUpdateNewerThanInstalled(evaluation.InstalledVersion, latestItem);
    }

    private static bool IsPublishedUpdateNewerThanInstalled(WindowsInstalledVersionInfo installedVersion, WindowsPublishedUpdateItem latestItem)
    {
        // A published VersionCode takes precedence; an installed build without one counts as
        // older.
        if (latestItem.VersionCode is not null)
        {
            return installedVersion.VersionCode is null || installedVersion.VersionCode.Value < latestItem.VersionCode.Value;
        }

        // Without codes, the first numeric run is compared: installed v1.2.3-beta parses as 1.2.3
        // and published 1.10 as 1.10, so the update counts as newer.
        var installedApplicationVersion = TryParseApplicationVersion(installedVersion.AppVersion);
        var latestApplicationVersion = TryParseApplicationVersion(latestItem.AppVersion);
        if (installedApplicationVersion is not null && latestApplicationVersion is not null)
        {
            return installedApplicationVersion.CompareTo(latestApplicationVersion) < 0;
        }

        // As a last resort any textual difference counts as newer, for example installed build-a
        // against published build-b.
        return !string.IsNullOrWhiteSpace(latestItem.AppVersion)
            && !string.Equals(
                (installedVersion.AppVersion ?? string.Empty).Trim(),
                latestItem.AppVersion.Trim(),
                StringComparison.OrdinalIgnoreCase);
    }

    private static Version? TryParseApplicationVersion(string? versionText)
    {
        if (string.IsNullOrWhiteSpace(versionText))
        {
            return null;
        }

        // The match takes one to four dot-separated numbers. A lone number such as 5 matches but
        // Version.TryParse rejects it, since at least a major and minor part are required, so it
        // yields null.
        var versionMatch = Regex.Match(versionText, @"\d+(\.\d+){0,3}");
        return versionMatch.Success && Version.TryParse(versionMatch.Value, out var parsedVersion)
            ? parsedVersion
            : null;
    }

    private async Task HideOptionalUpdateBannerAfterDelayAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(OptionalUpdateBannerVisibleDuration, cancellationToken);
            await Dispatcher.InvokeAsync(() =>
            {
                // Cancellation is checked again on the UI thread because it can arrive after the
                // delay finishes but before this callback runs.
                if (!cancellationToken.IsCancellationRequested)
                {
                    HideOptionalUpdateBanner();
                }
            });
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void HideOptionalUpdateBanner()
    {
        currentOptionalUpdateItem = null;
        OptionalUpdateBannerHost.Visibility = Visibility.Collapsed;
    }

    private void OptionalUpdateBanner_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (currentOptionalUpdateItem is null)
        {
            return;
        }

        // The pending auto-hide is cancelled before the banner is hidden, then the launch runs and
        // its outcome is logged, with an alert on failure.
        optionalUpdateBannerCancellationTokenSource?.Cancel();
        HideOptionalUpdateBanner();

        var result = LaunchLordaDor(false);
        if (result.success)
        {
            AppendOperationalLog("INFO", $"선택 업데이트 배너로 {result.message}", Brushes.LightGreen);
        }
        else
        {
            AppendOperationalLog("ERROR", result.message, Brushes.IndianRed);
            AppJsDialogHandler.ShowAlert(this, "업데이트 실행 실패", result.message);
        }
        e.Handled = true;
    }
}
