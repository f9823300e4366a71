/*
 * Handles the main window's browser setup, window titles, startup server check and the ongoing
 * internet monitor. The startup path resolves the final site address from the prepared startup
 * context and checks it with retries. If HTTPS fails and the configured address had no scheme, it
 * tries HTTP. Only after a successful check does it create or reload the browser, hide the startup
 * overlay and start the timer-driven monitor. On a lost connection the monitor shows a blocking
 * overlay and disables every other application window, saving their enabled states so they can be
 * restored when the connection returns.
 */
using System;
using System.Net.NetworkInformation;
using Microsoft.Data.Sqlite;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarvaRo.Browser;
using GarvaRo.BrowserInterop;
using Ralmenix.Shared;

namespace GarvaRo
{
    public partial class MainWindow
    {
        /// <summary>
        /// Receives find-in-page results and applies them to the find panel counters only when they
        /// come from the active main browser.
        /// </summary>
        private void HandleBrowserFindResult(IWebBrowser chromiumWebBrowser, int matchCount, int activeMatchOrdinal, bool finalUpdate)
        {
            // Results from popup browsers or an inactive split pane are dropped, so they cannot
            // overwrite the counters shown for the active page.
            if (chromiumWebBrowser is not WebViewBrowser targetBrowser || targetBrowser != GetActiveMainBrowser())
            {
                return;
            }

            // The update is posted to the Dispatcher so the find panel controls and counter fields
            // are only touched on the UI thread.
            _ = Dispatcher.InvokeAsync(() =>
            {
                // A result that arrives after the panel was closed is ignored, so the counters do
                // not come back to life.
                if (BrowserFindPanel.Visibility != Visibility.Visible)
                {
                    return;
                }

                // An emptied search box resets the counters instead of showing a stale count from
                // an earlier query.
                if (string.IsNullOrWhiteSpace(BrowserFindTextBox.Text))
                {
                    ResetBrowserFindResultState();
                    return;
                }

                // The count is clamped to zero or more, and the ordinal is at least 1 whenever
                // there is a match. For example, count 3 with ordinal 0 shows 1 of 3, and count -1
                // shows 0 of 0.
                browserFindMatchCount = Math.Max(0, matchCount);
                browserFindActiveMatchOrdinal = browserFindMatchCount == 0 ? 0 : Math.Max(1, activeMatchOrdinal);
                UpdateBrowserFindUiState();
            });
        }

        /// <summary>
        /// Builds the split-view workspace with its primary browser and puts it into BrowserHost.
        /// Without the WebView2 runtime it leaves the host empty, logs a warning and creates
        /// nothing, so browser stays null.
        /// </summary>
        private void InitializeBrowser()
        {
            if (!App.IsWebView2RuntimeAvailable)
            {
                BrowserHost.Children.Clear();
                AppendLog("WARNING", "WebView2 Runtime을 사용할 수 없어 브라우저를 초기화하지 않았습니다.", Brushes.Goldenrod, false);
                return;
            }

            // The shared browser runtime is set up before any WebViewBrowser is constructed.
            App.EnsureBrowserRuntimeInitialized();

            mainBrowserWorkspace = new MainBrowserWorkspace();
            // The workspace events are subscribed before the primary browser is attached, so the
            // first active-browser change is already observed.
            mainBrowserWorkspace.ActiveBrowserChanged += MainBrowserWorkspace_ActiveBrowserChanged;
            mainBrowserWorkspace.ActiveBrowserRefreshRequested += MainBrowserWorkspace_ActiveBrowserRefreshRequested;
            mainBrowserWorkspace.SplitStateChanged += MainBrowserWorkspace_SplitStateChanged;

            browser = CreateMainBrowser(startupAddress, "MAIN");

            mainBrowserWorkspace.AttachPrimaryBrowser(browser);

            BrowserHost.Children.Clear();
            BrowserHost.Children.Add(mainBrowserWorkspace);
            SplitViewButton.IsEnabled = true;
            UpdateSplitViewButtonState();

            // The address bar and recent-address list are seeded from the new browser's Address,
            // which CreateMainBrowser set to startupAddress.
            SetAddressBarText(browser.Address);
            RememberRecentBrowserAddress(browser.Address);
            AppendLog("INFO", "브라우저를 초기화했습니다. " + startupAddress, Brushes.LightGreen, false);
        }

        /// <summary>
        /// Creates a main-pane browser with this window's popup, download, request, dialog, context
        /// menu and shared find handlers. Every main browser behaves the same, and each one reports
        /// find results to HandleBrowserFindResult through browserFindHandler.
        /// </summary>
        private GarvaRo.Browser.WebViewBrowser CreateMainBrowser(string address, string sourceTag)
        {
            GarvaRo.Browser.WebViewBrowser createdBrowser = new()
            {
                Address = address
            };
            // sourceTag is handed to WireBrowserEvents so events from this instance can be told
            // apart from other panes.
            WireBrowserEvents(createdBrowser, sourceTag);
            createdBrowser.LifeSpanHandler = CreatePopupLifeSpanHandler();
            createdBrowser.DownloadHandler = CreateDownloadHandler();
            createdBrowser.RequestHandler = CreateRequestHandler();
            createdBrowser.JsDialogHandler = CreateJsDialogHandler();
            createdBrowser.MenuHandler = CreateContextMenuHandler();
            createdBrowser.FindHandler = browserFindHandler;
            // Developer tools follow the current isDeveloperOptionEnabled flag.
            // ApplyDeveloperToolsAvailability updates browsers that already exist when the flag
            // changes.
            createdBrowser.SetDeveloperToolsEnabledAsync(isDeveloperOptionEnabled);
            return createdBrowser;
        }

