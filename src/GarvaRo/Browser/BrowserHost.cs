/*
 * Holds settings for the browser runtime, exposes a WebViewBrowser through a host facade that
 * forwards close, navigation-entry and find requests to it, and wraps a WebView2 script dialog
 * event so a caller can answer the dialog once.
 */
using System;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;
using GarvaRo.BrowserInterop;

namespace GarvaRo.Browser
{
    public sealed class BrowserRuntimeSettings
    {
        public string RootCachePath { get; set; } = string.Empty;

        public string CachePath { get; set; } = string.Empty;

        /// <summary>
        /// Keys compare case-insensitively, so argument names that differ only in case count as the
        /// same key.
        /// </summary>
        public IDictionary<string, string> CommandLineArguments { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string UserAgent { get; set; } = string.Empty;

        public string Locale { get; set; } = string.Empty;

        public string AcceptLanguageList { get; set; } = string.Empty;
    }

    public sealed class BrowserHost
    {
        private readonly WebViewBrowser owner;

        public BrowserHost(WebViewBrowser owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Reports the owner's disposed state rather than tracking one of its own.
        /// </summary>
        public bool IsDisposed
        {
            get { return owner.IsDisposed; }
        }

        public void CloseBrowser(bool forceClose)
        {
            owner.CloseFromHost();
        }

        public NavigationEntry? GetVisibleNavigationEntry()
        {
            return owner.GetVisibleNavigationEntry();
        }

        public void Find(string searchText, bool forward, bool matchCase, bool findNext)
        {
            owner.BeginFind(searchText, forward, matchCase, findNext);
        }

        public void StopFinding(bool clearSelection)
        {
            owner.StopFinding(clearSelection);
        }
    }

    internal sealed class DialogCallback : IJsDialogCallback, IDisposable
    {
        private readonly CoreWebView2ScriptDialogOpeningEventArgs args;

        public DialogCallback(CoreWebView2ScriptDialogOpeningEventArgs args)
        {
            this.args = args;
        }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Returns early after Dispose. For a prompt dialog the result text is set to userInput, or
        /// empty if it is null, before any accept. When success is false, Accept is not called and
        /// the dialog is left unaccepted.
        /// </summary>
        public void Continue(bool success, string? userInput = null)
        {
            if (IsDisposed)
            {
                return;
            }
            if (args.Kind == CoreWebView2ScriptDialogKind.Prompt)
            {
                args.ResultText = userInput ?? string.Empty;
            }
            if (success)
            {
                args.Accept();
            }
        }

        /// <summary>
        /// Only sets the flag, so any later Continue call returns early.
        /// </summary>
        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}
