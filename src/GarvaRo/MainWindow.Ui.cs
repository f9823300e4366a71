using System.Net;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using GarvaRo.Browser;
using GarvaRo.BrowserInterop;
using Ralmenix.Shared;

namespace GarvaRo;

public partial class MainWindow
{
    /// <summary>
    /// Adds a timestamped line in the brush's colour to the console log, keeping the last
    /// MaxConsoleLogEntries lines. showDialog and writeToConsole change nothing here.
    /// </summary>
    private void AppendLog(string level, string message, Brush brush, bool showDialog = false, bool writeToConsole = false)
    {
        // Calls from other threads are queued to the UI thread and return at once, so the line
        // appears later, in queue order.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(() => AppendLog(level, message, brush, showDialog, writeToConsole));
            return;
        }

        var blocks = ConsoleLogBox.Document.Blocks;
        blocks.Add(new Paragraph(new Run($"[{KstTime.NowDateTime:HH:mm:ss}] [{level}] {message}") { Foreground = brush }) { Margin = new Thickness(0) });
        // The oldest lines are removed first, one block per entry.
        while (blocks.Count > MaxConsoleLogEntries)
        {
            blocks.Remove(blocks.FirstBlock);
        }

        // Scrolling happens only while the debug console is visible.
        if (isDebugChromeVisible)
        {
            ConsoleLogBox.ScrollToEnd();
        }
    }

    internal void AppendOperationalLog(string level, string message, Brush brush)
    {
        AppendLog(level, message, brush);
    }

    private void SetConsoleInputPlaceholder()
    {
        // The placeholder is real text, so this flag is what keeps Enter from sending it as input.
        isConsoleInputPlaceholderVisible = true;
        ConsoleInputTextBox.Text = ManualInputPlaceholderText;
        ConsoleInputTextBox.Foreground = Brushes.Gray;
    }

    private void ConsoleInputTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (!isConsoleInputPlaceholderVisible)
        {
            return;
        }

        isConsoleInputPlaceholderVisible = false;
        ConsoleInputTextBox.Text = string.Empty;
        // ClearValue restores the style's foreground instead of fixing a colour.
        ConsoleInputTextBox.ClearValue(Control.ForegroundProperty);
    }

    /// <summary>
    /// Enter hands the typed code on as manual input: a value of the NFC length (BookmarkPageSize,
    /// as for QR scans) as NFC, any other as a scanner value.
    /// </summary>
    private async void ConsoleInputTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || isConsoleInputPlaceholderVisible)
        {
            return;
        }

        // Marked handled so Enter goes no further than this text box.
        e.Handled = true;
        var value = ConsoleInputTextBox.Text.Trim();
        // The box is cleared before the await, so the next entry starts empty.
        ConsoleInputTextBox.Text = string.Empty;
        // Only the length decides NFC versus scanner; text that is empty after trimming sends
        // nothing.
        if (value.Length == BookmarkPageSize)
        {
            await DispatchNfcInputAsync(InterAppNfcInputPayload.Create(value, ManualInputSourceName));
        }
        else if (value.Length > 0)
        {
            await DispatchScannerInputAsync(InterAppScannerInputPayload.Create(value, ManualInputSourceName));
        }
    }

    /// <summary>
    /// Its only call runs before any browser exists, so there is nothing to apply yet; browsers
    /// take their settings when CreateMainBrowser builds them.
    /// </summary>
    private void ApplyBrowserAutomationSettingsToAllBrowsers()
    {
    }

    private void SetNavigationState(bool isEnabled)
    {
        var activeBrowser = GetActiveMainBrowser();
        AddressBar.IsEnabled = isEnabled;
        // With no active browser, Back and Forward stay disabled.
        BackButton.IsEnabled = isEnabled && activeBrowser?.CanGoBack == true;
        ForwardButton.IsEnabled = isEnabled && activeBrowser?.CanGoForward == true;
        ReloadButton.IsEnabled = isEnabled;
        HomeButton.IsEnabled = isEnabled;
        BookmarkButton.IsEnabled = isEnabled;
        // Must run after AddressBar.IsEnabled is set, because the lock reads it.
        UpdateAddressBarEditLock();
    }

    private bool IsAddressBarEditLocked()
    {
        return !AddressBar.IsEnabled || isMainBrowserLoading;
    }

    private void UpdateAddressBarEditLock()
    {
        AddressBar.IsReadOnly = IsAddressBarEditLocked();
        if (AddressBar.IsReadOnly)
        {
            // Suggestions close whenever the bar becomes read-only, including during page loads.
            CloseAddressSuggestions();
        }
    }

    /// <summary>
    /// A placement needs a finite positive size and must overlap the virtual screen.
    /// </summary>
    private static bool IsWindowPlacementValid(WindowPlacementConfig placement)
    {
        // IsFinite rejects NaN and infinities. The virtual screen spans all monitors, so a
        // placement saved for a monitor that is gone fails and the window is not restored off
        // screen.
        return double.IsFinite(placement.Left) && double.IsFinite(placement.Top)
            && double.IsFinite(placement.Width) && double.IsFinite(placement.Height)
            && placement.Width > 0 && placement.Height > 0
            && new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight)
                .IntersectsWith(new Rect(placement.Left, placement.Top, placement.Width, placement.Height));
    }

    private static string BuildInvalidAddressPageHtml(string invalidAddress)
    {
        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>잘못된 주소</title></head>"
            + "<body style=\"font-family:sans-serif;padding:40px\"><h2>주소를 열 수 없습니다.</h2>"
            + $"<p>{WebUtility.HtmlEncode(invalidAddress)}</p></body></html>";
    }

    private static bool IsSslRelatedLoadError(BrowserErrorCode errorCode)
    {
        return errorCode is BrowserErrorCode.CertificateCommonNameIsIncorrect
            or BrowserErrorCode.CertificateExpired
            or BrowserErrorCode.ClientCertificateContainsErrors
            or BrowserErrorCode.CertificateRevoked
            or BrowserErrorCode.CertificateIsInvalid;
    }

    private static (BrowserSecurityIndicatorState State, string Tooltip) ResolveAddressSecurityIndicatorState(string? address, BrowserErrorCode? errorCode = null)
    {
        // A certificate error wins over the scheme, so an HTTPS page with a bad certificate shows
        // a warning.
        if (errorCode is { } code && IsSslRelatedLoadError(code))
        {
            return (BrowserSecurityIndicatorState.Warning, "인증서 오류가 있는 페이지");
        }

        // Only an absolute HTTPS address is locked; HTTP, other schemes, null and unparsable
        // addresses all show as unlocked.
        return Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? (BrowserSecurityIndicatorState.Locked, "보안 연결(HTTPS)")
            : (BrowserSecurityIndicatorState.Unlocked, "일반 페이지");
    }

    private void SetAddressSecurityIndicatorState((BrowserSecurityIndicatorState State, string Tooltip) indicator)
    {
        AddressSecurityIndicator.Text = indicator.State switch
        {
            BrowserSecurityIndicatorState.Locked => "\U0001F512",
            BrowserSecurityIndicatorState.Warning => "\u26A0",
            _ => "\u24D8"
        };
        AddressSecurityIndicator.ToolTip = indicator.Tooltip;
    }

    /// <summary>
    /// The invalid-address page keeps its unlocked state; other pages take the state of the entry
    /// the browser shows, including a certificate error seen for it.
    /// </summary>
    private Task RefreshAddressSecurityIndicatorAsync(WebViewBrowser targetBrowser)
    {
        return Dispatcher.InvokeAsync(() =>
        {
            if (targetBrowser.IsDisposed)
            {
                return;
            }

            var state = GetOrCreateMainBrowserUiState(targetBrowser);
            if (!string.Equals(state.Address, InvalidAddressPageUrl, StringComparison.OrdinalIgnoreCase))
            {
                // Without a visible entry the stored address is used, with no certificate error.
                var entry = targetBrowser.GetBrowserHost().GetVisibleNavigationEntry();
                state.SecurityIndicator = ResolveAddressSecurityIndicatorState(entry?.Url ?? state.Address, entry?.CertificateError);
            }

            // Every browser keeps its own state, but only the active one updates the shown
            // indicator.
            if (ReferenceEquals(targetBrowser, GetActiveMainBrowser()))
            {
                SetAddressSecurityIndicatorState(state.SecurityIndicator);
            }
        }).Task;
    }

    private void HandleBrowserCertificateError(IWebBrowser sourceBrowser, string requestUrl, BrowserErrorCode errorCode)
    {
        AppendLog("WARNING", $"인증서 오류가 발생했습니다. URL={requestUrl}, ERROR={errorCode}", Brushes.Goldenrod);
        // Every certificate error is logged; only main browsers keep an indicator state.
        if (sourceBrowser is not WebViewBrowser targetBrowser || !IsMainBrowser(targetBrowser))
        {
            return;
        }

        var state = GetOrCreateMainBrowserUiState(targetBrowser);
        state.SecurityIndicator = ResolveAddressSecurityIndicatorState(requestUrl, errorCode);
        if (ReferenceEquals(targetBrowser, GetActiveMainBrowser()))
        {
            SetAddressSecurityIndicatorState(state.SecurityIndicator);
        }
    }

    private void ReloadBookmarkItems()
    {
        garvaroBookmarks.Clear();
        garvaroBookmarks.AddRange(credentialStore.GetGarvaRoBookmarks());
        RefreshBookmarkPageItems();
    }

    private void RefreshBookmarkPageItems()
    {
        // Ceiling division with at least one page: 0 bookmarks give 1 page, and 25 bookmarks at a
        // page size of 10 give 3.
        var pageCount = Math.Max(1, (garvaroBookmarks.Count + BookmarkPageSize - 1) / BookmarkPageSize);
        // A page index past the end, after bookmarks were removed, moves to the last page.
        bookmarkPageIndex = Math.Min(bookmarkPageIndex, pageCount - 1);
        // ToList takes a snapshot of the page, so later changes to garvaroBookmarks do not show
        // until the next refresh.
        BookmarkItemsControl.ItemsSource = garvaroBookmarks.Skip(bookmarkPageIndex * BookmarkPageSize).Take(BookmarkPageSize).ToList();
        BookmarkPageText.Text = $"{bookmarkPageIndex + 1} / {pageCount}";
        BookmarkPreviousPageButton.IsEnabled = bookmarkPageIndex > 0;
        BookmarkNextPageButton.IsEnabled = bookmarkPageIndex < pageCount - 1;
    }

    private async Task RefreshBookmarkUiAsync()
    {
        ReloadBookmarkItems();
        var activeBrowser = GetActiveMainBrowser();
        var address = activeBrowser is null ? null : await GetBrowserAddressAsync(activeBrowser);
        RefreshBookmarkButtonState(address);
        UpdateBookmarkActionButtonText(address);
    }

    /// <summary>
    /// A filled star marks a bookmarked address; null stands for the active page.
    /// </summary>
    private void RefreshBookmarkButtonState(string? address)
    {
        // A null address falls back to the active browser's Address, and with no active browser a
        // null address is looked up.
        var isBookmarked = FindBookmarkByAddress(address ?? GetActiveMainBrowser()?.Address) is not null;
        BookmarkButton.Content = isBookmarked ? "\u2605" : "\u2606";
    }

    private void UpdateBookmarkActionButtonText(string? address)
    {
        // Unlike the star, a null address is looked up as is, with no fallback to the active page.
        AddCurrentBookmarkButton.Content = FindBookmarkByAddress(address) is null ? "현재 페이지 추가" : "제목 수정";
    }

    private static string? ShowBookmarkTitleDialog(Window owner, string title)
    {
        var result = AppJsDialogHandler.ShowDialog(owner, BrowserDialogType.Prompt, "북마크 제목을 입력해 주세요.", title, "북마크");
        // A cancelled prompt gives null, so callers can tell cancel apart from accepted input.
        return result.Accepted ? result.UserInput : null;
    }

    private static bool ShowCredentialActionConfirmDialog(Window owner, string title, string message, string confirmText)
    {
        // A confirm dialog takes no input, hence the empty default text.
        return AppJsDialogHandler.ShowDialog(owner, BrowserDialogType.Confirm, message, string.Empty, title, confirmButtonText: confirmText).Accepted;
    }
}