        /// <summary>
        /// Copies the site URL, web mode and developer flag from the startup payload into fields,
        /// then pushes the developer flag to all browsers and rebuilds the window titles. A null
        /// payload clears every value, and the developer flag becomes false.
        /// </summary>
        private void ApplyPreparedStartupContext(InterAppPrepareStartupContextPayload? startupContext)
        {
            // The trimmed raw text is kept apart from the normalized URL because
            // UsesImplicitStartupSiteServerScheme must see whether the user typed a scheme.
            rawPreparedSiteServerUrl = (startupContext?.SiteServerUrl ?? string.Empty).Trim();
            preparedSiteServerUrl = NormalizeStartupBaseUrl(startupContext?.SiteServerUrl);
            preparedWebMode = NormalizeWebMode(startupContext?.WebMode);
            isDeveloperOptionEnabled = startupContext?.IsDeveloperDevice == true;
            ApplyDeveloperToolsAvailability();
            RefreshWindowTitles();
        }

        private void ApplyDeveloperToolsAvailability()
        {
            // Applies the flag to every open main browser and to each popup browser that is not
            // null and not disposed.
            foreach (GarvaRo.Browser.WebViewBrowser mainBrowserInstance in GetOpenMainBrowsers())
            {
                mainBrowserInstance.SetDeveloperToolsEnabledAsync(isDeveloperOptionEnabled);
            }

            foreach (GarvaRo.Browser.WebViewBrowser popupBrowser in popupWindows.Keys)
            {
                if (popupBrowser is not null && !popupBrowser.IsDisposed)
                {
                    popupBrowser.SetDeveloperToolsEnabledAsync(isDeveloperOptionEnabled);
                }
            }
        }

        /// <summary>
        /// Reloads the device name from app config and reapplies the titles of the main window and
        /// every popup window. An empty stored name falls back to the machine name. An exception
        /// while reading config leaves the device segment out of the title.
        /// </summary>
        private void RefreshWindowTitles()
        {
            try
            {
                string? deviceName = credentialStore.TryGetAppConfig(DeviceNameConfigKey);
                string normalizedDeviceName = (deviceName ?? string.Empty).Trim();
                currentDeviceName = normalizedDeviceName.Length == 0
                    ? (Environment.MachineName ?? string.Empty).Trim()
                    : normalizedDeviceName;
            }
            catch
            {
                currentDeviceName = string.Empty;
            }

            ApplyWindowTitle(GetActiveMainBrowser());

            // The popup keys are copied to an array so the loop runs over a fixed snapshot.
            foreach (GarvaRo.Browser.WebViewBrowser popupBrowser in popupWindows.Keys.ToArray())
            {
                ApplyWindowTitle(popupBrowser);
            }
        }

        /// <summary>
        /// Sets the title of whichever window hosts targetBrowser. A null browser sets the main
        /// window title without a page segment. A main browser changes the main title only while it
        /// is the active pane. A popup browser updates its own window, and a browser not found in
        /// popupWindows changes nothing.
        /// </summary>
        private void ApplyWindowTitle(GarvaRo.Browser.WebViewBrowser? targetBrowser)
        {
            string? pageTitle = GetStoredBrowserPageTitle(targetBrowser);
            string windowTitle = BuildWindowTitle(pageTitle);

            if (targetBrowser is null)
            {
                Title = windowTitle;
                return;
            }

            if (IsMainBrowser(targetBrowser))
            {
                if (targetBrowser == GetActiveMainBrowser())
                {
                    Title = windowTitle;
                }

                return;
            }

            if (popupWindows.TryGetValue(targetBrowser, out Window? popupWindow))
            {
                popupWindow.Title = windowTitle;
            }
        }

        /// <summary>
        /// Joins the default title, the device name and the page title with " - ", skipping blank
        /// parts. For example, device PC1 and page Home give "&lt;default&gt; - PC1 - Home", and
        /// with both blank only the default title remains.
        /// </summary>
        private string BuildWindowTitle(string? pageTitle)
        {
            List<string> titleSegments = new()
            {
                DefaultWindowTitle
            };

            if (!string.IsNullOrWhiteSpace(currentDeviceName))
            {
                titleSegments.Add(currentDeviceName);
            }

            if (!string.IsNullOrWhiteSpace(pageTitle))
            {
                titleSegments.Add(pageTitle);
            }

            return string.Join(" - ", titleSegments);
        }

        /// <summary>
        /// Looks up the last title stored for the browser in browserPageTitles. It returns null for
        /// a null browser or one without an entry.
        /// </summary>
        private string? GetStoredBrowserPageTitle(GarvaRo.Browser.WebViewBrowser? targetBrowser)
        {
            if (targetBrowser is null)
            {
                return null;
            }

            if (browserPageTitles.TryGetValue(targetBrowser, out string? pageTitle))
            {
                return pageTitle;
            }

            return null;
        }

