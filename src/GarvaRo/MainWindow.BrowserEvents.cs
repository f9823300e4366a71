/*
 * Handles the embedded browsers' events for the main window, together with the bookmark and
 * recent-address helpers, the delivery of bridge results back into pages, and the find-in-page
 * panel. WireBrowserEvents subscribes each browser with a source tag, and browsers whose tag
 * starts with "MAIN" also get a per-browser UI state record. The handlers write that record first
 * and then marshal toolbar updates to the dispatcher, where they apply them only if the browser is
 * still the active main browser. When a page finishes loading, scripts are injected in sequence,
 * and JSON messages posted back by pages are routed by their "type" field. The find methods share
 * browserFindMatchCount and browserFindActiveMatchOrdinal, which drive the "n/m" text and the
 * enabled state of the buttons.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using GarvaRo.Browser;
using GarvaRo.BrowserInterop;
using Ralmenix.Shared;

namespace GarvaRo;

public partial class MainWindow
{
    /// <summary>
    /// Returns null when there is no active main browser or when its address does not normalize to
    /// an absolute http or https address. Otherwise the entry pairs that normalized address with
    /// the stored page title, or with a fallback title when no usable page title is stored.
    /// </summary>
    private async Task<BookmarkEntry?> TryBuildCurrentBookmarkEntryAsync()
    {
        var targetBrowser = GetActiveMainBrowser();
        if (targetBrowser is null)
        {
            return null;
        }

        var address = NormalizeBookmarkAddress(await GetBrowserAddressAsync(targetBrowser));
        if (string.IsNullOrWhiteSpace(address))
        {
            return null;
        }

        var title = ResolveBookmarkTitle(GetStoredBrowserPageTitle(targetBrowser), address);
        return new BookmarkEntry(title, address);
    }

    /// <summary>
    /// Bookmarks reuse the recent-address normalization, so the same page gives identical strings
    /// in both lists and lookups compare like with like.
    /// </summary>
    private static string? NormalizeBookmarkAddress(string? address)
    {
        return NormalizeRecentBrowserAddress(address);
    }

    /// <summary>
    /// The fallback order is the normalized page title, then the host of an absolute address, then
    /// the raw address. An address that parses but has an empty host keeps the full address as its
    /// title.
    /// </summary>
    private static string ResolveBookmarkTitle(string? pageTitle, string address)
    {
        var normalizedPageTitle = NormalizeBrowserPageTitle(pageTitle);
        if (!string.IsNullOrWhiteSpace(normalizedPageTitle))
        {
            return normalizedPageTitle;
        }

        if (Uri.TryCreate(address, UriKind.Absolute, out var uri))
        {
            return string.IsNullOrWhiteSpace(uri.Host) ? address : uri.Host;
        }

        return address;
    }

    /// <summary>
    /// Only the argument is normalized here, so a stored bookmark Url matches only if it was saved
    /// in normalized form; the comparison ignores case.
    /// </summary>
    private GarvaRoBookmark? FindBookmarkByAddress(string? address)
    {
        var normalizedAddress = NormalizeBookmarkAddress(address);
        if (string.IsNullOrWhiteSpace(normalizedAddress))
        {
            return null;
        }

        return garvaroBookmarks.FirstOrDefault(bookmark =>
            string.Equals(bookmark.Url, normalizedAddress, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Writes an empty string to the persisted recent-URL setting; the in-memory
    /// sessionRecentAddresses list is left unchanged.
    /// </summary>
    private void ClearStoredRecentBrowserAddress()
    {
        SaveWorksShellConfig(MainWindowRecentUrlConfigKey, string.Empty);
    }

    /// <summary>
    /// Keeps a most-recent-first list with no case-insensitive duplicates, capped at
    /// MaxRecentAddressEntries. For example, with a cap of 3, [A,B,C] plus B becomes [B,A,C], and
    /// then adding D gives [D,B,A,C], which is trimmed to [D,B,A]. Blank or non-http(s) input is
    /// ignored.
    /// </summary>
    private void RememberRecentBrowserAddress(string? address)
    {
        var normalizedAddress = NormalizeRecentBrowserAddress(address);
        if (string.IsNullOrWhiteSpace(normalizedAddress))
        {
            return;
        }

        sessionRecentAddresses.RemoveAll(existingAddress =>
            string.Equals(existingAddress, normalizedAddress, StringComparison.OrdinalIgnoreCase));
        sessionRecentAddresses.Insert(0, normalizedAddress);

        if (sessionRecentAddresses.Count > MaxRecentAddressEntries)
        {
            sessionRecentAddresses.RemoveRange(MaxRecentAddressEntries, sessionRecentAddresses.Count - MaxRecentAddressEntries);
        }

        // Suggestions are rebuilt only while the user is in the address bar, so an open dropdown
        // reflects the new order immediately.
        if (AddressBar.IsKeyboardFocusWithin)
        {
            RefreshAddressSuggestions(AddressBar.Text);
        }
    }

    /// <summary>
    /// Rejects the internal invalid-address page, text that is not an absolute URI, and every
    /// scheme other than http and https, returning null for each. Uri.ToString gives the canonical
    /// form, so a bare host with no path gains a trailing slash and two spellings of the same
    /// address compare equal.
    /// </summary>
    private static string? NormalizeRecentBrowserAddress(string? address)
    {
        var normalized = (address ?? string.Empty).Trim();
        if (string.Equals(normalized, InvalidAddressPageUrl, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
        {
            return null;
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return uri.ToString();
    }

    /// <summary>
    /// Sets the suppress flag for the duration of a programmatic change so that text-change
    /// handling checking it does not treat the change as typing. The finally block clears the flag
    /// even if setting the text throws, and the caret moves to the end of the new text.
    /// </summary>
    private void SetAddressBarText(string? value)
    {
        suppressAddressBarTextChanged = true;
        try
        {
            showAddressSuggestionsOnNextFocus = false;
            CloseAddressSuggestions();
            AddressBar.Text = value ?? string.Empty;
            AddressBar.CaretIndex = AddressBar.Text.Length;
        }
        finally
        {
            suppressAddressBarTextChanged = false;
        }
    }

    /// <summary>
    /// Sends one bridge result to a single browser by raising the garvaro-app-bridge-response
    /// event. It also calls the page callback: laserResult for the autonics methods, inputLaser or
    /// laserResult for the direct laser methods, and otherwise a function named after the method
    /// plus "Result". Returns true only when the script ran.
    /// </summary>
    private static async Task<bool> DispatchAppBridgeResultAsync(
        WebViewBrowser targetBrowser,
        string method,
        bool success,
        string message,
        string? payloadJson)
    {
        // When the page's script context never becomes available, the result is reported as not
        // delivered and no script runs.
        if (!await WaitForJavascriptContextAsync(targetBrowser))
        {
            return false;
        }

        // Alias method names are replaced by their canonical names, because the page-side script
        // compares against canonical names only.
        if (TryNormalizeLaserBridgeMethod(method, out var normalizedMethod))
        {
            method = normalizedMethod;
        }

        // The arguments are serialized as JSON text and embedded as an object literal. payloadJson
        // travels as a string and is parsed inside the page.
        var detail = JsonSerializer.Serialize(
            new
            {
                method,
                success,
                message,
                payloadJson
            });

        // Inside the page, the payload becomes parsed JSON, the raw string if parsing fails, or
        // null when it is empty. The DOM event is raised before any callback. laserConn and
        // laserDis reach laserResult only on failure, with the message. laserData calls inputLaser
        // with payload.value only on success with callbackType "inputLaser"; otherwise it reports
        // failures to laserResult. A successful start sends serialValues joined by commas, for
        // example ["A1","B2"] gives "A1,B2", or else serialValue, or else the message. All other
        // methods pass the whole detail object to their Result function when it exists.
        var script =
            $$"""
            (() => {
              const detail = {{detail}};
              if (typeof detail.payloadJson === 'string' && detail.payloadJson.length > 0) {
                try {
                  detail.payload = JSON.parse(detail.payloadJson);
                } catch {
                  detail.payload = detail.payloadJson;
                }
              } else {
                detail.payload = null;
              }

              window.dispatchEvent(new CustomEvent('garvaro-app-bridge-response', { detail }));

              const isLaserMethod = detail.method === 'autonicsLaserStandby' ||
                detail.method === 'autonicsLaserReady' ||
                detail.method === 'autonicsLaserStart' ||
                detail.method === 'autonicsLaserStop';
              const isDirectLaserMethod = detail.method === 'laserConn' ||
                detail.method === 'laserData' ||
                detail.method === 'laserDis';
              const callbackName = isLaserMethod
                ? 'laserResult'
                : (typeof detail.method === 'string' && detail.method.length > 0
                    ? `${detail.method}Result`
                    : '');
              const callback = callbackName ? window[callbackName] : null;
              const laserResultCallback = typeof window.laserResult === 'function' ? window.laserResult : null;

              if (isDirectLaserMethod) {
                if (detail.method === 'laserConn') {
                  if (!detail.success && laserResultCallback) {
                    laserResultCallback(detail.message || '');
                  }
                  return;
                }

                if (detail.method === 'laserData') {
                  if (detail.success && detail.payload && typeof detail.payload === 'object' && detail.payload.callbackType === 'inputLaser') {
                    if (typeof window.inputLaser === 'function') {
                      window.inputLaser(typeof detail.payload.value === 'string' ? detail.payload.value : '');
                    }
                    return;
                  }

                  if (!detail.success && laserResultCallback) {
                    laserResultCallback(detail.message || '');
                  }
                  return;
                }

                if (detail.method === 'laserDis') {
                  if (!detail.success && laserResultCallback) {
                    laserResultCallback(detail.message || '');
                  }
                  return;
                }
              }

              if (typeof callback === 'function') {
                if (isLaserMethod) {
                  let callbackText = detail.message || '';
                  if (detail.method === 'autonicsLaserStart' && detail.success && detail.payload && typeof detail.payload === 'object') {
                    if (Array.isArray(detail.payload.serialValues) && detail.payload.serialValues.length > 0) {
                      callbackText = detail.payload.serialValues.join(',');
                    } else if (typeof detail.payload.serialValue === 'string' && detail.payload.serialValue.length > 0) {
                      callbackText = detail.payload.serialValue;
                    }
                  }

                  callback(callbackText);
                } else {
                  callback(detail);
                }
              }
            })();
            """;

        // Any exception from script evaluation counts as not delivered; it is not rethrown.
        try
        {
            await targetBrowser.EvaluateScriptAsync(script);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sends one result to every open bridge target browser in turn, so each delivery waits for the
    /// previous one. The log distinguishes no targets, no deliveries and partial delivery; for
    /// example, 2 of 3 delivered logs a warning with DELIVERED=2 and TARGET_COUNT=3. Full delivery
    /// logs nothing.
    /// </summary>
    internal async Task DispatchAgentsBridgeResultAsync(InterAppBridgeResultPayload payload)
    {
        var targetBrowsers = GetOpenBridgeTargetBrowsers();
        if (targetBrowsers.Count == 0)
        {
            AppendOperationalLog(
                "WARNING",
                $"브리지 결과를 전달할 브라우저가 없습니다. METHOD={payload.Method}",
                Brushes.Goldenrod);
            return;
        }

        var deliveredCount = 0;
        foreach (var targetBrowser in targetBrowsers)
        {
            if (await DispatchAppBridgeResultAsync(
                    targetBrowser,
                    payload.Method,
                    payload.Success,
                    payload.Message,
                    payload.PayloadJson))
            {
                deliveredCount++;
            }
        }

        if (deliveredCount == 0)
        {
            AppendOperationalLog(
                "WARNING",
                $"브리지 결과를 전달하지 못했습니다. METHOD={payload.Method}, TARGET_COUNT={targetBrowsers.Count}",
                Brushes.Goldenrod);
            return;
        }

        if (deliveredCount < targetBrowsers.Count)
        {
            AppendOperationalLog(
                "WARNING",
                $"브리지 결과를 일부 브라우저에만 전달했습니다. METHOD={payload.Method}, DELIVERED={deliveredCount}, TARGET_COUNT={targetBrowsers.Count}",
                Brushes.Goldenrod);
        }
    }

    /// <summary>
    /// Builds a log suffix in a fixed order: TRANSPORT, TARGET, CONNECTED, STATE, STATUS. Fields
    /// that are missing or blank are skipped. For example,
    /// {"transport":"tcp","transportConnected":"true"} yields ", TRANSPORT=tcp, CONNECTED=True",
    /// with bool formatting capitalized. Blank input, invalid JSON or a non-object root (whose
    /// property lookup throws) all yield an empty string.
    /// </summary>
    private static string BuildBridgeResultLogSuffix(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return string.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            var root = document.RootElement;
            var transport = TryGetBridgeResultString(root, "transport");
            var targetClientKey = TryGetBridgeResultString(root, "targetClientKey");
            var connectedState = TryGetBridgeResultString(root, "connectedState");
            var deviceStatus = TryGetBridgeResultString(root, "deviceStatus");
            var transportConnected = TryGetBridgeResultBoolean(root, "transportConnected");

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(transport))
            {
                parts.Add($"TRANSPORT={transport}");
            }

            if (!string.IsNullOrWhiteSpace(targetClientKey))
            {
                parts.Add($"TARGET={targetClientKey}");
            }

            if (transportConnected is not null)
            {
                parts.Add($"CONNECTED={transportConnected.Value}");
            }

            if (!string.IsNullOrWhiteSpace(connectedState))
            {
                parts.Add($"STATE={connectedState}");
            }

            if (!string.IsNullOrWhiteSpace(deviceStatus))
            {
                parts.Add($"STATUS={deviceStatus}");
            }

            return parts.Count == 0 ? string.Empty : ", " + string.Join(", ", parts);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Strings come back trimmed, numbers as their raw JSON text, and booleans in lowercase. Null,
    /// objects and arrays give an empty string, which callers treat as absent.
    /// </summary>
    private static string TryGetBridgeResultString(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var element))
        {
            return string.Empty;
        }

        return element.ValueKind switch
        {
            JsonValueKind.String => (element.GetString() ?? string.Empty).Trim(),
            JsonValueKind.Number => element.ToString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Accepts JSON booleans and strings that bool.TryParse reads (case-insensitive "true" or
    /// "false"). Anything else returns null, so the CONNECTED part is left out instead of guessed.
    /// </summary>
    private static bool? TryGetBridgeResultBoolean(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var element))
        {
            return null;
        }

        if (element.ValueKind == JsonValueKind.True)
        {
            return true;
        }

        if (element.ValueKind == JsonValueKind.False)
        {
            return false;
        }

        if (element.ValueKind == JsonValueKind.String &&
            bool.TryParse(element.GetString(), out var parsedValue))
        {
            return parsedValue;
        }

        return null;
    }

    /// <summary>
    /// Each lambda captures sourceTag so that logs and credential handling know which browser
    /// raised the event. The prefix test is ordinal and case-sensitive; only "MAIN" browsers get UI
    /// state and the address-change and load-error handlers.
    /// </summary>
    private void WireBrowserEvents(WebViewBrowser targetBrowser, string sourceTag)
    {
        targetBrowser.ConsoleMessage += (sender, e) => Browser_ConsoleMessage(sender, e, sourceTag);
        targetBrowser.LoadingStateChanged += async (sender, e) => await Browser_LoadingStateChanged(sender, e, sourceTag);
        targetBrowser.JavascriptMessageReceived += async (sender, e) => await Browser_JavascriptMessageReceived(sender, e, sourceTag);
        targetBrowser.TitleChanged += Browser_TitleChanged;
        targetBrowser.PreviewKeyDown += Browser_PreviewKeyDown;

        if (sourceTag.StartsWith("MAIN", StringComparison.Ordinal))
        {
            RegisterMainBrowserUiState(targetBrowser);
            targetBrowser.AddressChanged += Browser_AddressChanged;
            targetBrowser.LoadError += Browser_LoadError;
        }
    }

    /// <summary>
    /// Updates the stored state before marshaling, so switching tabs later can restore it even if
    /// this browser is not active now. On the invalid-address page, the pending text the user typed
    /// is kept and shown again with an unlocked indicator, and the address is not recorded as
    /// recent. Any other address clears the pending input and is recorded.
    /// </summary>
    private void Browser_AddressChanged(object? sender, BrowserValueChangedEventArgs e)
    {
        if (sender is not WebViewBrowser targetBrowser || !IsMainBrowser(targetBrowser))
        {
            return;
        }

        var address = e.NewValue?.ToString() ?? string.Empty;
        var isInvalidAddressPage = string.Equals(address, InvalidAddressPageUrl, StringComparison.OrdinalIgnoreCase);
        var state = GetOrCreateMainBrowserUiState(targetBrowser);

        state.Address = address;
        if (!isInvalidAddressPage)
        {
            state.PendingInvalidAddressInput = string.Empty;
            state.SecurityIndicator = ResolveAddressSecurityIndicatorState(address);
            RememberRecentBrowserAddress(address);
        }
        else
        {
            state.SecurityIndicator = (BrowserSecurityIndicatorState.Unlocked, "일반 페이지");
        }

        _ = Dispatcher.InvokeAsync(() =>
        {
            // The event can come from a background tab; only the active main browser may change
            // the shared toolbar.
            if (!ReferenceEquals(targetBrowser, GetActiveMainBrowser()))
            {
                return;
            }

            if (isInvalidAddressPage)
            {
                SetAddressBarText(state.PendingInvalidAddressInput);
                SetAddressSecurityIndicatorState(state.SecurityIndicator);
            }
            else
            {
                // The window-level pending input is cleared along with the per-browser one, so a
                // later invalid-address page cannot show stale text from a previous navigation.
                pendingInvalidAddressInput = string.Empty;
                SetAddressBarText(address);
                SetAddressSecurityIndicatorState(state.SecurityIndicator);

                RefreshBookmarkButtonState(address);
                UpdateBookmarkActionButtonText(address);
            }
        });
    }

    /// <summary>
    /// Only main-frame, SSL-related errors in main browsers are handled. The failed URL replaces
    /// the stored address, and the indicator is resolved with the error code so the toolbar
    /// reflects the certificate failure. Sub-frame errors and other errors are ignored here.
    /// </summary>
    private void Browser_LoadError(object? sender, LoadErrorEventArgs e)
    {
        if (sender is not WebViewBrowser targetBrowser ||
            !IsMainBrowser(targetBrowser) ||
            !e.Frame.IsMain ||
            !IsSslRelatedLoadError(e.ErrorCode))
        {
            return;
        }

        var state = GetOrCreateMainBrowserUiState(targetBrowser);
        if (!string.IsNullOrWhiteSpace(e.FailedUrl))
        {
            state.Address = e.FailedUrl;
        }

        state.SecurityIndicator = ResolveAddressSecurityIndicatorState(e.FailedUrl, errorCode: e.ErrorCode);

        _ = Dispatcher.InvokeAsync(() =>
        {
            if (!ReferenceEquals(targetBrowser, GetActiveMainBrowser()))
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(e.FailedUrl))
            {
                SetAddressBarText(e.FailedUrl);
            }

            SetAddressSecurityIndicatorState(state.SecurityIndicator);
        });
    }

    /// <summary>
    /// A blank normalized title removes the browser's entry instead of storing an empty string. Any
    /// browser, main or popup, updates the map; the window title is then reapplied on the
    /// dispatcher.
    /// </summary>
    private void Browser_TitleChanged(object? sender, BrowserValueChangedEventArgs e)
    {
        if (sender is not WebViewBrowser targetBrowser)
        {
            return;
        }

        var normalizedTitle = NormalizeBrowserPageTitle(e.NewValue?.ToString());
        if (string.IsNullOrWhiteSpace(normalizedTitle))
        {
            browserPageTitles.Remove(targetBrowser);
        }
        else
        {
            browserPageTitles[targetBrowser] = normalizedTitle;
        }

        _ = Dispatcher.InvokeAsync(() => ApplyWindowTitle(targetBrowser));
    }

    /// <summary>
    /// The method runs in three stages. Main browsers update their stored navigation state and, if
    /// active, the toolbar. Tracked popups update their own chrome directly from the event values.
    /// When loading finishes, the security indicator and find state of the active main browser are
    /// refreshed, and the page scripts are injected one after another for any browser whose address
    /// passes ShouldRunPageScripts.
    /// </summary>
    private async Task Browser_LoadingStateChanged(object? sender, LoadingStateChangedEventArgs e, string sourceTag)
    {
        if (sender is WebViewBrowser mainBrowser && IsMainBrowser(mainBrowser))
        {
            var state = GetOrCreateMainBrowserUiState(mainBrowser);
            state.CanGoBack = e.CanGoBack;
            state.CanGoForward = e.CanGoForward;
            state.IsLoading = e.IsLoading;

            await Dispatcher.InvokeAsync(() =>
            {
                if (!ReferenceEquals(mainBrowser, GetActiveMainBrowser()))
                {
                    return;
                }

                BackButton.IsEnabled = state.CanGoBack;
                ForwardButton.IsEnabled = state.CanGoForward;
                // Home stays enabled whatever the navigation history is.
                HomeButton.IsEnabled = true;
                ReloadButton.Tag = state.IsLoading ? "Stop" : "Reload";
                ReloadButton.ToolTip = state.IsLoading ? "중지" : "새로고침";
                isMainBrowserLoading = state.IsLoading;
                UpdateAddressBarEditLock();
                if (state.IsLoading)
                {
                    StartAddressLoadingProgress();
                }
                else
                {
                    // Completion of the progress bar is not awaited, so this dispatcher callback
                    // returns without waiting for it.
                    _ = CompleteAddressLoadingProgressAsync();
                }

                // A new load while the find panel is open zeroes the counters, because the old
                // matches no longer refer to the page being loaded.
                if (state.IsLoading && BrowserFindPanel.Visibility == Visibility.Visible)
                {
                    ResetBrowserFindResultState();
                }
            });
        }
        else if (sender is WebViewBrowser popupBrowser && popupChromeStates.TryGetValue(popupBrowser, out var popupChromeState))
        {
            await Dispatcher.InvokeAsync(async () =>
            {
                popupChromeState.BackButton.IsEnabled = e.CanGoBack;
                popupChromeState.ForwardButton.IsEnabled = e.CanGoForward;
                popupChromeState.HomeButton.IsEnabled = true;
                popupChromeState.ReloadButton.Tag = e.IsLoading ? "Stop" : "Reload";
                popupChromeState.ReloadButton.ToolTip = e.IsLoading ? "중지" : "새로고침";

                // The popup address bar is overwritten only when the user is not typing in it, so
                // an edit in progress is not lost.
                if (!popupChromeState.AddressBar.IsKeyboardFocusWithin)
                {
                    popupChromeState.AddressBar.Text = await GetBrowserAddressAsync(popupBrowser) ?? string.Empty;
                    popupChromeState.AddressBar.CaretIndex = popupChromeState.AddressBar.Text.Length;
                }
            });
        }

        if (!e.IsLoading && sender is WebViewBrowser targetBrowser)
        {
            if (IsMainBrowser(targetBrowser) && ReferenceEquals(targetBrowser, GetActiveMainBrowser()))
            {
                await RefreshAddressSecurityIndicatorAsync(targetBrowser);

                await Dispatcher.InvokeAsync(() =>
                {
                    if (BrowserFindPanel.Visibility == Visibility.Visible &&
                        !string.IsNullOrWhiteSpace(BrowserFindTextBox.Text))
                    {
                        // Runs the current search text again, from the start, against the newly
                        // loaded content.
                        BeginBrowserFind(forward: true, findNext: false);
                    }
                });
            }

            var currentAddress = await GetBrowserAddressAsync(targetBrowser);
            // Pages that fail this check get none of the injected scripts: no bridge, login
            // observer, credential fill or scroll restore.
            if (!ShouldRunPageScripts(currentAddress))
            {
                return;
            }

            // Each step is awaited, so each injection starts only after the previous one has
            // finished.
            await InjectAppBridgeAsync(targetBrowser);
            await InjectLoginSubmitObserverAsync(targetBrowser);
            await TryFillSavedCredentialsAsync(targetBrowser, sourceTag, allowOverwrite: false);
            await RestorePendingBrowserScrollPositionAsync(targetBrowser);
        }
    }

    /// <summary>
    /// The raw message is parsed once, only to read "type". Messages that are not strings, are
    /// blank, are not JSON, or have a missing or non-string type (GetString throws, and the catch
    /// drops it) are ignored. Known types are then deserialized again into their own shapes with
    /// JsonOptions; a failure or a null result drops the message silently, and unknown types do
    /// nothing.
    /// </summary>
    private async Task Browser_JavascriptMessageReceived(object? sender, JavascriptMessageReceivedEventArgs e, string sourceTag)
    {
        if (sender is not WebViewBrowser targetBrowser)
        {
            return;
        }

        if (e.Message is not string rawMessage || string.IsNullOrWhiteSpace(rawMessage))
        {
            return;
        }

        string? type;
        try
        {
            using var document = JsonDocument.Parse(rawMessage);
            if (!document.RootElement.TryGetProperty("type", out var typeElement))
            {
                return;
            }

            type = typeElement.GetString();
        }
        catch
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(type))
        {
            return;
        }

        // Submit and focus messages share one message shape and differ only in which handler
        // receives them.
        if (type is "login-submit" or "login-focus")
        {
            LoginSubmitMessage? loginMessage;
            try
            {
                loginMessage = JsonSerializer.Deserialize<LoginSubmitMessage>(rawMessage, JsonOptions);
            }
            catch
            {
                return;
            }

            if (loginMessage is null)
            {
                return;
            }

            if (type == "login-submit")
            {
                await HandleLoginSubmitAsync(targetBrowser, loginMessage, sourceTag);
            }
            else
            {
                await HandleLoginFocusAsync(targetBrowser, loginMessage);
            }

            return;
        }

        if (type == "login-manager-open")
        {
            CredentialManagerMessage? managerMessage;
            try
            {
                managerMessage = JsonSerializer.Deserialize<CredentialManagerMessage>(rawMessage, JsonOptions);
            }
            catch
            {
                return;
            }

            if (managerMessage is null)
            {
                return;
            }

            await HandleCredentialManagerOpenAsync(targetBrowser, managerMessage, sourceTag);
            return;
        }

        if (type == "pdf-download-request")
        {
            PdfDownloadRequestMessage? pdfDownloadMessage;
            try
            {
                pdfDownloadMessage = JsonSerializer.Deserialize<PdfDownloadRequestMessage>(rawMessage, JsonOptions);
            }
            catch
            {
                return;
            }

            if (pdfDownloadMessage is null)
            {
                return;
            }

            await HandlePdfDownloadRequestAsync(targetBrowser, pdfDownloadMessage, sourceTag);
            return;
        }

        if (type == "app-bridge-call")
        {
            // The bridge handler receives the raw text and does its own parsing of the call.
            await HandleAppBridgeCallAsync(targetBrowser, rawMessage, sourceTag);
            return;
        }

        if (type == "browser-find-open")
        {
            // The panel is opened through the dispatcher because it changes WPF controls.
            await Dispatcher.InvokeAsync(OpenBrowserFindPanel);
        }
    }

    /// <summary>
    /// Every console message is logged on the dispatcher with the enum name in uppercase as its
    /// level. Only Warning, Error and Fatal are forwarded to the agents, with Fatal sent as
    /// "ERROR"; a Fatal message therefore logs locally as FATAL but is forwarded as ERROR.
    /// </summary>
    private void Browser_ConsoleMessage(object? sender, ConsoleMessageEventArgs e, string sourceTag)
    {
        var level = e.Level.ToString().ToUpperInvariant();
        var message = $"[{sourceTag}] {e.Message} ({e.Source}:{e.Line})";

        var brush = e.Level switch
        {
            LogSeverity.Fatal => Brushes.OrangeRed,
            LogSeverity.Error => Brushes.IndianRed,
            LogSeverity.Warning => Brushes.Goldenrod,
            _ => Brushes.LightGray
        };

        _ = Dispatcher.InvokeAsync(() => AppendLog(level, message, brush, showDialog: true, writeToConsole: false));

        if (e.Level == LogSeverity.Warning ||
            e.Level == LogSeverity.Error ||
            e.Level == LogSeverity.Fatal)
        {
            _ = SendConsoleLogToAgentsAsync(
                InterAppConsoleLogPayload.Create(
                    RalmenixAppIds.GarvaRo,
                    sourceTag,
                    e.Level == LogSeverity.Fatal ? "ERROR" : level,
                    e.Message,
                    e.Source,
                    e.Line));
        }
    }

    /// <summary>
    /// Nothing happens without an active main browser. Reopening with existing text runs a fresh
    /// search, so the matches are highlighted again right away.
    /// </summary>
    private void OpenBrowserFindPanel()
    {
        if (GetActiveMainBrowser() is null)
        {
            return;
        }

        BrowserFindPanel.Visibility = Visibility.Visible;
        BrowserFindTextBox.Focus();
        BrowserFindTextBox.SelectAll();

        if (!string.IsNullOrWhiteSpace(BrowserFindTextBox.Text))
        {
            BeginBrowserFind(forward: true, findNext: false);
        }

        UpdateBrowserFindUiState();
    }

    /// <summary>
    /// Hiding the panel always zeroes the counters. Clearing the selection reaches every open main
    /// browser, not just the active one.
    /// </summary>
    private void CloseBrowserFindPanel(bool clearSelection)
    {
        BrowserFindPanel.Visibility = Visibility.Collapsed;
        ResetBrowserFindResultState();

        if (clearSelection)
        {
            StopBrowserFinding(clearSelection: true);
        }
    }

    private void BrowserFindTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (BrowserFindPanel.Visibility != Visibility.Visible)
        {
            return;
        }

        // Clearing the text removes the highlights and resets the counter to "0/0"; any other text
        // starts a new search from the beginning.
        if (string.IsNullOrWhiteSpace(BrowserFindTextBox.Text))
        {
            ResetBrowserFindResultState();
            StopBrowserFinding(clearSelection: true);
            return;
        }

        BeginBrowserFind(forward: true, findNext: false);
    }

    private void BrowserFindTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter steps forward and Shift+Enter steps backward.
            MoveBrowserFindSelection(!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            CloseBrowserFindPanel(clearSelection: true);
            e.Handled = true;
            return;
        }

        // Ctrl+F inside the box only reselects the text, and the key is marked handled so it is
        // not processed further.
        if (e.Key == Key.F && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            BrowserFindTextBox.SelectAll();
            e.Handled = true;
        }
    }

    private void BrowserFindPreviousButton_Click(object sender, RoutedEventArgs e)
    {
        MoveBrowserFindSelection(forward: false);
    }

    private void BrowserFindNextButton_Click(object sender, RoutedEventArgs e)
    {
        MoveBrowserFindSelection(forward: true);
    }

    private void BrowserFindCloseButton_Click(object sender, RoutedEventArgs e)
    {
        CloseBrowserFindPanel(clearSelection: true);
    }

    private void MoveBrowserFindSelection(bool forward)
    {
        if (string.IsNullOrWhiteSpace(BrowserFindTextBox.Text))
        {
            return;
        }

        // Stepping with findNext happens only once matches are counted; with a count of zero, a
        // fresh search starts instead.
        BeginBrowserFind(forward: forward, findNext: browserFindMatchCount > 0);
    }

    /// <summary>
    /// The search text is trimmed and matched without regard to case. A missing or disposed browser
    /// or host skips the search, and exceptions from the host are swallowed. Find returns nothing
    /// here, so this method does not change browserFindMatchCount.
    /// </summary>
    private void BeginBrowserFind(bool forward, bool findNext)
    {
        var targetBrowser = GetActiveMainBrowser();
        if (targetBrowser is null || targetBrowser.IsDisposed)
        {
            return;
        }

        var searchText = BrowserFindTextBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(searchText))
        {
            ResetBrowserFindResultState();
            return;
        }

        try
        {
            var browserHost = targetBrowser.GetBrowserHost();
            if (browserHost is null || browserHost.IsDisposed)
            {
                return;
            }

            browserHost.Find(
                searchText,
                forward: forward,
                matchCase: false,
                findNext: findNext);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs over every open main browser, not just the active one, and skips disposed browsers and
    /// hosts. An exception from one browser does not stop the loop.
    /// </summary>
    private void StopBrowserFinding(bool clearSelection)
    {
        foreach (var openBrowser in GetOpenMainBrowsers())
        {
            if (!openBrowser.IsDisposed)
            {
                try
                {
                    var browserHost = openBrowser.GetBrowserHost();
                    if (browserHost is null || browserHost.IsDisposed)
                    {
                        continue;
                    }

                    browserHost.StopFinding(clearSelection);
                }
                catch
                {
                }
            }
        }
    }

    private void ResetBrowserFindResultState()
    {
        browserFindMatchCount = 0;
        browserFindActiveMatchOrdinal = 0;
        UpdateBrowserFindUiState();
    }

    /// <summary>
    /// When there are matches, the ordinal is clamped to the range 1 to count; with a count of 5,
    /// an ordinal of 0 shows "1/5" and 7 shows "5/5". A count of zero or less shows "0/N", where N
    /// is the stored count, normally "0/0". The buttons need both matches and non-blank search
    /// text.
    /// </summary>
    private void UpdateBrowserFindUiState()
    {
        var activeOrdinal = browserFindMatchCount <= 0
            ? 0
            : Math.Max(1, Math.Min(browserFindMatchCount, browserFindActiveMatchOrdinal));

        BrowserFindResultText.Text = $"{activeOrdinal}/{browserFindMatchCount}";

        var hasMatches = browserFindMatchCount > 0 && !string.IsNullOrWhiteSpace(BrowserFindTextBox.Text);
        BrowserFindPreviousButton.IsEnabled = hasMatches;
        BrowserFindNextButton.IsEnabled = hasMatches;
    }
}
