using System;
using GarvaRo.Browser;

namespace GarvaRo.BrowserInterop.Experimental
{
    /// <summary>
    /// Popups open in a WebViewBrowser that the factory makes; the delegates show and close them.
    /// </summary>
    public sealed class LifeSpanHandler : ILifeSpanHandler
    {
        /// <summary>
        /// Called once per CreatePopupBrowser, so every popup gets whatever browser the factory
        /// returns at that moment.
        /// </summary>
        private readonly Func<WebViewBrowser> popupBrowserFactory;
        private Action<WebViewBrowser, string, string?, IWindowInfo>? onPopupCreated;
        private Action<WebViewBrowser, IBrowser>? onPopupDestroyed;

        private LifeSpanHandler(Func<WebViewBrowser> popupBrowserFactory)
        {
            this.popupBrowserFactory = popupBrowserFactory;
        }

        public static LifeSpanHandler Create(Func<WebViewBrowser> popupBrowserFactory)
        {
            return new LifeSpanHandler(popupBrowserFactory);
        }

        /// <summary>
        /// Calling this again replaces the earlier delegate; it returns this so setup calls can be
        /// chained.
        /// </summary>
        public LifeSpanHandler OnPopupCreated(Action<WebViewBrowser, string, string?, IWindowInfo> action)
        {
            onPopupCreated = action;
            return this;
        }

        public LifeSpanHandler OnPopupDestroyed(Action<WebViewBrowser, IBrowser> action)
        {
            onPopupDestroyed = action;
            return this;
        }

        /// <summary>
        /// Returns the same instance, so setters called after Build still change the built handler.
        /// </summary>
        public ILifeSpanHandler Build()
        {
            return this;
        }

        WebViewBrowser ILifeSpanHandler.CreatePopupBrowser()
        {
            return popupBrowserFactory();
        }

        void ILifeSpanHandler.OnPopupCreated(WebViewBrowser popupBrowser, string url, string? targetFrameName, IWindowInfo windowInfo)
        {
            // With no delegate set, popup creation passes without any reaction here.
            onPopupCreated?.Invoke(popupBrowser, url, targetFrameName, windowInfo);
        }

        void ILifeSpanHandler.OnPopupDestroyed(WebViewBrowser popupBrowser, IBrowser browser)
        {
            onPopupDestroyed?.Invoke(popupBrowser, browser);
        }
    }
}