        /// <summary>
        /// Trims the title and turns empty or whitespace input into null, so "  " and null are both
        /// stored as no title.
        /// </summary>
        private static string? NormalizeBrowserPageTitle(string? pageTitle)
        {
            string normalizedTitle = (pageTitle ?? string.Empty).Trim();
            return normalizedTitle.Length == 0 ? null : normalizedTitle;
        }

        /// <summary>
        /// Runs the final startup step: resolve the site URI, check it with retries, optionally
        /// retry over HTTP, then show the browser and start monitoring. Any failure shows an
        /// overlay and waits for the user's action. Cancellation through
        /// shutdownCancellationTokenSource returns quietly without an overlay.
        /// </summary>
        private async Task CompleteStartupFromStoredConfigurationAsync(bool forceReload)
        {
            // A missing site URL or web mode stops here with an exit-only overlay that lists the
            // missing items and the current settings.
            if (!TryResolveFinalStartupSiteUri(out Uri startupServerUri))
            {
                AppendLog("WARNING", BuildStartupConfigurationFailureMessageWithSnapshot(), Brushes.Goldenrod, false);
                await ShowStartupOverlayAsync(
                    "최종 접속 사이트 구성이 비어 있습니다.",
                    BuildStartupConfigurationFailureMessageWithSnapshot(),
                    100,
                    false,
                    true,
                    "종료",
                    StartupOverlayAction.Exit,
                    false,
                    string.Empty,
                    StartupOverlayAction.None,
                    Visibility.Visible,
                    StartupOverlayDefaultTitle,
                    false);
                await WaitForStartupOverlayActionAsync();
                return;
            }

            AppendLog("INFO", $"최종 접속 사이트 점검을 다시 시도합니다. 대상={startupServerUri}, 대기={FinalStartupSiteCheckRetryDelay.TotalMinutes:0}분, 재시도={FinalStartupSiteCheckRetryCount}회", Brushes.LightSkyBlue, false);
            AppendLog("INFO", $"현재 설정 기준 site_server_url={preparedSiteServerUrl}, 화면 모드={GetConfiguredWebMode()}, resolved_startup={ResolveDefaultStartupAddress()}", Brushes.LightSkyBlue, false);
            ConnectivityStartupCheckResult startupServerCheckResult = await CheckServerConnectivityWithRetryAsync(
                startupServerUri,
                FinalStartupSiteCheckRetryCount,
                FinalStartupSiteCheckRetryDelay,
                "최종 접속 사이트 연결을 다시 확인합니다.",
                "최종 접속 사이트 응답을 기다리고 있습니다.",
                shutdownCancellationTokenSource.Token);
            // Cancellation means the window is shutting down, so no failure overlay is shown.
            if (startupServerCheckResult.IsCancelled)
            {
                return;
            }

            // The HTTP retry happens only when HTTPS was unavailable and
            // TryResolveHttpFallbackStartupSiteUri accepts the address, which needs an https URI
            // and a configured URL written without a scheme.
            if (!startupServerCheckResult.Result.IsAvailable && TryResolveHttpFallbackStartupSiteUri(startupServerUri, out Uri httpFallbackStartupServerUri))
            {
                AppendLog(
                    "WARNING",
                    $"HTTPS 접속 확인에 실패하여 HTTP 후보를 다시 확인합니다. https={startupServerUri}, http={httpFallbackStartupServerUri}, reason={BuildConnectivityResultReason(startupServerCheckResult.Result)}",
                    Brushes.Goldenrod,
                    false);

                ConnectivityStartupCheckResult httpStartupServerCheckResult = await CheckServerConnectivityWithRetryAsync(
                    httpFallbackStartupServerUri,
                    FinalStartupSiteCheckRetryCount,
                    FinalStartupSiteCheckRetryDelay,
                    "HTTP 접속 사이트 연결을 다시 확인합니다.",
                    "HTTP 접속 사이트 응답을 기다리고 있습니다.",
                    shutdownCancellationTokenSource.Token);
                if (httpStartupServerCheckResult.IsCancelled)
                {
                    return;
                }

                if (httpStartupServerCheckResult.Result.IsAvailable)
                {
                    // On HTTP success the startup address and address bar switch to the HTTP form,
                    // trimmed of its trailing slash, so the browser later loads the address that
                    // answered.
                    startupServerUri = httpFallbackStartupServerUri;
                    startupAddress = httpFallbackStartupServerUri.ToString().TrimEnd('/');
                    SetAddressBarText(startupAddress);
                    startupServerCheckResult = httpStartupServerCheckResult;
                }
                else
                {
                    startupServerUri = httpFallbackStartupServerUri;
                    startupServerCheckResult = httpStartupServerCheckResult;
                }
            }

            // At this point the result is either the HTTPS result or, when the fallback ran, the
            // HTTP result.
            if (!startupServerCheckResult.Result.IsAvailable)
            {
                AppendLog("ERROR", BuildConnectivityFailureMessage(startupServerUri, startupServerCheckResult.Result), Brushes.IndianRed, false);
                await ShowStartupConnectionFailureOverlayAsync();
                await WaitForStartupOverlayActionAsync();
                return;
            }

            // With no browser yet, one is created at startupAddress. With an existing browser, it
            // is reloaded only when forceReload is set, and otherwise it is left on its current
            // page.
            if (browser is null)
            {
                InitializeBrowser();
            }
            else if (forceReload)
            {
                browser.Load(startupAddress);
            }

            SetNavigationState(true);
            // These arguments hide the startup overlay (Collapsed) now that the site has answered.
            await ShowStartupOverlayAsync(
                string.Empty,
                string.Empty,
                100,
                false,
                false,
                "종료",
                StartupOverlayAction.None,
                false,
                string.Empty,
                StartupOverlayAction.None,
                Visibility.Collapsed,
                StartupOverlayDefaultTitle,
                false);
            // The monitor probes the same URI that passed the startup check.
            StartConnectivityMonitor(startupServerUri);
            TryAutoLaunchStartupVirtualKeyboard();
        }

