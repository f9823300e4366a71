using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using GarvaRo.BrowserInterop;

namespace GarvaRo.Browser
{
    /// <summary>
    /// The page's address with the certificate error last seen for it, if any.
    /// </summary>
    public sealed record NavigationEntry(string Url, BrowserErrorCode? CertificateError);

    /// <summary>
    /// A browser pane over WebView2. The composition control draws inside WPF, so overlays can cover
    /// the page. The core is created when the control is first loaded; until then Address holds the
    /// page to open.
    /// </summary>
    public sealed class WebViewBrowser : Decorator, IWebBrowser, IBrowser, IDisposable
    {
        // The page scripts post through this; the message reaches JavascriptMessageReceived as JSON text.
        private const string PostMessageScript = "window.__garvaroPostMessage = message => window.chrome.webview.postMessage(message);";
        /// <summary>
        /// Every LoadError raised here reports the main frame, whatever frame failed.
        /// </summary>
        private static readonly IFrame MainFrame = new FrameInfo(true);
        /// <summary>
        /// Shared by all browsers; Interlocked.Increment keeps download ids unique across them,
        /// starting at 1.
        /// </summary>
        private static int lastDownloadId;

        private readonly WebView2CompositionControl webView = new();
        /// <summary>
        /// Completed once: with the core after StartCore's setup, or with null on a failed start or
        /// on Dispose. It never faults.
        /// </summary>
        private readonly TaskCompletionSource<CoreWebView2?> coreReady = new();
        /// <summary>
        /// A request is served html only when its URI equals a key, ignoring case.
        /// </summary>
        private readonly Dictionary<string, string> htmlPages = new(StringComparer.OrdinalIgnoreCase);
        private CoreWebView2? core;
        private BrowserHost? browserHost;
        private bool isStarting;
        private bool isLoading;
        private bool hasDocument;
        private bool developerToolsEnabled;
        private string address = string.Empty;
        /// <summary>
        /// Only the newest navigation's completion updates the loading state and raises LoadError.
        /// </summary>
        private ulong navigationId;
        private string navigationUrl = string.Empty;
        private string certificateErrorUrl = string.Empty;
        private BrowserErrorCode certificateErrorCode;
        private string findTerm = string.Empty;

