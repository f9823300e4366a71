using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using GarvaRo.Browser;

namespace GarvaRo.BrowserInterop
{
    // The browser layer the window code is written against. GarvaRo.Browser.WebViewBrowser does the
    // work on WebView2; the types here carry only what the callers use.
    public interface IWebBrowser
    {
    }

    public interface IBrowser
    {
    }

    public interface IRequestContext
    {
    }

    public interface IContextMenuParams
    {
    }

    public interface ISslInfo
    {
    }

    public interface IRequestCallback
    {
    }

    public interface IDownloadItemCallback
    {
    }

    public interface IFrame
    {
        bool IsMain { get; }
    }

    public interface IJsDialogCallback
    {
        bool IsDisposed { get; }

        void Continue(bool success, string? userInput = null);
    }

    public interface IMenuModel
    {
        void Clear();
    }

    public interface IRunContextMenuCallback : IDisposable
    {
        void Cancel();
    }

    public interface IWindowInfo
    {
        int X { get; }

        int Y { get; }

        int Width { get; }

        int Height { get; }
    }

    public interface IBeforeDownloadCallback : IDisposable
    {
        /// <summary>
        /// An empty path cancels the download.
        /// </summary>
        void Continue(string downloadPath, bool showDialog);
    }

    public interface IJsDialogHandler
    {
        bool OnJSDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, BrowserDialogType dialogType, string messageText, string defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage);