        /// <summary>
        /// Starts periodic probing of probeUri. lastConnectivityAvailable is set to true because
        /// the startup check just succeeded, so the first failed tick is logged as a
        /// monitor-detected drop.
        /// </summary>
        private void StartConnectivityMonitor(Uri probeUri)
        {
            connectivityMonitorUri = probeUri;
            lastConnectivityAvailable = true;
            isConnectivityCheckInFlight = false;

            // The timer is stopped before the warning is cleared and restarted, so the interval
            // begins again from now and no tick runs against half-reset state.
            connectivityMonitorTimer.Stop();
            SetConnectivityWarningState(false, null, null);
            connectivityMonitorTimer.Start();
        }

        /// <summary>
        /// Stops probing and resets the state to unknown (null). The warning overlay and window
        /// lock are released through SetConnectivityWarningState.
        /// </summary>
        private void StopConnectivityMonitor()
        {
            connectivityMonitorTimer.Stop();
            connectivityMonitorUri = null;
            lastConnectivityAvailable = null;
            isConnectivityCheckInFlight = false;
            SetConnectivityWarningState(false, null, null);
        }

        /// <summary>
        /// Timer ticks run the monitor asynchronously. The in-flight flag inside
        /// RunConnectivityMonitorAsync keeps a slow probe from overlapping the next tick.
        /// </summary>
        private async void ConnectivityMonitorTimer_Tick(object? sender, EventArgs e)
        {
            await RunConnectivityMonitorAsync();
        }

        private async Task RunConnectivityMonitorAsync()
        {
            // A tick is skipped while a previous probe is still running, when no address is being
            // monitored, or once shutdown has begun.
            if (isConnectivityCheckInFlight || connectivityMonitorUri is null || shutdownCancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            isConnectivityCheckInFlight = true;

            try
            {
                // The address is captured first; a result is dropped when the monitor was stopped
                // or moved to another address during the await.
                Uri probeUri = connectivityMonitorUri;
                ConnectivityCheckResult connectivityResult = await CheckExternalInternetAsync(probeUri);
                if (probeUri != connectivityMonitorUri)
                {
                    return;
                }

                await ApplyConnectivityMonitorResultAsync(probeUri, connectivityResult);
            }
            finally
            {
                // The flag is cleared in finally so a thrown probe or a dropped result does not
                // block later ticks.
                isConnectivityCheckInFlight = false;
            }
        }

        /// <summary>
        /// Records the new connectivity state, logs real transitions and updates the overlay on the
        /// UI thread. The overlay is refreshed on every tick, even without a change, so the shown
        /// failure reason stays current.
        /// </summary>
        private async Task ApplyConnectivityMonitorResultAsync(Uri probeUri, ConnectivityCheckResult result)
        {
            bool isConnected = result.IsAvailable;
            bool? previousState = lastConnectivityAvailable;

            if (previousState != isConnected)
            {
                lastConnectivityAvailable = isConnected;

                // An unknown-to-connected change is not logged. Unknown-to-disconnected is logged
                // as initial-check, and any other change as monitor. For example, true then false
                // logs a monitor warning, and false then true logs a monitor recovery.
                if (previousState.HasValue || !isConnected)
                {
                    AppendOperationalLog(
                        isConnected ? "INFO" : "WARNING",
                        BuildConnectivityStateChangeMessage(isConnected, probeUri, result, previousState.HasValue ? "monitor" : "initial-check"),
                        isConnected ? Brushes.LightGreen : Brushes.Goldenrod);
                }
            }

            await Dispatcher.InvokeAsync(() => SetConnectivityWarningState(!isConnected, probeUri, result));
        }

        /// <summary>
        /// Shows or hides the blocking connectivity overlay and locks or unlocks the rest of the
        /// application. A call from a background thread re-posts itself to the Dispatcher and
        /// returns at once.
        /// </summary>
        private void SetConnectivityWarningState(bool isWarningVisible, Uri? probeUri, ConnectivityCheckResult? result)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.InvokeAsync(() => SetConnectivityWarningState(isWarningVisible, probeUri, result));
                return;
            }

            // The detail line is built only when the warning is visible. An empty detail collapses
            // the detail text element.
            string detailText = isWarningVisible ? BuildConnectivityWarningDetailText(probeUri, result) : string.Empty;
            ConnectivityWarningMessageText.Text = isWarningVisible
                ? "인터넷 연결이 끊겼습니다. 연결이 복구될 때까지 종료 외의 GarvaRo 동작을 사용할 수 없습니다."
                : "인터넷 연결을 확인하고 있습니다. 연결이 복구되면 자동으로 닫힙니다.";
            ConnectivityWarningDetailText.Text = detailText;
            ConnectivityWarningDetailText.Visibility = string.IsNullOrWhiteSpace(detailText)
                ? Visibility.Collapsed
                : Visibility.Visible;
            ConnectivityWarningOverlay.Visibility = isWarningVisible
                ? Visibility.Visible
                : Visibility.Collapsed;