        public WebViewBrowser()
        {
            Child = webView;
            // Loaded can fire again when the control is re-parented; StartCore returns on every
            // call after the first.
            Loaded += (_, _) => StartCore();
            // The control raises GotFocus when the page itself takes focus, and PreviewKeyDown only
            // for accelerator keys forwarded from the page.
            webView.GotFocus += (_, _) => NativeFocusReceived?.Invoke(this, EventArgs.Empty);
            webView.PreviewKeyDown += (_, _) => NativeAcceleratorInputReceived?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<BrowserValueChangedEventArgs>? AddressChanged;

        public event EventHandler<BrowserValueChangedEventArgs>? TitleChanged;

        public event EventHandler<LoadingStateChangedEventArgs>? LoadingStateChanged;

        public event EventHandler<LoadErrorEventArgs>? LoadError;

        public event EventHandler<JavascriptMessageReceivedEventArgs>? JavascriptMessageReceived;

        public event EventHandler<ConsoleMessageEventArgs>? ConsoleMessage;

        public event EventHandler? NativeFocusReceived;

        public event EventHandler? NativeAcceleratorInputReceived;

        /// <summary>
        /// The page to open until the core exists, then the page shown.
        /// </summary>
        public string Address
        {
            get { return address; }
            // Once the core exists, the new value shows only after SourceChanged, so reading right
            // after setting can return the old page.
            set { Load(value); }
        }

        /// <summary>
        /// Passed on only: every browser shares one environment, and so its cookies.
        /// </summary>
        public IRequestContext? RequestContext { get; set; }

        public ILifeSpanHandler? LifeSpanHandler { get; set; }

        public IDownloadHandler? DownloadHandler { get; set; }

        public IRequestHandler? RequestHandler { get; set; }

        public IJsDialogHandler? JsDialogHandler { get; set; }

        public IContextMenuHandler? MenuHandler { get; set; }

        public IFindHandler? FindHandler { get; set; }

        public bool CanGoBack
        {
            get { return core?.CanGoBack ?? false; }
        }

        public bool CanGoForward
        {
            get { return core?.CanGoForward ?? false; }
        }

        public bool CanExecuteJavascriptInMainFrame
        {
            get { return core != null && hasDocument; }
        }

        public bool IsDisposed { get; private set; }

        public void Load(string url)
        {
            if (core == null)
            {
                // Only recorded; StartCore loads it once the core is up, unless it is blank. A
                // null url is stored as empty.
                address = url ?? string.Empty;
                return;
            }

            try
            {
                core.Navigate(url);
            }
            catch (ArgumentException)
            {
                // Text that is no URL fails like a page that cannot load.
                LoadError?.Invoke(this, new LoadErrorEventArgs(MainFrame, BrowserErrorCode.Other, url ?? string.Empty));
            }
        }

        /// <summary>
        /// Serves html as the page at url, so Address becomes url.
        /// </summary>
        public void LoadHtml(string html, string url)
        {
            // The filter is added once per url; a page served again only replaces its html.
            if (htmlPages.TryAdd(url, html))
            {
                // Without a core the filter waits; StartCore adds one for every url already in
                // htmlPages.
                core?.AddWebResourceRequestedFilter(url, CoreWebView2WebResourceContext.Document, CoreWebView2WebResourceRequestSourceKinds.Document);
            }

            htmlPages[url] = html;
            Load(url);
        }

        public void Back()
        {
            core?.GoBack();
        }

        public void Forward()
        {
            core?.GoForward();
        }

        public void Stop()
        {
            core?.Stop();
        }

        public void Reload(bool ignoreCache)
        {
            // CoreWebView2.Reload has no cache flag, so the DevTools Page.reload command carries
            // it, serialized as {"ignoreCache":true}. The task is not awaited.
            _ = core?.CallDevToolsProtocolMethodAsync("Page.reload", JsonSerializer.Serialize(new { ignoreCache }));
        }

        /// <summary>
        /// Runs on the UI thread; the JSON result is decoded, so a JS string comes back as a string.
        /// </summary>
        public async Task<JavascriptResponse> EvaluateScriptAsync(string script)
        {
            try
            {
                // InvokeAsync lets callers on any thread run the script on the UI thread, and
                // Unwrap turns the nested task into the script's JSON result. RequireCore throwing
                // before the core exists ends as a failed response.
                var resultJson = await Dispatcher.InvokeAsync(() => RequireCore().ExecuteScriptAsync(script)).Task.Unwrap();
                return new JavascriptResponse { Success = true, Result = ReadJsonValue(resultJson) };
            }
            catch (Exception ex)
            {
                // Any exception becomes Success false with its message; nothing is thrown to the
                // caller.
                return new JavascriptResponse { Success = false, Message = ex.Message };
            }
        }

        public void Print()
        {
            // Throws InvalidOperationException until the core exists.
            RequireCore().ShowPrintUI();
        }

        public Task<bool> PrintToPdfAsync(string path, PdfPrintSettings settings)
        {
            return Dispatcher.InvokeAsync(() =>
            {
                // The returned task faults when the core does not exist yet.
                var printCore = RequireCore();
                var printSettings = printCore.Environment.CreatePrintSettings();
                printSettings.ShouldPrintBackgrounds = settings.PrintBackground;
                return printCore.PrintToPdfAsync(path, printSettings);
            }).Task.Unwrap();
        }

        public Task SetDeveloperToolsEnabledAsync(bool enabled)
        {
            // Kept so StartCore applies it to a core created later.
            developerToolsEnabled = enabled;
            if (core != null)
            {
                core.Settings.AreDevToolsEnabled = enabled;
            }

            return Task.CompletedTask;
        }

        public Task OpenDevToolsWindowAsync()
        {
            core?.OpenDevToolsWindow();
            return Task.CompletedTask;
        }

        public BrowserHost GetBrowserHost()
        {
            // Created on first request and reused.
            return browserHost ??= new BrowserHost(this);
        }

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }

