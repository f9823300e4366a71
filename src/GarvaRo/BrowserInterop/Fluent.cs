using System;

namespace GarvaRo.BrowserInterop.Fluent
{
    /// <summary>
    /// A download handler made of delegates; a missing delegate leaves the download to the browser.
    /// </summary>
    public sealed class DownloadHandler : IDownloadHandler
    {
        private Func<IWebBrowser, IBrowser, DownloadItem, IBeforeDownloadCallback, bool>? onBeforeDownload;
        private Action<IWebBrowser, IBrowser, DownloadItem, IDownloadItemCallback>? onDownloadUpdated;

        private DownloadHandler()
        {
        }

        public static DownloadHandler Create()
        {
            return new DownloadHandler();
        }

        /// <summary>
        /// Calling this again replaces the earlier delegate; returning this allows chaining.
        /// </summary>
        public DownloadHandler OnBeforeDownload(Func<IWebBrowser, IBrowser, DownloadItem, IBeforeDownloadCallback, bool> action)
        {
            onBeforeDownload = action;
            return this;
        }

        public DownloadHandler OnDownloadUpdated(Action<IWebBrowser, IBrowser, DownloadItem, IDownloadItemCallback> action)
        {
            onDownloadUpdated = action;
            return this;
        }

        /// <summary>
        /// Returns the same instance, so setters called after Build still take effect.
        /// </summary>
        public IDownloadHandler Build()
        {
            return this;
        }

        bool IDownloadHandler.OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
        {
            // With no delegate this answers false, which leaves the download to the browser.
            return onBeforeDownload?.Invoke(chromiumWebBrowser, browser, downloadItem, callback) ?? false;
        }

        void IDownloadHandler.OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
        {
            onDownloadUpdated?.Invoke(chromiumWebBrowser, browser, downloadItem, callback);
        }
    }
}