            // While the warning is shown, the transient UI is closed (suggestions, bookmarks, find
            // panel, QR window) and the main shell stops taking input, leaving only the overlay's
            // exit button usable.
            if (isWarningVisible)
            {
                CloseAddressSuggestions();
                BookmarkPopup.IsOpen = false;
                CloseBrowserFindPanel(clearSelection: true);
                _ = CloseQrScanWindowAsync();
                MainShellRoot.IsEnabled = false;
                MainShellRoot.IsHitTestVisible = false;

                // The lock is applied only on the hidden-to-visible change. Locking again would
                // overwrite the saved enabled states with the already-disabled values.
                if (!isConnectivityWarningVisible)
                {
                    ApplyConnectivityWindowLock();
                }

                Activate();
                ConnectivityWarningExitButton.Focus();
            }
            else
            {
                MainShellRoot.IsEnabled = true;
                MainShellRoot.IsHitTestVisible = true;

                // The lock is released only if it was taken, so hiding an overlay that was never
                // shown does not change IsEnabled.
                if (isConnectivityWarningVisible)
                {
                    ReleaseConnectivityWindowLock();
                }
            }

            // The flag is stored last so the checks above compare against the state from before
            // this call.
            isConnectivityWarningVisible = isWarningVisible;
        }

        /// <summary>
        /// Disables every other application window and remembers each one's earlier enabled state.
        /// The main window itself is forced on so the overlay's exit button can still be reached.
        /// </summary>
        private void ApplyConnectivityWindowLock()
        {
            connectivityBlockedWindows.Clear();
            wasMainWindowEnabledBeforeConnectivityWarning = IsEnabled;
            IsEnabled = true;

            foreach (Window ownedWindow in Application.Current.Windows)
            {
                if (ownedWindow == this)
                {
                    continue;
                }

                // A window already disabled by the QR-scan lock is saved with its state from
                // before that lock, so releasing this lock does not leave it disabled for good.
                connectivityBlockedWindows[ownedWindow] = qrScanBlockedWindows.TryGetValue(ownedWindow, out bool previousEnabled)
                    ? previousEnabled
                    : ownedWindow.IsEnabled;
                ownedWindow.IsEnabled = false;
            }
        }

        /// <summary>
        /// Restores each saved window's enabled state and then the main window's own state. Windows
        /// that are neither loaded nor visible are skipped, but they are still removed from the
        /// dictionary.
        /// </summary>
        private void ReleaseConnectivityWindowLock()
        {
            foreach (KeyValuePair<Window, bool> pair in connectivityBlockedWindows.ToArray())
            {
                Window ownedWindow = pair.Key;
                if (ownedWindow.IsLoaded || ownedWindow.IsVisible)
                {
                    ownedWindow.IsEnabled = pair.Value;
                }
            }

            connectivityBlockedWindows.Clear();
            IsEnabled = wasMainWindowEnabledBeforeConnectivityWarning;
        }

        /// <summary>
        /// Tries at most once per window lifetime to open the on-screen keyboard. The attempt is
        /// marked before any check, so a failed or skipped attempt is never repeated.
        /// </summary>
        private void TryAutoLaunchStartupVirtualKeyboard()
        {
            if (hasAttemptedStartupVirtualKeyboardAutoLaunch)
            {
                return;
            }

            hasAttemptedStartupVirtualKeyboardAutoLaunch = true;

            if (!ShouldAutoLaunchVirtualKeyboardForWebMode())
            {
                return;
            }

            (bool canInspectKeyboardDevices, bool hasConnectedKeyboard, string message) = CheckConnectedKeyboardDevices();
            // If the devices cannot be read, a warning is logged and no keyboard is launched.
            if (!canInspectKeyboardDevices)
            {
                AppendOperationalLog("WARNING", message, Brushes.Goldenrod);
                return;
            }

            if (hasConnectedKeyboard)
            {
                AppendLog("INFO", message, Brushes.SlateGray, false);
                return;
            }

            AppendOperationalLog("INFO", message, Brushes.LightSkyBlue);
            (bool launchStarted, string launchMessage) = TryLaunchVirtualKeyboard();
            if (launchStarted)
            {
                AppendOperationalLog("INFO", launchMessage, Brushes.LightGreen);
            }
            else
            {
                AppendOperationalLog("WARNING", launchMessage, Brushes.Goldenrod);
            }
        }

        private bool ShouldAutoLaunchVirtualKeyboardForWebMode()
        {
            return preparedWebMode is "MES" or "POP" or "MC";
        }