            IsDisposed = true;
            core = null;
            webView.Dispose();
            // Completing with null lets an opener waiting on this browser as a popup stop waiting.
            // IsDisposed is set first, so a StartCore still awaiting the environment returns
            // without taking the core.
            coreReady.TrySetResult(null);
        }

        /// <summary>
        /// Closes without telling the life span handler: it runs while the popup window is already
        /// closing.
        /// </summary>
        internal void CloseFromHost()
        {
            Dispose();
        }

        internal NavigationEntry? GetVisibleNavigationEntry()
        {
            // Before the core exists there is no visible page.
            if (core == null)
            {
                return null;
            }

            // The certificate error is reported only while the recorded error URL equals the
            // current address, ignoring case.
            return new NavigationEntry(
                address,
                string.Equals(certificateErrorUrl, address, StringComparison.OrdinalIgnoreCase) ? certificateErrorCode : null);
        }

        internal void BeginFind(string searchText, bool forward, bool matchCase, bool findNext)
        {
            if (core == null)
            {
                return;
            }

            // A new term, or findNext false, starts a new search. Only that start reads matchCase,
            // and it ignores forward.
            if (!findNext || !string.Equals(searchText, findTerm, StringComparison.Ordinal))
            {
                findTerm = searchText;
                var options = core.Environment.CreateFindOptions();
                options.FindTerm = searchText;
                options.IsCaseSensitive = matchCase;
                options.SuppressDefaultFindDialog = true;
                _ = core.Find.StartAsync(options);
                return;
            }

            if (forward)
            {
                core.Find.FindNext();
            }
            else
            {
                core.Find.FindPrevious();
            }
        }

        internal void StopFinding(bool clearSelection)
        {
            // Cleared so the next BeginFind starts a fresh search, even with the same term.
            findTerm = string.Empty;
            core?.Find.Stop();
        }

        private CoreWebView2 RequireCore()
        {
            return core ?? throw new InvalidOperationException("The browser is not ready.");
        }

        private async void StartCore()
        {
            // A disposed browser never starts its core.
            if (isStarting || IsDisposed)
            {
                return;
            }

            isStarting = true;
            try
            {
                await webView.EnsureCoreWebView2Async(await BrowserRuntime.GetEnvironmentAsync());
                // Dispose ran during the await and has already completed coreReady with null, so
                // nothing is left to do.
                if (IsDisposed)
                {
                    return;
                }

                var startedCore = webView.CoreWebView2;
                var settings = startedCore.Settings;
                // A blank setting keeps the runtime's own user agent.
                if (!string.IsNullOrWhiteSpace(BrowserRuntime.UserAgent))
                {
                    settings.UserAgent = BrowserRuntime.UserAgent;
                }

                // ScriptDialogOpening is raised only with the default dialogs off.
                settings.AreDefaultScriptDialogsEnabled = JsDialogHandler == null;
                settings.AreDevToolsEnabled = developerToolsEnabled;
                WireCoreEvents(startedCore);
                foreach (var url in htmlPages.Keys)
                {
                    startedCore.AddWebResourceRequestedFilter(url, CoreWebView2WebResourceContext.Document, CoreWebView2WebResourceRequestSourceKinds.Document);
                }

                // Scripts and DevTools domains must be in place before a popup's core is handed to
                // its opener.
                await startedCore.AddScriptToExecuteOnDocumentCreatedAsync(PostMessageScript);
                // Runtime and Log must be enabled for the consoleAPICalled and entryAdded events
                // to arrive.
                await startedCore.CallDevToolsProtocolMethodAsync("Runtime.enable", "{}");
                await startedCore.CallDevToolsProtocolMethodAsync("Log.enable", "{}");
                // The core is published only after all setup. Until then Load only records the
                // address, and the other members treat the browser as not ready.
                core = startedCore;
                coreReady.TrySetResult(startedCore);
                if (!string.IsNullOrWhiteSpace(address))
                {
                    // Opens the page recorded by Load before the core existed.
                    Load(address);
                }
            }
            catch (Exception)
            {
                // Any setup failure hands a waiting opener null and reports the pending address as
                // a load error.
                coreReady.TrySetResult(null);
                LoadError?.Invoke(this, new LoadErrorEventArgs(MainFrame, BrowserErrorCode.Other, address));
            }
        }

