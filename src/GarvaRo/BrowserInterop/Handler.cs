namespace GarvaRo.BrowserInterop.Handler
{
    /// <summary>
    /// Returning false leaves the dialog to the browser, which then dismisses it unanswered.
    /// </summary>
    public class JsDialogHandler : IJsDialogHandler
    {
        public virtual bool OnJSDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, BrowserDialogType dialogType, string messageText, string defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage)
        {
            return false;
        }

        public virtual bool OnBeforeUnloadDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string messageText, bool isReload, IJsDialogCallback callback)
        {
            return false;
        }
    }

    /// <summary>
    /// Returning false keeps the request blocked, as WebView2 does by default.
    /// </summary>
    public class RequestHandler : IRequestHandler
    {
        public virtual bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, BrowserErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            return false;
        }
    }

    /// <summary>
    /// The defaults leave the menu as it is and let the browser show it.
    /// </summary>
    public class ContextMenuHandler : IContextMenuHandler
    {
        public virtual void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
        }

        public virtual bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            return false;
        }
    }
}