        /// <summary>
        /// Counts physical keyboards with the Win32 raw input device list. The first call passes a
        /// null buffer to get the device count, and the second fills an array of that size. When
        /// the devices cannot be read, it returns CanInspectDevices false with HasConnectedKeyboard
        /// true, so a caller that ignores the first flag still treats a keyboard as present.
        /// </summary>
        private (bool CanInspectDevices, bool HasConnectedKeyboard, string Message) CheckConnectedKeyboardDevices()
        {
            try
            {
                uint deviceCount = 0;
                uint structSize = (uint)Marshal.SizeOf<RawInputDeviceListEntry>();
                uint countResult = GetRawInputDeviceList(IntPtr.Zero, ref deviceCount, structSize);
                // With a null buffer, GetRawInputDeviceList returns 0 on success and writes the
                // number of devices into deviceCount.
                if (countResult != 0)
                {
                    return (false, true, $"키보드 장치 확인을 시작하지 못했습니다. Win32Error={Marshal.GetLastWin32Error()}");
                }

                if (deviceCount == 0)
                {
                    // No raw input devices at all means no keyboard, so the virtual keyboard will
                    // be tried.
                    return (true, false, "화면 모드=" + preparedWebMode + " 환경에서 키보드 장치가 없어 가상 키보드 자동 실행을 시도합니다.");
                }

                RawInputDeviceListEntry[] deviceList = new RawInputDeviceListEntry[deviceCount];
                uint actualCount = deviceCount;
                uint listResult = GetRawInputDeviceList(deviceList, ref actualCount, structSize);
                // With a buffer, the call returns the number of entries written, or uint.MaxValue
                // (-1 as UINT) on error. Only entries up to actualCount are read.
                if (listResult == uint.MaxValue)
                {
                    return (false, true, $"키보드 장치 목록 조회에 실패했습니다. Win32Error={Marshal.GetLastWin32Error()}");
                }

                int keyboardDeviceCount = 0;
                for (int index = 0; index < actualCount; index++)
                {
                    RawInputDeviceListEntry deviceEntry = deviceList[index];
                    // Only keyboard entries are counted; mice and other HID devices are skipped.
                    if (deviceEntry.DeviceType != RawInputKeyboardDeviceType)
                    {
                        continue;
                    }

                    // A keyboard counts only if its device name passes
                    // IsPhysicalKeyboardDeviceName. An unreadable name comes back empty and is not
                    // counted.
                    string deviceName = TryGetRawInputDeviceName(deviceEntry.DeviceHandle);
                    if (!IsPhysicalKeyboardDeviceName(deviceName))
                    {
                        continue;
                    }

                    keyboardDeviceCount++;
                }

                return keyboardDeviceCount > 0
                    ? (true, true, $"화면 모드={preparedWebMode} 환경에서 실제 키보드 장치 {keyboardDeviceCount}대를 확인해 가상 키보드 자동 실행을 건너뜁니다.")
                    : (true, false, "화면 모드=" + preparedWebMode + " 환경에서 실제 키보드 장치를 찾지 못해 가상 키보드 자동 실행을 시도합니다.");
            }
            catch (Exception ex)
            {
                return (false, true, "키보드 장치 확인 중 오류가 발생했습니다. " + ex.Message);
            }
        }