        private void WireCoreEvents(CoreWebView2 startedCore)
        {
            startedCore.SourceChanged += (_, _) =>
            {
                // address follows the core's Source, so it holds the shown page even for
                // navigations the page starts itself.
                address = startedCore.Source;
                AddressChanged?.Invoke(this, new BrowserValueChangedEventArgs(address));
            };
            startedCore.DocumentTitleChanged += (_, _) => TitleChanged?.Invoke(this, new BrowserValueChangedEventArgs(startedCore.DocumentTitle));
            startedCore.NavigationStarting += (_, e) =>
            {
                navigationId = e.NavigationId;
                navigationUrl = e.Uri;
                // A certificate error belongs to one navigation. Clearing it here keeps an old
                // error off the new page; ServerCertificateErrorDetected sets it again if raised
                // for this load.
                certificateErrorUrl = string.Empty;
                isLoading = true;
                RaiseLoadingStateChanged();
            };
            // Nothing resets this, so once a first document has loaded,
            // CanExecuteJavascriptInMainFrame stays true for the life of the browser.
            startedCore.ContentLoading += (_, _) => hasDocument = true;
            startedCore.NavigationCompleted += Core_NavigationCompleted;
            // Back and forward availability changes with history, not only when loading does.
            startedCore.HistoryChanged += (_, _) => RaiseLoadingStateChanged();
            startedCore.WebMessageReceived += (_, e) => JavascriptMessageReceived?.Invoke(this, new JavascriptMessageReceivedEventArgs(e.WebMessageAsJson));
            startedCore.WebResourceRequested += Core_WebResourceRequested;
            startedCore.ScriptDialogOpening += Core_ScriptDialogOpening;
            startedCore.ServerCertificateErrorDetected += Core_ServerCertificateErrorDetected;
            startedCore.ContextMenuRequested += Core_ContextMenuRequested;
            startedCore.NewWindowRequested += Core_NewWindowRequested;
            startedCore.DownloadStarting += Core_DownloadStarting;
            startedCore.Find.MatchCountChanged += (_, _) => RaiseFindResult(startedCore.Find);
            startedCore.Find.ActiveMatchIndexChanged += (_, _) => RaiseFindResult(startedCore.Find);
            // WebView2 has no console event; the DevTools protocol reports console calls and log entries.
            startedCore.GetDevToolsProtocolEventReceiver("Runtime.consoleAPICalled").DevToolsProtocolEventReceived += Core_ConsoleApiCalled;
            startedCore.GetDevToolsProtocolEventReceiver("Log.entryAdded").DevToolsProtocolEventReceived += Core_LogEntryAdded;
        }

