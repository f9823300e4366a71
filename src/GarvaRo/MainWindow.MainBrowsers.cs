/*
 * Manages the window's main browsing area: a workspace that holds a primary browser and an
 * optional right-hand secondary one, plus per-browser toolbar state kept in collections keyed by
 * browser. Opening or closing the split goes through the workspace. Each browser that leaves it is
 * then cleared from those collections by RemoveMainBrowserState, and the split button styling is
 * recomputed. Workspace events feed RefreshActiveMainBrowserUiAsync, which applies toolbar state
 * on the dispatcher only if the browser it captured is still active. Static helpers wait for a
 * JavaScript context and inject scripts: an app bridge that forwards named calls through
 * window.__garvaroPostMessage, a login observer that reports submitted and focused login forms,
 * and a filler that writes saved credentials into a page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using GarvaRo.Browser;
using GarvaRo.BrowserInterop;
using GarvaRo.BrowserInterop.Experimental;

namespace GarvaRo;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Switches between single and split view. It does nothing while the split button is disabled,
    /// or when no workspace exists or the workspace has no primary browser, so it cannot act before
    /// the workspace is set up or after DisposeMainBrowserWorkspace has run.
    /// </summary>
    private void ToggleMainBrowserSplit()
    {
        // The field is read once into a local so the null checks and the later calls all use the
        // same instance.
        MainBrowserWorkspace? workspace = mainBrowserWorkspace;
        if (!SplitViewButton.IsEnabled || workspace == null || workspace.PrimaryBrowser == null)
        {
            return;
        }

        if (workspace.IsSplit)
        {
            CloseRightMainBrowser(workspace);
            return;
        }

        OpenRightMainBrowser(workspace);
    }

    /// <summary>
    /// Creates the right browser before attaching it, so this method owns cleanup if attaching
    /// throws. Cleanup depends on how far attaching got: a browser the workspace already holds is
    /// closed through the workspace, and a detached one is closed and disposed directly. In both
    /// cases its per-browser entries are removed. The split button is refreshed whether or not the
    /// attach succeeded.
    /// </summary>
    private void OpenRightMainBrowser(MainBrowserWorkspace workspace)
    {
        string rightAddress = ResolveRightMainBrowserAddress(workspace);
        GarvaRo.Browser.WebViewBrowser rightBrowser = CreateMainBrowser(rightAddress, "MAIN");

        try
        {
            workspace.AttachSecondaryBrowser(rightBrowser);
            AppendLog("INFO", "[MAIN] 오른쪽 메인 화면을 열었습니다. " + rightAddress, Brushes.LightGreen);
        }
        catch (Exception exception)
        {
            if (workspace.ContainsBrowser(rightBrowser))
            {
                workspace.CloseSecondaryBrowser();
            }
            else
            {
                CloseAndDisposeDetachedMainBrowser(rightBrowser);
            }

            // Drops any entries keyed by the failed browser so they do not outlive it.
            RemoveMainBrowserState(rightBrowser);
            AppendLog("ERROR", "[MAIN] 오른쪽 메인 화면을 열지 못했습니다. " + exception.Message, Brushes.IndianRed);
        }

        UpdateSplitViewButtonState();
    }

    /// <summary>
    /// The right pane opens at the primary browser's current address, normalized by
    /// NormalizeRecentBrowserAddress. If the primary is null or disposed, or the normalized address
    /// is empty or whitespace, startupAddress is used instead.
    /// </summary>
    private string ResolveRightMainBrowserAddress(MainBrowserWorkspace workspace)
    {
        GarvaRo.Browser.WebViewBrowser? primaryBrowser = workspace.PrimaryBrowser;
        if (primaryBrowser != null && !primaryBrowser.IsDisposed)
        {
            string address = NormalizeRecentBrowserAddress(primaryBrowser.Address);
            if (!string.IsNullOrWhiteSpace(address))
            {
                return address;
            }
        }

        return startupAddress;
    }

    /// <summary>
    /// Returns to single view. It is a no-op when there is no secondary browser. The workspace
    /// closes the browser first, and its per-browser entries are removed afterwards.
    /// </summary>
    private void CloseRightMainBrowser(MainBrowserWorkspace workspace)
    {
        GarvaRo.Browser.WebViewBrowser? rightBrowser = workspace.SecondaryBrowser;
        if (rightBrowser == null)
        {
            return;
        }

        // If the find panel is searching the browser that is about to close, the panel is closed
        // first so the find session is not left on a closed browser. A search running against the
        // primary browser is left alone.
        if (ReferenceEquals(workspace.ActiveBrowser, rightBrowser) &&
            BrowserFindPanel.Visibility == Visibility.Visible)
        {
            CloseBrowserFindPanel(true);
        }

        workspace.CloseSecondaryBrowser();
        RemoveMainBrowserState(rightBrowser);
        AppendLog("INFO", "[MAIN] 오른쪽 메인 화면을 닫고 단일 화면으로 돌아왔습니다.", Brushes.LightGreen);
        UpdateSplitViewButtonState();
    }

    /// <summary>
    /// Clears every per-browser record this class keeps for the target: its UI state, page title
    /// and pending scroll position. Call it for each browser that leaves the workspace, or these
    /// collections keep entries for a browser that is gone.
    /// </summary>
    private void RemoveMainBrowserState(GarvaRo.Browser.WebViewBrowser targetBrowser)
    {
        RemoveMainBrowserUiState(targetBrowser);
        browserPageTitles.Remove(targetBrowser);
        pendingBrowserScrollPositions.Remove(targetBrowser);

        // The QR scan source is cleared only when it is this browser, so a scan started from the
        // other pane keeps its source.
        if (ReferenceEquals(qrScanSourceBrowser, targetBrowser))
        {
            qrScanSourceBrowser = null;
        }
    }

    private void MainBrowserWorkspace_SplitStateChanged(object? sender, EventArgs e)
    {
        UpdateSplitViewButtonState();
    }

    /// <summary>
    /// Only the colours depend on split state; the tooltip text is the same in both states. A new
    /// brush is created for each split-dependent colour on every call.
    /// </summary>
    private void UpdateSplitViewButtonState()
    {
        // The comparison with true makes a missing workspace count as not split.
        bool isSplit = mainBrowserWorkspace?.IsSplit == true;
        SplitViewButton.ToolTip = "화면 2분할 (F8)";
        SplitViewButton.Background = isSplit
            ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(215, 232, 255))
            : Brushes.Transparent;
        SplitViewButton.Foreground = isSplit
            ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 76, 129))
            : new SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 34, 34));
    }

    /// <summary>
    /// Tears down the workspace and every browser it holds. After this runs, the split button is
    /// disabled and both fields are null, so ToggleMainBrowserSplit and the getters below treat the
    /// window as having no main browser.
    /// </summary>
    private void DisposeMainBrowserWorkspace()
    {
        MainBrowserWorkspace? workspace = mainBrowserWorkspace;
        if (workspace == null)
        {
            return;
        }

        // The list of open browsers is copied before Dispose, so the cleanup loop below does not
        // depend on what the workspace reports once it is disposed.
        GarvaRo.Browser.WebViewBrowser[] openBrowsers = workspace.OpenBrowsers.ToArray();
        // The handlers are unsubscribed before Dispose, so any event the workspace raises while
        // disposing never reaches this window.
        workspace.ActiveBrowserChanged -= MainBrowserWorkspace_ActiveBrowserChanged;
        workspace.ActiveBrowserRefreshRequested -= MainBrowserWorkspace_ActiveBrowserRefreshRequested;
        workspace.SplitStateChanged -= MainBrowserWorkspace_SplitStateChanged;
        workspace.Dispose();

        foreach (GarvaRo.Browser.WebViewBrowser openBrowser in openBrowsers)
        {
            RemoveMainBrowserState(openBrowser);
        }

        BrowserHost.Children.Remove(workspace);
        mainBrowserWorkspace = null;
        // The null-forgiving assignment clears the field; GetActiveMainBrowser and
        // GetOpenMainBrowsers test it for null before using it.
        browser = null!;
        SplitViewButton.IsEnabled = false;
        UpdateSplitViewButtonState();
    }

    /// <summary>
    /// Closes and disposes a browser that never got into the workspace. An already disposed browser
    /// is skipped. Closing and disposing sit in separate try blocks, so a failed close still lets
    /// Dispose run. Exceptions from either step are swallowed, so cleanup on an error path cannot
    /// throw again.
    /// </summary>
    private static void CloseAndDisposeDetachedMainBrowser(GarvaRo.Browser.WebViewBrowser targetBrowser)
    {
        if (targetBrowser.IsDisposed)
        {
            return;
        }

        try
        {
            targetBrowser.GetBrowserHost().CloseBrowser(true);
        }
        catch
        {
        }

        try
        {
            targetBrowser.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Prefers the workspace's active browser when it is not disposed. Otherwise it falls back to
    /// the browser field, and returns null if that is also null or disposed.
    /// </summary>
    private GarvaRo.Browser.WebViewBrowser? GetActiveMainBrowser()
    {
        GarvaRo.Browser.WebViewBrowser? activeBrowser = mainBrowserWorkspace?.ActiveBrowser;
        if (activeBrowser != null && !activeBrowser.IsDisposed)
        {
            return activeBrowser;
        }

        if (browser == null || browser.IsDisposed)
        {
            return null;
        }

        return browser;
    }

    /// <summary>
    /// Returns the workspace's browsers that are neither null nor disposed. For example, a disposed
    /// primary and a live secondary give only the secondary. If there is no workspace or nothing is
    /// left after filtering, it falls back to the single browser field, or to an empty array.
    /// </summary>
    private IReadOnlyList<GarvaRo.Browser.WebViewBrowser> GetOpenMainBrowsers()
    {
        GarvaRo.Browser.WebViewBrowser[]? openBrowsers = mainBrowserWorkspace?.OpenBrowsers
            .Where(targetBrowser => targetBrowser != null && !targetBrowser.IsDisposed)
            .ToArray();

        // The property pattern rejects both a null array (no workspace) and an empty one.
        if (openBrowsers is { Length: > 0 })
        {
            return openBrowsers;
        }

        return browser == null || browser.IsDisposed
            ? Array.Empty<GarvaRo.Browser.WebViewBrowser>()
            : new[] { browser };
    }

    /// <summary>
    /// A browser counts as main if the workspace holds it, if it is the browser field, or if it has
    /// a UI state entry. Because of the last test, a browser can still count as main after leaving
    /// the workspace, until RemoveMainBrowserUiState runs for it.
    /// </summary>
    private bool IsMainBrowser(GarvaRo.Browser.WebViewBrowser? targetBrowser)
    {
        if (targetBrowser == null)
        {
            return false;
        }

        return mainBrowserWorkspace?.ContainsBrowser(targetBrowser) == true ||
               ReferenceEquals(targetBrowser, browser) ||
               mainBrowserUiStates.ContainsKey(targetBrowser);
    }

    private void RegisterMainBrowserUiState(GarvaRo.Browser.WebViewBrowser targetBrowser)
    {
        GetOrCreateMainBrowserUiState(targetBrowser);
    }

    /// <summary>
    /// Creates state lazily. A new entry takes a snapshot of the browser's address (null becomes
    /// empty) and its back and forward flags. An existing entry is returned unchanged, so callers
    /// must refresh its fields themselves, as RefreshActiveMainBrowserUiAsync does.
    /// </summary>
    private MainBrowserUiState GetOrCreateMainBrowserUiState(GarvaRo.Browser.WebViewBrowser targetBrowser)
    {
        if (mainBrowserUiStates.TryGetValue(targetBrowser, out MainBrowserUiState? state))
        {
            return state;
        }

        state = new MainBrowserUiState
        {
            Address = targetBrowser.Address ?? string.Empty,
            CanGoBack = targetBrowser.CanGoBack,
            CanGoForward = targetBrowser.CanGoForward
        };
        mainBrowserUiStates[targetBrowser] = state;
        return state;
    }

    private void RemoveMainBrowserUiState(GarvaRo.Browser.WebViewBrowser targetBrowser)
    {
        mainBrowserUiStates.Remove(targetBrowser);
    }

    /// <summary>
    /// Any find in progress is stopped before the refresh, because its results belong to the
    /// previously active browser.
    /// </summary>
    private async void MainBrowserWorkspace_ActiveBrowserChanged(object? sender, EventArgs e)
    {
        StopBrowserFinding(true);
        await RefreshActiveMainBrowserUiAsync();
    }

    /// <summary>
    /// Same refresh as a switch of active browser, but the current find session is kept.
    /// </summary>
    private async void MainBrowserWorkspace_ActiveBrowserRefreshRequested(object? sender, EventArgs e)
    {
        await RefreshActiveMainBrowserUiAsync();
    }

    /// <summary>
    /// Captures the active browser, then applies toolbar state on the dispatcher only if that
    /// browser is still active at that moment. If the active browser changed in between, nothing is
    /// applied and appliedActiveBrowser stays false, so a stale refresh is dropped. The security
    /// indicator check is skipped in that case too.
    /// </summary>
    private async Task RefreshActiveMainBrowserUiAsync()
    {
        GarvaRo.Browser.WebViewBrowser? targetBrowser = GetActiveMainBrowser();
        bool appliedActiveBrowser = false;

        await Dispatcher.InvokeAsync(() =>
        {
            if (!ReferenceEquals(targetBrowser, GetActiveMainBrowser()))
            {
                return;
            }

            appliedActiveBrowser = true;

            // With no usable browser, all navigation buttons are disabled, loading is cleared and
            // the title is reset.
            if (targetBrowser == null || targetBrowser.IsDisposed)
            {
                isMainBrowserLoading = false;
                BackButton.IsEnabled = false;
                ForwardButton.IsEnabled = false;
                HomeButton.IsEnabled = false;
                ReloadButton.IsEnabled = false;
                ApplyWindowTitle(null);
                return;
            }

            MainBrowserUiState state = GetOrCreateMainBrowserUiState(targetBrowser);
            state.CanGoBack = targetBrowser.CanGoBack;
            state.CanGoForward = targetBrowser.CanGoForward;

            string displayAddress = ResolveMainBrowserDisplayAddress(targetBrowser, state);
            // The address bar's enabled state acts as a master switch. For example, with
            // AddressBar disabled and state.CanGoBack true, BackButton stays disabled and
            // isMainBrowserLoading is false.
            bool canUseNavigationControls = AddressBar.IsEnabled;

            SetAddressBarText(displayAddress);
            BackButton.IsEnabled = canUseNavigationControls && state.CanGoBack;
            ForwardButton.IsEnabled = canUseNavigationControls && state.CanGoForward;
            HomeButton.IsEnabled = canUseNavigationControls;
            ReloadButton.IsEnabled = canUseNavigationControls;
            // The reload button doubles as a stop button while the page loads, switching both its
            // Tag and its tooltip.
            ReloadButton.Tag = state.IsLoading ? "Stop" : "Reload";
            ReloadButton.ToolTip = state.IsLoading ? "중지" : "새로고침";
            isMainBrowserLoading = canUseNavigationControls && state.IsLoading;
            UpdateAddressBarEditLock();

            // The progress animation restarts for this browser: the version is bumped, the timer
            // is stopped, and the value is reset to 0.12 while loading or 0 otherwise. The timer
            // is started again only while loading.
            addressLoadingProgressVersion++;
            addressLoadingProgressTimer.Stop();
            addressLoadingProgressValue = state.IsLoading ? 0.12 : 0;

            UpdateAddressLoadingProgressVisual(state.IsLoading);
            if (state.IsLoading)
            {
                addressLoadingProgressTimer.Start();
            }

            SetAddressSecurityIndicatorState(state.SecurityIndicator);
            RefreshBookmarkButtonState(displayAddress);
            UpdateBookmarkActionButtonText(displayAddress);
            ApplyWindowTitle(targetBrowser);
            // Find results from the previous browser are cleared. If the panel is open with
            // non-blank text, a fresh search starts in this browser (findNext false).
            ResetBrowserFindResultState();

            if (BrowserFindPanel.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(BrowserFindTextBox.Text))
            {
                BeginBrowserFind(forward: true, findNext: false);
            }
        });

        // The security indicator is checked after the dispatcher block, and only if this browser
        // is still active. This keeps a slow check for a browser that is no longer active from
        // overwriting the indicator.
        if (appliedActiveBrowser && targetBrowser != null && !targetBrowser.IsDisposed && ReferenceEquals(targetBrowser, GetActiveMainBrowser()))
        {
            await RefreshAddressSecurityIndicatorAsync(targetBrowser);
        }
    }

    /// <summary>
    /// Updates the cached address only when the browser reports a non-blank one, so a blank report
    /// keeps the last known address. If the address equals InvalidAddressPageUrl, ignoring case, it
    /// returns state.PendingInvalidAddressInput instead of that page's URL.
    /// </summary>
    private static string ResolveMainBrowserDisplayAddress(GarvaRo.Browser.WebViewBrowser targetBrowser, MainBrowserUiState state)
    {
        if (!string.IsNullOrWhiteSpace(targetBrowser.Address))
        {
            state.Address = targetBrowser.Address;
        }

        if (!string.Equals(state.Address, InvalidAddressPageUrl, StringComparison.OrdinalIgnoreCase))
        {
            return state.Address;
        }

        return state.PendingInvalidAddressInput;
    }


    /// <summary>
    /// Waits for a JavaScript context and returns silently if none arrives. The injected script
    /// sets a window flag, so injecting it again into the same document does nothing. It extends
    /// any existing window.appCall rather than replacing it. Every registered method posts an
    /// app-bridge-call message with method, payload and a timestamp, and throws inside the page if
    /// window.__garvaroPostMessage is missing. Both standby spellings post the same method name.
    /// Finally it fires a garvaro-app-bridge-ready event that lists the methods.
    /// </summary>
    private static async Task InjectAppBridgeAsync(GarvaRo.Browser.WebViewBrowser targetBrowser)
    {
        if (!await WaitForJavascriptContextAsync(targetBrowser))
        {
            return;
        }

        // The method names are serialized to JSON so they drop into the script as a JavaScript
        // array literal.
        string definedMethodsJson = JsonSerializer.Serialize(DefinedAppBridgeMethods);
        // The $$ raw string keeps single braces literal JavaScript; only double-brace holes are
        // interpolated.
        string script = $$"""
(() => {
  if (window.__garvaroAppBridgeInstalled) {
    return;
  }
  window.__garvaroAppBridgeInstalled = true;

  const definedMethods = {{definedMethodsJson}};
  const appCall = window.appCall || {};
  const originalWindowPrint = typeof window.print === 'function'
    ? window.print.bind(window)
    : null;
  const postBridgeMessage = (method, payload = null) => {
    if (typeof window.__garvaroPostMessage !== 'function') {
      throw new Error('GarvaRo bridge is unavailable.');
    }

    window.__garvaroPostMessage({
      type: 'app-bridge-call',
      method,
      payload,
      requestedAt: new Date().toISOString()
    });

    return true;
  };

  const registerMethod = (name, handler) => {
    appCall[name] = handler;
  };

  appCall.invoke = (method, payload = null) => postBridgeMessage(method, payload);
  appCall.postMessage = (method, payload = null) => postBridgeMessage(method, payload);
  registerMethod('setAnchor', () => postBridgeMessage('setAnchor'));
  registerMethod('setSetting', () => postBridgeMessage('setSetting'));
  registerMethod('getClientUuid', () => postBridgeMessage('getClientUuid'));
  registerMethod('vKeyboard', () => postBridgeMessage('vKeyboard'));
  registerMethod('qrScan', () => postBridgeMessage('qrScan'));
  registerMethod('pdfViewer', (URL = '') => postBridgeMessage('pdfViewer', { URL }));
  registerMethod('barcodePrint', (PRINT_NAME = '', TEMPLATE_CODE = '', DATA = null) => postBridgeMessage('barcodePrint', { PRINT_NAME, TEMPLATE_CODE, DATA }));
  registerMethod('autonicsLaserStandby', (SERIAL_HEAD, START_NO, DIGITS, CREATE_COUNT = 1, OBJ_NAME = '', FILE_NAME = '') => postBridgeMessage('autonicsLaserStandby', { SERIAL_HEAD, START_NO, DIGITS, CREATE_COUNT, OBJ_NAME, FILE_NAME }));
  registerMethod('autonicsLaserStandBy', (SERIAL_HEAD, START_NO, DIGITS, CREATE_COUNT = 1, OBJ_NAME = '', FILE_NAME = '') => postBridgeMessage('autonicsLaserStandby', { SERIAL_HEAD, START_NO, DIGITS, CREATE_COUNT, OBJ_NAME, FILE_NAME }));
  registerMethod('autonicsLaserReady', (MARKING_MODE = 'manual') => postBridgeMessage('autonicsLaserReady', { MARKING_MODE }));
  registerMethod('autonicsLaserStart', () => postBridgeMessage('autonicsLaserStart'));
  registerMethod('autonicsLaserStop', () => postBridgeMessage('autonicsLaserStop'));
  registerMethod('laserConn', () => postBridgeMessage('laserConn'));
  registerMethod('laserData', (VALUE = '', OBJECT_NAME = '') => postBridgeMessage('laserData', { VALUE, OBJECT_NAME }));
  registerMethod('laserDis', () => postBridgeMessage('laserDis'));
  registerMethod('dataMeasurement', (MachineNumber, MachineRecodeType, LOT, factoryValue) => postBridgeMessage('dataMeasurement', { MachineNumber, MachineRecodeType, LOT, factoryValue }));
  registerMethod('scrapKeithleyStart', (MachineNumber, MachineRecodeType, ProdecutLot, objIdx, menuProcessIdx) => postBridgeMessage('scrapKeithleyStart', { MachineNumber, MachineRecodeType, ProdecutLot, objIdx, menuProcessIdx }));
  registerMethod('scrapKeithleyStop', (MachineNumber) => postBridgeMessage('scrapKeithleyStop', { MachineNumber }));
  registerMethod('resetCount', () => postBridgeMessage('resetCount'));
  registerMethod('startCount', () => postBridgeMessage('startCount'));
  registerMethod('bridgeTest', (payload = null) => postBridgeMessage('bridgeTest', payload));
  appCall.listMethods = () => ['invoke', 'postMessage', ...definedMethods];

  if (typeof originalWindowPrint === 'function') {
    window.print = () => originalWindowPrint();
  }

  window.appCall = appCall;
  globalThis.appCall = appCall;
  window.dispatchEvent(new CustomEvent('garvaro-app-bridge-ready', {
    detail: {
      methods: appCall.listMethods()
    }
  }));
})();
""";

        // Any script error is swallowed, so a page without the bridge still browses normally.
        try
        {
            await targetBrowser.EvaluateScriptAsync(script);
        }
        catch
        {
            // Bridge injection is optional for browsing.
        }
    }

    /// <summary>
    /// The script normalizes the autofill lock flag to a strict boolean on every injection, then
    /// installs its capture-phase listeners only once per document. Submit events, clicks on
    /// submit-like elements and Enter in inputs post a login-submit message, but only when both
    /// username and password are non-empty; the same host, username and password within 2000 ms is
    /// suppressed. Focus and pointer-over post login-focus with an empty password, at most once per
    /// 800 ms, and allowAutofill is false once a fill has set the lock.
    /// </summary>
    private static async Task InjectLoginSubmitObserverAsync(GarvaRo.Browser.WebViewBrowser targetBrowser)
    {
        if (!await WaitForJavascriptContextAsync(targetBrowser))
        {
            return;
        }

        // The username candidate is the highest-scoring text-like input: same form as the password
        // +20, name, id, placeholder or autocomplete containing username or email +20, matching
        // user, id, login, account or member +10, placed before the password +5, rendered +2. For
        // example, a visible input named userid in the password's form, placed before it, scores
        // 20+10+5+2 = 37.
        const string script = """
(() => {
  window.__garvaroCredentialAutofillLocked = window.__garvaroCredentialAutofillLocked === true;
  if (window.__garvaroLoginSubmitHookInstalled) {
    return;
  }
  window.__garvaroLoginSubmitHookInstalled = true;

  const findLoginSnapshot = (root) => {
    const inputs = Array.from((root || document).querySelectorAll('input'))
      .filter(input => !input.disabled && !input.readOnly);
    const password = inputs.find(input => (input.type || '').toLowerCase() === 'password');
    if (!password) {
      return null;
    }

    const textLikes = inputs.filter(input => {
      const type = (input.type || '').toLowerCase();
      return input !== password && ['text', 'email', 'tel', 'search', 'number', 'url', ''].includes(type);
    });

    const score = (input) => {
      const meta = [input.name, input.id, input.placeholder, input.autocomplete].filter(Boolean).join(' ').toLowerCase();
      let value = 0;
      if (input.form && password.form && input.form === password.form) value += 20;
      if (meta.includes('username') || meta.includes('email')) value += 20;
      if (/user|id|login|account|member/.test(meta)) value += 10;
      const relation = input.compareDocumentPosition(password);
      if ((relation & Node.DOCUMENT_POSITION_FOLLOWING) !== 0) value += 5;
      if (input.offsetParent !== null) value += 2;
      return value;
    };

    const username = textLikes.sort((left, right) => score(right) - score(left))[0] || null;
    return {
      host: location.host,
      username: username ? (username.value || '') : '',
      password: password.value || ''
    };
  };

  let lastSubmitKey = '';
  let lastSubmitAt = 0;
  let lastFocusAt = 0;

  const postSubmitMessage = (root) => {
    const payload = findLoginSnapshot(root);
    if (!payload || !payload.username || !payload.password) {
      return;
    }

    const now = Date.now();
    const key = `${payload.host}|${payload.username}|${payload.password}`;
    if (lastSubmitKey === key && now - lastSubmitAt < 2000) {
      return;
    }

    lastSubmitKey = key;
    lastSubmitAt = now;
    window.__garvaroPostMessage({
      type: 'login-submit',
      host: payload.host,
      username: payload.username,
      password: payload.password
    });
  };

  const postFocusMessage = (target) => {
    const input = target instanceof HTMLInputElement ? target : null;
    if (!input) {
      return;
    }

    const type = (input.type || '').toLowerCase();
    if (!['text', 'email', 'tel', 'search', 'number', 'url', '', 'password'].includes(type)) {
      return;
    }

    const payload = findLoginSnapshot(input.form || input.closest('form') || document);
    if (!payload) {
      return;
    }

    const now = Date.now();
    if (now - lastFocusAt < 800) {
      return;
    }

    lastFocusAt = now;
    window.__garvaroPostMessage({
      type: 'login-focus',
      host: payload.host,
      username: payload.username,
      password: '',
      explicitSelection: false,
      allowAutofill: !window.__garvaroCredentialAutofillLocked
    });
  };

  const isSubmitLike = (element) => {
    if (!(element instanceof HTMLElement)) {
      return false;
    }

    const candidate = element.closest('button, input[type=submit], input[type=button], a, [role=button]');
    if (!candidate) {
      return false;
    }

    if (candidate instanceof HTMLInputElement && (candidate.type || '').toLowerCase() === 'submit') {
      return true;
    }

    if (candidate instanceof HTMLButtonElement && (candidate.type || 'submit').toLowerCase() === 'submit') {
      return true;
    }

    const text = [
      candidate.innerText,
      candidate.textContent,
      candidate.getAttribute('value'),
      candidate.getAttribute('aria-label'),
      candidate.getAttribute('title'),
      candidate.getAttribute('name'),
      candidate.getAttribute('id')
    ]
      .filter(Boolean)
      .join(' ')
      .toLowerCase();

    return /login|log in|sign in|signin|submit|continue|next|확인|접속|로그인/.test(text);
  };

  document.addEventListener('submit', event => {
    postSubmitMessage(event.target);
  }, true);

  document.addEventListener('click', event => {
    if (!isSubmitLike(event.target)) {
      return;
    }

    const target = event.target instanceof HTMLElement ? event.target : null;
    const scope = target ? (target.closest('form') || document) : document;
    setTimeout(() => postSubmitMessage(scope), 0);
  }, true);

  document.addEventListener('keydown', event => {
    if (event.key !== 'Enter') {
      return;
    }

    const input = event.target instanceof HTMLInputElement ? event.target : null;
    if (!input) {
      return;
    }

    const scope = input.form || input.closest('form') || document;
    setTimeout(() => postSubmitMessage(scope), 0);
  }, true);

  document.addEventListener('focusin', event => {
    postFocusMessage(event.target);
  }, true);

  document.addEventListener('pointerover', event => {
    postFocusMessage(event.target);
  }, true);
})();
""";

        // Any script error is swallowed, so login capture failing does not affect browsing.
        try
        {
            await targetBrowser.EvaluateScriptAsync(script);
        }
        catch
        {
            // Login capture is optional for normal browsing.
        }
    }

    /// <summary>
    /// Returns a failure result instead of throwing when the context is not ready or evaluation
    /// fails. The credentials and the flag are JSON-serialized so they embed as escaped JavaScript
    /// literals. Username and password inputs are picked with the same scoring as the login
    /// observer. Each filled input gets bubbling input and change events so listeners on the page
    /// see the new value. Any fill sets the autofill lock. Success is reported even when nothing
    /// was filled.
    /// </summary>
    private static async Task<ScriptOperationResult> FillCredentialsIntoPageAsync(GarvaRo.Browser.WebViewBrowser targetBrowser, SavedCredential credential, bool onlyFillEmptyInputs)
    {
        if (!await WaitForJavascriptContextAsync(targetBrowser))
        {
            return new ScriptOperationResult(false, "Javascript context is not ready for this page.");
        }

        string usernameLiteral = JsonSerializer.Serialize(credential.Username);
        string passwordLiteral = JsonSerializer.Serialize(credential.Password);
        string onlyFillEmptyInputsLiteral = JsonSerializer.Serialize(onlyFillEmptyInputs);

        // With onlyFillEmptyInputs, an input holding a different non-blank value is left as is,
        // while one already holding the same value is written again. An empty credential value is
        // never written.
        string script = $$"""
(() => {
  const usernameValue = {{usernameLiteral}};
  const passwordValue = {{passwordLiteral}};
  const onlyFillEmptyInputs = {{onlyFillEmptyInputsLiteral}};
  const inputs = Array.from(document.querySelectorAll('input'))
    .filter(input => !input.disabled && !input.readOnly);
  const password = inputs.find(input => (input.type || '').toLowerCase() === 'password');
  if (!password) {
    return JSON.stringify({ success: false, error: 'Password input not found on this page.' });
  }

  const textLikes = inputs.filter(input => {
    const type = (input.type || '').toLowerCase();
    return input !== password && ['text', 'email', 'tel', 'search', 'number', 'url', ''].includes(type);
  });

  const score = (input) => {
    const meta = [input.name, input.id, input.placeholder, input.autocomplete].filter(Boolean).join(' ').toLowerCase();
    let value = 0;
    if (input.form && password.form && input.form === password.form) value += 20;
    if (meta.includes('username') || meta.includes('email')) value += 20;
    if (/user|id|login|account|member/.test(meta)) value += 10;
    const relation = input.compareDocumentPosition(password);
    if ((relation & Node.DOCUMENT_POSITION_FOLLOWING) !== 0) value += 5;
    if (input.offsetParent !== null) value += 2;
    return value;
  };

  const username = textLikes.sort((left, right) => score(right) - score(left))[0] || null;
  let filledAny = false;
  const setValue = (input, value) => {
    if (!input || !value) {
      return;
    }

    const currentValue = (input.value || '').trim();
    if (onlyFillEmptyInputs && currentValue.length > 0 && currentValue !== value) {
      return;
    }

    input.focus();
    input.value = value;
    input.dispatchEvent(new Event('input', { bubbles: true }));
    input.dispatchEvent(new Event('change', { bubbles: true }));
    filledAny = true;
  };

  setValue(username, usernameValue);
  setValue(password, passwordValue);
  if (filledAny) {
    window.__garvaroCredentialAutofillLocked = true;
  }

  return JSON.stringify({ success: true, error: null });
})();
""";

        try
        {
            BrowserInterop.JavascriptResponse response = await targetBrowser.EvaluateScriptAsync(script);
            return ParseScriptOperationResult(response, "로그인 폼을 자동 입력하지 못했습니다.");
        }
        catch (Exception exception)
        {
            return new ScriptOperationResult(false, exception.Message);
        }
    }


    /// <summary>
    /// Polls up to JavascriptContextRetryCount times, checking on the browser's dispatcher whether
    /// the main frame can run scripts. It returns false as soon as the browser is disposed, or
    /// after every attempt fails. A delay follows each failed attempt, the last one included; with
    /// a count of 3, that means up to 3 checks and 3 delays.
    /// </summary>
    private static async Task<bool> WaitForJavascriptContextAsync(GarvaRo.Browser.WebViewBrowser targetBrowser)
    {
        for (int attempt = 0; attempt < JavascriptContextRetryCount; attempt++)
        {
            if (targetBrowser.IsDisposed)
            {
                return false;
            }

            bool canExecute = await targetBrowser.Dispatcher.InvokeAsync(() => !targetBrowser.IsDisposed && targetBrowser.CanExecuteJavascriptInMainFrame);

            if (canExecute)
            {
                return true;
            }

            await Task.Delay(JavascriptContextRetryDelayMilliseconds);
        }

        return false;
    }

    /// <summary>
    /// Treats an unsuccessful response, or a result that is not a non-blank string, as failure,
    /// using the response message or else the fallback. Otherwise it deserializes the JSON with
    /// JsonOptions; a JSON null gives a failure with the fallback message. Malformed JSON throws
    /// JsonException, which FillCredentialsIntoPageAsync catches.
    /// </summary>
    private static ScriptOperationResult ParseScriptOperationResult(BrowserInterop.JavascriptResponse response, string fallbackMessage)
    {
        if (!response.Success || response.Result is not string resultJson || string.IsNullOrWhiteSpace(resultJson))
        {
            return new ScriptOperationResult(false, response.Message ?? fallbackMessage);
        }

        return JsonSerializer.Deserialize<ScriptOperationResult>(resultJson, JsonOptions) ?? new ScriptOperationResult(false, fallbackMessage);
    }

    /// <summary>
    /// A blank payload logs as the word null. A payload longer than 240 characters keeps its first
    /// 240 plus an ellipsis, so a 300-character payload logs as 243 characters.
    /// </summary>
    private static string FormatBridgePayloadForLog(string payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return "null";
        }

        return payloadJson.Length > 240
            ? payloadJson.Substring(0, 240) + "..."
            : payloadJson;
    }

    /// <summary>
    /// Maps the short laser names and both standby spellings onto the canonical constants.
    /// Comparison is ordinal and so case-sensitive: laserStart matches, LaserStart does not. Any
    /// other input, blank included, returns false with an empty output.
    /// </summary>
    private static bool TryNormalizeLaserBridgeMethod(string method, out string normalizedMethod)
    {
        normalizedMethod = string.Empty;
        if (string.IsNullOrWhiteSpace(method))
        {
            return false;
        }

        if (string.Equals(method, "laserStandby", StringComparison.Ordinal) ||
            string.Equals(method, "laserStandBy", StringComparison.Ordinal) ||
            string.Equals(method, AutonicsLaserStandbyBridgeMethodName, StringComparison.Ordinal) ||
            string.Equals(method, AutonicsLaserStandByBridgeMethodAlias, StringComparison.Ordinal))
        {
            normalizedMethod = AutonicsLaserStandbyBridgeMethodName;
            return true;
        }

        if (string.Equals(method, "laserReady", StringComparison.Ordinal) ||
            string.Equals(method, AutonicsLaserReadyBridgeMethodName, StringComparison.Ordinal))
        {
            normalizedMethod = AutonicsLaserReadyBridgeMethodName;
            return true;
        }

        if (string.Equals(method, "laserStart", StringComparison.Ordinal) ||
            string.Equals(method, AutonicsLaserStartBridgeMethodName, StringComparison.Ordinal))
        {
            normalizedMethod = AutonicsLaserStartBridgeMethodName;
            return true;
        }

        if (string.Equals(method, "laserStop", StringComparison.Ordinal) ||
            string.Equals(method, AutonicsLaserStopBridgeMethodName, StringComparison.Ordinal))
        {
            normalizedMethod = AutonicsLaserStopBridgeMethodName;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds the popup handler: CreatePopupBrowser creates each popup's browser, ShowPopupWindow
    /// runs when the popup is created and DestroyPopupWindow runs when it is destroyed.
    /// </summary>
    private ILifeSpanHandler CreatePopupLifeSpanHandler()
    {
        return LifeSpanHandler.Create(CreatePopupBrowser)
            .OnPopupCreated(ShowPopupWindow)
            .OnPopupDestroyed(DestroyPopupWindow)
            .Build();
    }

    /// <summary>
    /// Certificate errors from page requests are routed to HandleBrowserCertificateError.
    /// </summary>
    private IRequestHandler CreateRequestHandler()
    {
        return new BrowserRequestHandler(HandleBrowserCertificateError);
    }
}