        /// <summary>
        /// Treats any non-blank device name as physical unless, after upper-casing, it contains one
        /// of the remote-desktop or virtual keyboard markers. Blank names count as not physical.
        /// </summary>
        private static bool IsPhysicalKeyboardDeviceName(string deviceName)
        {
            if (string.IsNullOrWhiteSpace(deviceName))
            {
                return false;
            }

            string normalizedDeviceName = deviceName.Trim().ToUpperInvariant();
            if (normalizedDeviceName.Contains("ROOT#RDP_KBD", StringComparison.Ordinal) ||
                normalizedDeviceName.Contains("TERMINAL SERVER", StringComparison.Ordinal) ||
                normalizedDeviceName.Contains("ROOT#VIRTUAL_KEYBOARD", StringComparison.Ordinal))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads a raw input device's name in two calls: the first gets the length in characters,
        /// the second fills an unmanaged buffer of that size. Any failure, a zero handle or a zero
        /// length returns an empty string.
        /// </summary>
        private static string TryGetRawInputDeviceName(IntPtr deviceHandle)
        {
            if (deviceHandle == IntPtr.Zero)
            {
                return string.Empty;
            }

            try
            {
                uint characterCount = 0;
                uint measureResult = GetRawInputDeviceInfo(deviceHandle, RawInputDeviceNameCommand, IntPtr.Zero, ref characterCount);
                if (measureResult == uint.MaxValue || characterCount == 0)
                {
                    return string.Empty;
                }

                // The size is counted in UTF-16 characters, so the byte size is characters times
                // two. For example, 40 characters allocate 80 bytes.
                IntPtr buffer = Marshal.AllocHGlobal((int)characterCount * sizeof(char));
                try
                {
                    uint readResult = GetRawInputDeviceInfo(deviceHandle, RawInputDeviceNameCommand, buffer, ref characterCount);
                    if (readResult == uint.MaxValue)
                    {
                        return string.Empty;
                    }

                    // PtrToStringUni reads up to the first null character, and the finally block
                    // frees the buffer on every path.
                    return Marshal.PtrToStringUni(buffer) ?? string.Empty;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The final site is configured only when both the resolved site URL and the web mode are
        /// non-blank. TryResolveFinalStartupSiteUri relies on this check before parsing.
        /// </summary>
        private bool HasFinalStartupSiteConfiguration()
        {
            return !string.IsNullOrWhiteSpace(ResolvePreparedStartupSiteServerUrl()) &&
                   !string.IsNullOrWhiteSpace(preparedWebMode);
        }

        /// <summary>
        /// Names the config keys that are still blank. For example, with both blank it lists the
        /// site URL key, then the web mode key.
        /// </summary>
        private string BuildFinalStartupConfigurationFailureMessage()
        {
            List<string> missingItems = new(2);
            if (string.IsNullOrWhiteSpace(ResolvePreparedStartupSiteServerUrl()))
            {
                missingItems.Add(SiteServerUrlConfigKey);
            }

            if (string.IsNullOrWhiteSpace(preparedWebMode))
            {
                missingItems.Add(WebModeConfigKey);
            }

            if (missingItems.Count > 0)
            {
                return "최종 접속 사이트 준비 정보가 아직 비어 있습니다. 누락 항목: " + string.Join(", ", missingItems);
            }

            return "최종 접속 사이트 준비 정보가 아직 비어 있습니다.";
        }

        /// <summary>
        /// Adds the current site URL, web mode and resolved startup address, one per line, so the
        /// failure log and overlay show what was actually configured.
        /// </summary>
        private string BuildStartupConfigurationFailureMessageWithSnapshot()
        {
            string resolvedStartupAddress = ResolveDefaultStartupAddress();

            return $"{BuildFinalStartupConfigurationFailureMessage()}\n" +
                   $"site_server_url={preparedSiteServerUrl}\n" +
                   $"화면 모드={preparedWebMode}\n" +
                   $"resolved_startup={resolvedStartupAddress}";
        }

        private string BuildConnectivityFailureMessage(Uri startupServerUri, ConnectivityCheckResult result)
        {
            string siteServerUrl = ResolvePreparedStartupSiteServerUrl();
            string reason = BuildConnectivityResultReason(result);
            return $"서버 연결을 확인하지 못했습니다. address={startupServerUri}, reason={reason}, site_server_url={siteServerUrl}, 화면 모드={preparedWebMode}";
        }

        /// <summary>
        /// Picks the most specific failure reason. A non-blank error message wins, then the HTTP
        /// status (for example, status 503 with no message gives "HTTP 503"), and with neither a
        /// no-response text is used.
        /// </summary>
        private static string BuildConnectivityResultReason(ConnectivityCheckResult result)
        {
            return !string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? result.ErrorMessage
                : (result.StatusCode is int statusCode ? $"HTTP {statusCode}" : "응답 없음");
        }

        /// <summary>
        /// Builds the log text for a connectivity change. A blank source is reported as monitor,
        /// and the failure reason is added only for a disconnect.
        /// </summary>
        private static string BuildConnectivityStateChangeMessage(bool isConnected, Uri probeUri, ConnectivityCheckResult result, string source)
        {
            string normalizedSource = string.IsNullOrWhiteSpace(source) ? "monitor" : source;
            return isConnected
                ? $"인터넷 연결이 복구되었습니다. source={normalizedSource}, monitor_url={probeUri}"
                : $"인터넷 연결이 끊겨 ZWorks를 비활성화했습니다. source={normalizedSource}, monitor_url={probeUri}, reason={BuildConnectivityResultReason(result)}";
        }

        /// <summary>
        /// Builds up to two lines, the probe address and the failure reason. Both arguments null
        /// give an empty string, which collapses the detail element in SetConnectivityWarningState.
        /// </summary>
        private static string BuildConnectivityWarningDetailText(Uri? probeUri, ConnectivityCheckResult? result)
        {
            List<string> detailLines = new(2);
            if (probeUri is not null)
            {
                detailLines.Add($"확인 주소: {probeUri}");
            }

            if (result is not null)
            {
                detailLines.Add($"실패 사유: {BuildConnectivityResultReason(result)}");
            }

            return string.Join("\n", detailLines);
        }

        private bool TryResolveFinalStartupSiteUri(out Uri startupSiteUri)
        {
            // The out value starts as AppServerBaseUrl so it is always assigned. It is only
            // meaningful when the method returns true.
            startupSiteUri = new Uri(AppServerBaseUrl);
            if (!HasFinalStartupSiteConfiguration())
            {
                return false;
            }

            // ResolveStartupAddress must give an absolute URI. A relative or malformed address
            // counts as unconfigured.
            if (!Uri.TryCreate(ResolveStartupAddress(), UriKind.Absolute, out Uri? preparedStartupUri) || preparedStartupUri is null)
            {
                return false;
            }

            startupSiteUri = preparedStartupUri;
            return true;
        }

        private bool TryResolveHttpFallbackStartupSiteUri(Uri startupSiteUri, out Uri fallbackSiteUri)
        {
            fallbackSiteUri = startupSiteUri;
            if (!string.Equals(startupSiteUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !UsesImplicitStartupSiteServerScheme())
            {
                return false;
            }

            UriBuilder builder = new(startupSiteUri)
            {
                Scheme = Uri.UriSchemeHttp
            };
            // The default HTTPS port is cleared (-1) so the HTTP URI uses port 80 rather than 443.
            // An explicit port such as 8443 is kept as is.
            if (startupSiteUri.IsDefaultPort)
            {
                builder.Port = -1;
            }

            fallbackSiteUri = builder.Uri;
            return true;
        }

        /// <summary>
        /// Decides whether the site URL came without a scheme. The raw URL from the startup context
        /// is checked first, and the stored app config is used only when that is blank. If both are
        /// blank, it returns false.
        /// </summary>
        private bool UsesImplicitStartupSiteServerScheme()
        {
            if (!string.IsNullOrWhiteSpace(rawPreparedSiteServerUrl))
            {
                return !StartsWithHttpOrHttpsScheme(rawPreparedSiteServerUrl);
            }

            string configuredSiteServerUrl = (credentialStore.TryGetAppConfig(SiteServerUrlConfigKey) ?? string.Empty).Trim();
            return configuredSiteServerUrl.Length > 0 && !StartsWithHttpOrHttpsScheme(configuredSiteServerUrl);
        }

        private static bool StartsWithHttpOrHttpsScheme(string value)
        {
            return value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                   value.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Probes the URI up to retryCount times, showing progress on the startup overlay and
        /// waiting retryDelay between failed attempts. It returns the last result, the number of
        /// attempts made and whether the run was cancelled. For example, with retryCount 3 and
        /// every probe failing, there are two countdowns and the result is (last failure, 3, not
        /// cancelled).
        /// </summary>
        private async Task<ConnectivityStartupCheckResult> CheckServerConnectivityWithRetryAsync(
            Uri connectivityProbeUri,
            int retryCount,
            TimeSpan retryDelay,
            string checkingMessage,
            string waitingMessage,
            CancellationToken cancellationToken)
        {
            ConnectivityCheckResult lastResult = new(false, null, null);

            for (int attempt = 1; attempt <= retryCount; attempt++)
            {
                // Cancellation before an attempt reports only the attempts already completed. A
                // cancel before the first attempt returns the initial unavailable result with 0
                // attempts.
                if (cancellationToken.IsCancellationRequested)
                {
                    return new ConnectivityStartupCheckResult(lastResult, attempt - 1, true);
                }

                await ShowStartupOverlayAsync(
                    checkingMessage,
                    $"최종 접속 사이트 응답을 확인하고 있습니다. ({attempt}/{retryCount})",
                    20,
                    true,
                    false,
                    "다시 연결 확인",
                    StartupOverlayAction.None,
                    false,
                    string.Empty,
                    StartupOverlayAction.None,
                    Visibility.Visible,
                    StartupOverlayDefaultTitle,
                    false);

                ConnectivityCheckResult connectivityResult = await CheckExternalInternetAsync(connectivityProbeUri);
                if (connectivityResult.IsAvailable)
                {
                    return new ConnectivityStartupCheckResult(connectivityResult, attempt, false);
                }

                lastResult = connectivityResult;
                string reason = BuildConnectivityResultReason(connectivityResult);
                AppendLog(
                    "WARNING",
                    $"최종 접속 사이트 연결 확인 {attempt}/{retryCount}회에 실패했습니다. 대상={connectivityProbeUri}, 사유={reason}",
                    Brushes.Goldenrod,
                    false);

                // No countdown follows the last failed attempt, so the method returns at once.
                if (attempt >= retryCount)
                {
                    break;
                }

                // A countdown that ends early because of cancellation reports the current attempt
                // as done and the run as cancelled.
                if (!await ShowStartupRetryCountdownAsync(waitingMessage, attempt, retryCount, retryDelay, cancellationToken))
                {
                    return new ConnectivityStartupCheckResult(lastResult, attempt, true);
                }
            }

            return new ConnectivityStartupCheckResult(lastResult, retryCount, false);
        }

        private async Task<bool> ShowStartupRetryCountdownAsync(
            string waitingMessage,
            int attempt,
            int retryCount,
            TimeSpan retryDelay,
            CancellationToken cancellationToken)
        {
            // The delay is rounded up to whole seconds and is at least one. For example, 1.5
            // seconds gives a 2-second countdown, and a zero delay still waits 1 second.
            int totalSeconds = Math.Max(1, Convert.ToInt32(Math.Ceiling(retryDelay.TotalSeconds)));
            int remainingSeconds = totalSeconds;

            // Each pass refreshes the overlay and then waits one second, so the wait lasts about
            // totalSeconds plus the time spent on overlay updates.
            while (remainingSeconds >= 1)
            {
                await ShowStartupOverlayAsync(
                    BuildRetryCountdownMessage(waitingMessage, totalSeconds, remainingSeconds),
                    $"{totalSeconds}초 후에 다시 확인합니다. ({attempt}/{retryCount})",
                    20,
                    true,
                    false,
                    "다시 연결 확인",
                    StartupOverlayAction.None,
                    false,
                    string.Empty,
                    StartupOverlayAction.None,
                    Visibility.Visible,
                    StartupOverlayDefaultTitle,
                    false);

                try
                {
                    // Passing the token lets shutdown interrupt the wait within the current second
                    // instead of after the whole delay.
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }

                remainingSeconds--;
            }

            return true;
        }

        /// <summary>
        /// Builds the countdown heading. A blank waiting message gives a plain countdown sentence.
        /// Otherwise only a literal "60초" inside the message is replaced with the remaining
        /// seconds, and a message without it is returned unchanged.
        /// </summary>
        private static string BuildRetryCountdownMessage(string waitingMessage, int totalSeconds, int remainingSeconds)
        {
            if (string.IsNullOrWhiteSpace(waitingMessage))
            {
                return $"{remainingSeconds}초 후 다시 확인합니다.";
            }

            return waitingMessage.Replace("60초", $"{remainingSeconds}초", StringComparison.Ordinal);
        }

        private static string BuildRetryCountdownDisplayMessage(int totalSeconds, int remainingSeconds)
        {
            return $"{remainingSeconds}초 뒤 다시 확인합니다.";
        }
    }
}