        private void RaiseLoadingStateChanged()
        {
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(CanGoBack, CanGoForward, isLoading));
        }

        private void RaiseFindResult(CoreWebView2Find find)
        {
            // Each change reports the count and the active index as a final update, with
            // identifier 0 and an empty rect.
            FindHandler?.OnFindResult(this, this, 0, find.MatchCount, default, find.ActiveMatchIndex, true);
        }

        private void Core_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // A navigation replaced by a newer one no longer speaks for the page.
            if (e.NavigationId != navigationId)
            {
                return;
            }

            isLoading = false;
            if (!e.IsSuccess)
            {
                var errorCode = ToErrorCode(e.WebErrorStatus);
                if (errorCode != BrowserErrorCode.Other)
                {
                    // ToErrorCode gives a code other than Other only for certificate statuses, so
                    // only certificate failures are recorded for GetVisibleNavigationEntry.
                    certificateErrorUrl = navigationUrl;
                    certificateErrorCode = errorCode;
                }

                // Reports the url the navigation started with, not the current Source.
                LoadError?.Invoke(this, new LoadErrorEventArgs(MainFrame, errorCode, navigationUrl));
            }

            RaiseLoadingStateChanged();
        }

        private void Core_WebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // After Dispose the core is null and no response is set; any request without a page
            // here proceeds normally.
            if (core != null && htmlPages.TryGetValue(e.Request.Uri, out var html))
            {
                // The body is UTF-8 and the header says so, so non-ASCII html is decoded
                // correctly.
                e.Response = core.Environment.CreateWebResourceResponse(
                    new MemoryStream(Encoding.UTF8.GetBytes(html)),
                    200,
                    "OK",
                    "Content-Type: text/html; charset=utf-8");
            }
        }

        private void Core_ScriptDialogOpening(object? sender, CoreWebView2ScriptDialogOpeningEventArgs e)
        {
            var handler = JsDialogHandler;
            if (handler == null)
            {
                return;
            }

            // The handler may run a nested message loop, which must not happen inside the WebView2
            // event, so it runs on the next dispatcher turn while the page waits on the deferral.
            var deferral = e.GetDeferral();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Disposed once the handler returns, also on the beforeunload path.
                using var callback = new DialogCallback(e);
                try
                {
                    if (e.Kind == CoreWebView2ScriptDialogKind.Beforeunload)
                    {
                        // isReload is always false here.
                        handler.OnBeforeUnloadDialog(this, this, e.Message, false, callback);
                        return;
                    }

                    var suppressMessage = false;
                    // Any kind other than Confirm or Prompt is shown as Alert.
                    var dialogType = e.Kind switch
                    {
                        CoreWebView2ScriptDialogKind.Confirm => BrowserDialogType.Confirm,
                        CoreWebView2ScriptDialogKind.Prompt => BrowserDialogType.Prompt,
                        _ => BrowserDialogType.Alert
                    };
                    handler.OnJSDialog(this, this, e.Uri, dialogType, e.Message, e.DefaultText, callback, ref suppressMessage);
                }
                finally
                {
                    // Completed even when the handler throws, so the page never stays blocked on
                    // the dialog.
                    deferral.Complete();
                }
            }));
        }

        private void Core_ServerCertificateErrorDetected(object? sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
        {
            var errorCode = ToErrorCode(e.ErrorStatus);
            certificateErrorUrl = e.RequestUri;
            certificateErrorCode = errorCode;
            // Whatever the handler answers, e.Action stays Default, which keeps the request blocked.
            RequestHandler?.OnCertificateError(this, this, errorCode, e.RequestUri, EventDetail.Instance, EventDetail.Instance);
        }

        private void Core_ContextMenuRequested(object? sender, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            var handler = MenuHandler;
            if (handler == null)
            {
                return;
            }

            var frame = new FrameInfo(e.ContextMenuTarget.IsRequestedForMainFrame);
            var model = new MenuModel(e.MenuItems);
            handler.OnBeforeContextMenu(this, this, frame, EventDetail.Instance, model);
            // An emptied menu is not shown at all.
            if (handler.RunContextMenu(this, this, frame, EventDetail.Instance, model, new RunContextMenuCallback(e)) || e.MenuItems.Count == 0)
            {
                // Handled keeps WebView2 from showing its default menu.
                e.Handled = true;
            }
        }

        private async void Core_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            var handler = LifeSpanHandler;
            if (handler == null)
            {
                return;
            }

            // The popup's core exists only once its window has shown it, so the page waits on the
            // deferral until then.
            var deferral = e.GetDeferral();
            try
            {
                var popupBrowser = handler.CreatePopupBrowser();
                handler.OnPopupCreated(popupBrowser, e.Uri, e.Name, new WindowInfo(e.WindowFeatures));
                // This completes only once the popup's control has loaded and started its core. It
                // yields null when that start failed or the popup was disposed first; the request
                // is then handled with no new window, so the page gets none.
                var popupCore = await popupBrowser.coreReady.Task;
                if (popupCore != null)
                {
                    // Raised when the popup's page asks to close its window, and reported to the
                    // handler as the popup destroyed.
                    popupCore.WindowCloseRequested += (_, _) => handler.OnPopupDestroyed(popupBrowser, popupBrowser);
                    // The requested page opens in the popup's core instead of a default window.
                    e.NewWindow = popupCore;
                }

                e.Handled = true;
            }
            finally
            {
                // Completed on every path, including when the handler throws or the popup never
                // got a core.
                deferral.Complete();
            }
        }

        private void Core_DownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
        {
            var handler = DownloadHandler;
            if (handler == null)
            {
                return;
            }

            // The handler asks for a path with a modal dialog, so it runs outside the WebView2 event.
            var deferral = e.GetDeferral();
            var operation = e.DownloadOperation;
            var downloadItem = new DownloadItem
            {
                Id = Interlocked.Increment(ref lastDownloadId),
                SuggestedFileName = Path.GetFileName(e.ResultFilePath),
                FullPath = e.ResultFilePath
            };
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    using (var callback = new BeforeDownloadCallback(e))
                    {
                        // Handled true hides WebView2's default download UI.
                        e.Handled = handler.OnBeforeDownload(this, this, downloadItem, callback);
                    }

                    // Set when the callback got an empty path; no progress is then reported.
                    if (e.Cancel)
                    {
                        return;
                    }

                    // The callback may have replaced the suggested path.
                    downloadItem.FullPath = e.ResultFilePath;
                    operation.StateChanged += (_, _) =>
                    {
                        downloadItem.FullPath = operation.ResultFilePath;
                        downloadItem.IsComplete = operation.State == CoreWebView2DownloadState.Completed;
                        // An interrupted download is reported as cancelled, whatever the reason.
                        downloadItem.IsCancelled = operation.State == CoreWebView2DownloadState.Interrupted;
                        handler.OnDownloadUpdated(this, this, downloadItem, EventDetail.Instance);
                    };
                }
                finally
                {
                    deferral.Complete();
                }
            }));
        }

        private void Core_ConsoleApiCalled(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
        {
            using var document = JsonDocument.Parse(e.ParameterObjectAsJson);
            var root = document.RootElement;
            // Arguments are joined with spaces. Strings print unquoted, other primitives as raw
            // JSON, and objects by their description; for example, console.log("a", 1, true) gives
            // "a 1 true".
            var message = string.Join(" ", root.GetProperty("args").EnumerateArray().Select(ReadConsoleArgument));
            var source = string.Empty;
            var line = 0;
            if (root.TryGetProperty("stackTrace", out var stackTrace)
                && stackTrace.GetProperty("callFrames").EnumerateArray().FirstOrDefault() is { ValueKind: JsonValueKind.Object } callFrame)
            {
                source = callFrame.GetProperty("url").GetString() ?? string.Empty;
                // DevTools line numbers start at 0; adding 1 makes them one-based, so 0 means
                // unknown.
                line = callFrame.GetProperty("lineNumber").GetInt32() + 1;
            }

            ConsoleMessage?.Invoke(this, new ConsoleMessageEventArgs(ToLogSeverity(root.GetProperty("type").GetString()), message, source, line));
        }

        private void Core_LogEntryAdded(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
        {
            using var document = JsonDocument.Parse(e.ParameterObjectAsJson);
            var entry = document.RootElement.GetProperty("entry");
            var source = entry.TryGetProperty("url", out var url) ? url.GetString() ?? string.Empty : string.Empty;
            // A missing line number stays 0, as above.
            var line = entry.TryGetProperty("lineNumber", out var lineNumber) ? lineNumber.GetInt32() + 1 : 0;
            ConsoleMessage?.Invoke(this, new ConsoleMessageEventArgs(ToLogSeverity(entry.GetProperty("level").GetString()), entry.GetProperty("text").GetString() ?? string.Empty, source, line));
        }

        private static string ReadConsoleArgument(JsonElement argument)
        {
            if (argument.TryGetProperty("value", out var value))
            {
                return value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.GetRawText();
            }

            return argument.TryGetProperty("description", out var description) ? description.GetString() ?? string.Empty : string.Empty;
        }

        private static LogSeverity ToLogSeverity(string? level)
        {
            // "assert" counts as Error; any other or missing level is Default, and Fatal is never
            // produced.
            return level switch
            {
                "verbose" or "debug" => LogSeverity.Verbose,
                "log" or "info" => LogSeverity.Info,
                "warning" => LogSeverity.Warning,
                "error" or "assert" => LogSeverity.Error,
                _ => LogSeverity.Default
            };
        }

        private static BrowserErrorCode ToErrorCode(CoreWebView2WebErrorStatus status)
        {
            return status switch
            {
                CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect => BrowserErrorCode.CertificateCommonNameIsIncorrect,
                CoreWebView2WebErrorStatus.CertificateExpired => BrowserErrorCode.CertificateExpired,
                CoreWebView2WebErrorStatus.ClientCertificateContainsErrors => BrowserErrorCode.ClientCertificateContainsErrors,
                CoreWebView2WebErrorStatus.CertificateRevoked => BrowserErrorCode.CertificateRevoked,
                CoreWebView2WebErrorStatus.CertificateIsInvalid => BrowserErrorCode.CertificateIsInvalid,
                _ => BrowserErrorCode.Other
            };
        }

        private static object? ReadJsonValue(string json)
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Numbers become double, for example 3 gives 3.0; objects and arrays come back as
            // their raw JSON text.
            return root.ValueKind switch
            {
                JsonValueKind.String => root.GetString(),
                JsonValueKind.Number => root.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null or JsonValueKind.Undefined => null,
                _ => json
            };
        }

        private sealed class FrameInfo : IFrame
        {
            public FrameInfo(bool isMain)
            {
                IsMain = isMain;
            }

            public bool IsMain { get; }
        }

        /// <summary>
        /// Stands for the details WebView2 does not hand over; the handlers only pass them on.
        /// </summary>
        private sealed class EventDetail : ISslInfo, IRequestCallback, IContextMenuParams, IDownloadItemCallback
        {
            /// <summary>
            /// One shared instance that carries no data.
            /// </summary>
            public static readonly EventDetail Instance = new();
        }

        private sealed class MenuModel : IMenuModel
        {
            private readonly IList<CoreWebView2ContextMenuItem> items;

            public MenuModel(IList<CoreWebView2ContextMenuItem> items)
            {
                this.items = items;
            }

            public void Clear()
            {
                // Clears the event's own item list, so the change reaches WebView2's menu.
                items.Clear();
            }
        }

        private sealed class RunContextMenuCallback : IRunContextMenuCallback
        {
            private readonly CoreWebView2ContextMenuRequestedEventArgs args;

            public RunContextMenuCallback(CoreWebView2ContextMenuRequestedEventArgs args)
            {
                this.args = args;
            }

            public void Cancel()
            {
                // Cancel marks the request handled, which hides the default menu.
                args.Handled = true;
            }

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// An unset size is 0 and an unset position -1.
        /// </summary>
        private sealed class WindowInfo : IWindowInfo
        {
            public WindowInfo(CoreWebView2WindowFeatures features)
            {
                // The casts truncate, for example 120.7 becomes 120.
                X = features.HasPosition ? (int)features.Left : -1;
                Y = features.HasPosition ? (int)features.Top : -1;
                Width = features.HasSize ? (int)features.Width : 0;
                Height = features.HasSize ? (int)features.Height : 0;
            }

            public int X { get; }

            public int Y { get; }

            public int Width { get; }

            public int Height { get; }
        }

        private sealed class BeforeDownloadCallback : IBeforeDownloadCallback
        {
            private readonly CoreWebView2DownloadStartingEventArgs args;

            public BeforeDownloadCallback(CoreWebView2DownloadStartingEventArgs args)
            {
                this.args = args;
            }

            public void Continue(string downloadPath, bool showDialog)
            {
                // A null or empty path cancels the download; otherwise the path replaces the
                // result path.
                if (string.IsNullOrEmpty(downloadPath))
                {
                    args.Cancel = true;
                    return;
                }

                args.ResultFilePath = downloadPath;
            }

            public void Dispose()
            {
            }
        }
    }
}