        bool OnBeforeUnloadDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string messageText, bool isReload, IJsDialogCallback callback);
    }

    public interface IRequestHandler
    {
        bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, BrowserErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback);
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);

        bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public interface IFindHandler
    {
        /// <summary>
        /// As raised by WebViewBrowser, identifier is always 0, selectionRect empty and finalUpdate
        /// true.
        /// </summary>
        void OnFindResult(IWebBrowser chromiumWebBrowser, IBrowser browser, int identifier, int count, BrowserStructs.Rect selectionRect, int activeMatchOrdinal, bool finalUpdate);
    }

    public interface ILifeSpanHandler
    {
        /// <summary>
        /// The returned browser must be loaded into a window for its core to start. The opener's
        /// request waits until that start ends or the popup is disposed.
        /// </summary>
        WebViewBrowser CreatePopupBrowser();

        /// <summary>
        /// Called before the popup's core exists, so showing popupBrowser here is what lets that
        /// wait end.
        /// </summary>
        void OnPopupCreated(WebViewBrowser popupBrowser, string url, string? targetFrameName, IWindowInfo windowInfo);

        /// <summary>
        /// Raised when the popup's page asks to close its window; both arguments are the popup.
        /// </summary>
        void OnPopupDestroyed(WebViewBrowser popupBrowser, IBrowser browser);
    }

    public interface IDownloadHandler
    {
        bool OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);

        void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback);
    }

    public enum BrowserDialogType
    {
        Alert,
        Confirm,
        Prompt
    }

    public enum LogSeverity
    {
        Default,
        Verbose,
        Info,
        Warning,
        Error,
        Fatal
    }

    /// <summary>
    /// The certificate values are WebView2's certificate statuses; every other failure is Other.
    /// </summary>
    public enum BrowserErrorCode
    {
        CertificateCommonNameIsIncorrect,
        CertificateExpired,
        ClientCertificateContainsErrors,
        CertificateRevoked,
        CertificateIsInvalid,
        Other
    }

    public static class BrowserStructs
    {
        public struct Rect
        {
        }
    }

    public sealed class DownloadItem
    {
        /// <summary>
        /// Ids start at 1 and are unique across every browser in the process.
        /// </summary>
        public int Id { get; set; }

        public string SuggestedFileName { get; set; } = string.Empty;

        public string FullPath { get; set; } = string.Empty;

        public bool IsComplete { get; set; }

        /// <summary>
        /// Also true when the download was interrupted for any reason.
        /// </summary>
        public bool IsCancelled { get; set; }
    }

    public sealed class JavascriptResponse
    {
        public bool Success { get; set; }

        /// <summary>
        /// A string, a double, a bool, null, or the raw JSON text of an object or array.
        /// </summary>
        public object? Result { get; set; }

        /// <summary>
        /// Set only when Success is false.
        /// </summary>
        public string? Message { get; set; }
    }

    public sealed class PdfPrintSettings
    {
        public bool PrintBackground { get; set; }

        public bool PreferCssPageSize { get; set; }
    }

    public sealed class BrowserValueChangedEventArgs : EventArgs
    {
        public BrowserValueChangedEventArgs(object? newValue)
        {
            NewValue = newValue;
        }

        public object? NewValue { get; }
    }

    public sealed class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool canGoBack, bool canGoForward, bool isLoading)
        {
            CanGoBack = canGoBack;
            CanGoForward = canGoForward;
            IsLoading = isLoading;
        }

        public bool CanGoBack { get; }

        public bool CanGoForward { get; }

        public bool IsLoading { get; }
    }

    public sealed class LoadErrorEventArgs : EventArgs
    {
        public LoadErrorEventArgs(IFrame frame, BrowserErrorCode errorCode, string failedUrl)
        {
            Frame = frame;
            ErrorCode = errorCode;
            FailedUrl = failedUrl;
        }

        public IFrame Frame { get; }

        public BrowserErrorCode ErrorCode { get; }

        public string FailedUrl { get; }
    }

    /// <summary>
    /// Message is the JSON text the page posted.
    /// </summary>
    public sealed class JavascriptMessageReceivedEventArgs : EventArgs
    {
        public JavascriptMessageReceivedEventArgs(object? message)
        {
            Message = message;
        }

        public object? Message { get; }
    }

    public sealed class ConsoleMessageEventArgs : EventArgs
    {
        public ConsoleMessageEventArgs(LogSeverity level, string message, string source, int line)
        {
            Level = level;
            Message = message;
            Source = source;
            Line = line;
        }

        public LogSeverity Level { get; }

        public string Message { get; }

        public string Source { get; }

        /// <summary>
        /// One-based; 0 when unknown.
        /// </summary>
        public int Line { get; }
    }

    /// <summary>
    /// Keeps the runtime settings; all browsers share the one WebView2 environment made from them, so
    /// they share cookies and cache.
    /// </summary>
    public static class BrowserRuntime
    {
        private static BrowserRuntimeSettings? settings;
        private static Task<CoreWebView2Environment>? environmentTask;

        /// <summary>
        /// True from Initialize with non-null settings until Shutdown.
        /// </summary>
        public static bool IsInitialized => settings != null;

        /// <summary>
        /// Throws WebView2RuntimeNotFoundException when no runtime is installed; needs no Initialize.
        /// </summary>
        public static string BrowserEngineVersion
        {
            get { return CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        }

        internal static string UserAgent
        {
            // Blank when not initialized, which keeps the runtime's own user agent.
            get { return settings?.UserAgent ?? string.Empty; }
        }

        public static void Initialize(BrowserRuntimeSettings runtimeSettings)
        {
            // Must run before the first browser starts. The environment is built only once, so
            // later settings change only the user agent of browsers started afterwards.
            settings = runtimeSettings;
        }

        public static void Shutdown()
        {
            settings = null;
            // Clearing the task makes the next browser build a new environment; browsers already
            // started keep theirs.
            environmentTask = null;
        }

        /// <summary>
        /// Created once, on the UI thread of the first browser that starts.
        /// </summary>
        internal static Task<CoreWebView2Environment> GetEnvironmentAsync()
        {
            if (environmentTask == null)
            {
                var arguments = new List<string>();
                foreach (var argument in settings?.CommandLineArguments ?? new Dictionary<string, string>())
                {
                    // Each pair becomes one switch, for example key "a" with value "b" gives
                    // "--a=b"; the switches are then joined with spaces.
                    arguments.Add($"--{argument.Key}={argument.Value}");
                }

                if (!string.IsNullOrWhiteSpace(settings?.AcceptLanguageList))
                {
                    // For example, "ko,en" gives "--accept-lang=ko,en".
                    arguments.Add("--accept-lang=" + settings.AcceptLanguageList);
                }

                // A blank locale passes null, leaving the runtime's default language.
                var options = new CoreWebView2EnvironmentOptions(string.Join(" ", arguments), string.IsNullOrWhiteSpace(settings?.Locale) ? null : settings.Locale);
                // The installed runtime is used; a blank cache path passes null, so the runtime
                // picks its default user data folder.
                environmentTask = CoreWebView2Environment.CreateAsync(null, string.IsNullOrWhiteSpace(settings?.CachePath) ? null : settings.CachePath, options);
            }

            return environmentTask;
        }
    }
}
