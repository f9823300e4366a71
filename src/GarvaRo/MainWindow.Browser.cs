/*
 * Supplies the main window's browser plumbing. It builds the download, JavaScript dialog and
 * context-menu handlers that each browser gets, and hosts popups, PDF views and print previews in
 * separate windows, each with its own chrome and close handling. It also opens and closes a single
 * QR scan window. The popupWindows, popupChromeStates and browserPageTitles dictionaries are keyed
 * by the browser control and tie the browser to its window; a window's entries are removed once it
 * closes. Close handling runs in order: Closing asks the browser host to close, then Closed
 * unregisters the browser and disposes the control.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GarvaRo.Browser;
using GarvaRo.BrowserInterop;
using GarvaRo.BrowserInterop.Fluent;

namespace GarvaRo;

public partial class MainWindow
{
    /// <summary>
    /// Each call builds a fresh handler for one browser. All instances still share this window's
    /// completed-download set, log and remembered download directory.
    /// </summary>
    private IDownloadHandler CreateDownloadHandler()
    {
        return DownloadHandler.Create()
            .OnBeforeDownload((chromiumWebBrowser, browser, downloadItem, callback) =>
            {
                // The callback is disposed when this block exits, so Continue must be called
                // inside it; returning true reports the event as handled.
                using (callback)
                {
                    var savePath = PromptDownloadPath(chromiumWebBrowser, downloadItem.SuggestedFileName, null, null);
                    // A null path from the prompt is passed on as an empty string rather than
                    // null.
                    callback.Continue(savePath ?? string.Empty, false);
                }

                return true;
            })
            .OnDownloadUpdated((chromiumWebBrowser, browser, downloadItem, callback) =>
            {
                // The completion branch returns early, so a finished item is never also reported
                // as cancelled in the same update.
                if (downloadItem.IsComplete)
                {
                    RememberDownloadDirectory(downloadItem.FullPath);
                    AppendLog("DOWNLOAD", $"다운로드를 완료했습니다: {downloadItem.FullPath}", Brushes.LightGreen);
                    // Logging and directory memory run on every completion update. Only the first
                    // report for a given id passes this check, so the dialog appears once per
                    // download.
                    if (TryRegisterCompletedDownload(downloadItem.Id.ToString(CultureInfo.InvariantCulture)))
                    {
                        ShowDownloadCompletedDialog(chromiumWebBrowser, downloadItem.FullPath);
                    }

                    return;
                }

                if (downloadItem.IsCancelled)
                {
                    AppendLog("DOWNLOAD", $"다운로드를 취소했습니다: {downloadItem.SuggestedFileName}", Brushes.Gold);
                }
            })
            .Build();
    }

    /// <summary>
    /// ResolveDialogTargetWindow is passed in so JavaScript dialogs can be parented to the window
    /// that hosts the browser raising them.
    /// </summary>
    private IJsDialogHandler CreateJsDialogHandler()
    {
        return new AppJsDialogHandler(ResolveDialogTargetWindow);
    }

    /// <summary>
    /// HashSet.Add returns false for an id already present, so repeats get false. The lock
    /// serializes concurrent callers on the shared set.
    /// </summary>
    private bool TryRegisterCompletedDownload(string downloadId)
    {
        lock (completedDownloadSync)
        {
            return completedDownloadIds.Add(downloadId);
        }
    }

    private void ShowDownloadCompletedDialog(IWebBrowser? chromiumWebBrowser, string downloadedFilePath)
    {
        // The dialog is posted to the dispatcher and not awaited, so the download callback returns
        // without waiting for the user.
        _ = Dispatcher.InvokeAsync(() =>
        {
            // Falls back to this window when no target can be resolved.
            var targetWindow = ResolveDialogTargetWindow(chromiumWebBrowser) ?? this;
            var completedMessage = string.IsNullOrWhiteSpace(downloadedFilePath)
                ? "다운로드가 완료되었습니다."
                : $"다운로드가 완료되었습니다.\n\n저장 위치\n{downloadedFilePath}";
            // The extra button opens the folder holding the file through OpenDownloadedFileFolder.
            AppJsDialogHandler.ShowAlert(targetWindow, "다운로드 완료", completedMessage, "폴더 열기", () => OpenDownloadedFileFolder(downloadedFilePath));
        });
    }

    /// <summary>
    /// There are three cases. An existing file opens Explorer with the file selected; an existing
    /// directory is opened directly; otherwise its parent directory is opened if it exists. Any
    /// exception is logged, not thrown.
    /// </summary>
    private void OpenDownloadedFileFolder(string? downloadedFilePath)
    {
        if (string.IsNullOrWhiteSpace(downloadedFilePath))
        {
            return;
        }

        try
        {
            var fullPath = Path.GetFullPath(downloadedFilePath);
            if (File.Exists(fullPath))
            {
                // The path is quoted inside /select so paths containing spaces stay one argument.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{fullPath}\"",
                    UseShellExecute = true
                });
                return;
            }

            // For a path such as C:\dl\a.pdf that no longer exists, folderPath becomes C:\dl,
            // which is opened only if that directory exists.
            var folderPath = Directory.Exists(fullPath)
                ? fullPath
                : Path.GetDirectoryName(fullPath);
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                AppendLog("WARNING", $"다운로드 폴더를 찾을 수 없습니다: {downloadedFilePath}", Brushes.Goldenrod);
                return;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = folderPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", $"다운로드 폴더 열기에 실패했습니다: {ex.Message}", Brushes.IndianRed);
        }
    }

    private IContextMenuHandler CreateContextMenuHandler()
    {
        return new AppContextMenuHandler(IsDeveloperOptionEnabled);
    }

    /// <summary>
    /// Passed as a delegate so the context-menu handler reads the current flag on each use, not a
    /// value captured at creation.
    /// </summary>
    private bool IsDeveloperOptionEnabled()
    {
        return isDeveloperOptionEnabled;
    }

    /// <summary>
    /// Lookup order: the main browser, or any browser in the main workspace, maps to this window; a
    /// registered popup maps to its own window. Failing both, the first active application window
    /// is used, and finally Application.Current.MainWindow, which can be null.
    /// </summary>
    private Window? ResolveDialogTargetWindow(IWebBrowser? chromiumWebBrowser)
    {
        if (chromiumWebBrowser is WebViewBrowser sourceBrowser)
        {
            if (ReferenceEquals(sourceBrowser, browser) ||
                (mainBrowserWorkspace?.ContainsBrowser(sourceBrowser) ?? false))
            {
                return this;
            }

            if (popupWindows.TryGetValue(sourceBrowser, out var popupWindow))
            {
                return popupWindow;
            }
        }

        // Reached for untracked browsers, for a null argument, or for a browser that is not a
        // WebViewBrowser.
        foreach (Window window in Application.Current.Windows)
        {
            if (window.IsActive)
            {
                return window;
            }
        }

        return Application.Current.MainWindow;
    }

    /// <summary>
    /// Reuses the main browser's RequestContext, which is null when there is no main browser. It
    /// gets the same handler set as other browsers, so popups opened from a popup take this same
    /// path.
    /// </summary>
    private WebViewBrowser CreatePopupBrowser()
    {
        var popupBrowser = new WebViewBrowser
        {
            RequestContext = browser?.RequestContext
        };

        popupBrowser.LifeSpanHandler = CreatePopupLifeSpanHandler();
        popupBrowser.DownloadHandler = CreateDownloadHandler();
        popupBrowser.JsDialogHandler = CreateJsDialogHandler();
        popupBrowser.MenuHandler = CreateContextMenuHandler();
        WireBrowserEvents(popupBrowser, "POPUP");
        // The task is not awaited, so its completion or failure is not observed here.
        _ = popupBrowser.SetDeveloperToolsEnabledAsync(isDeveloperOptionEnabled);
        return popupBrowser;
    }

    private void ShowPopupWindow(WebViewBrowser popupBrowserControl, string url, string? targetFrameName, IWindowInfo windowInfo)
    {
        // A non-positive size counts as unrequested and takes the default. A requested size is
        // raised to at least the minimum, so width 0 gives DefaultPopupWidth and any positive
        // width below MinimumPopupWidth gives MinimumPopupWidth.
        var requestedWidth = windowInfo.Width > 0
            ? Math.Max(windowInfo.Width, MinimumPopupWidth)
            : DefaultPopupWidth;
        var requestedHeight = windowInfo.Height > 0
            ? Math.Max(windowInfo.Height, MinimumPopupHeight)
            : DefaultPopupHeight;

        var popupWindow = CreatePopupWindow(popupBrowserControl, requestedWidth, requestedHeight);

        // Position is applied only when both coordinates are non-negative; otherwise the window
        // keeps its default startup location.
        if (windowInfo.X >= 0 && windowInfo.Y >= 0)
        {
            popupWindow.WindowStartupLocation = WindowStartupLocation.Manual;
            popupWindow.Left = windowInfo.X;
            popupWindow.Top = windowInfo.Y;
        }

        // Registered before Show, so ResolveDialogTargetWindow can already map this browser to its
        // window while the page loads.
        popupWindows[popupBrowserControl] = popupWindow;
        AttachPopupWindowLifetime(popupBrowserControl, popupWindow);
        popupWindow.Show();
        AppendLog("POPUP", $"팝업 창을 열었습니다: {url} ({requestedWidth}x{requestedHeight})", Brushes.LightSkyBlue);
    }

    /// <summary>
    /// The work is posted to the dispatcher and not awaited, so the caller returns before the
    /// window exists. Unlike CreatePopupBrowser, developer tools are not set on this browser.
    /// </summary>
    private void OpenPdfInPopupWindow(string url)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            var pdfBrowser = new WebViewBrowser
            {
                RequestContext = browser?.RequestContext,
                Address = url,
                LifeSpanHandler = CreatePopupLifeSpanHandler(),
                DownloadHandler = CreateDownloadHandler(),
                JsDialogHandler = CreateJsDialogHandler(),
                MenuHandler = CreateContextMenuHandler()
            };
            WireBrowserEvents(pdfBrowser, "PDF");

            var pdfWindow = CreatePopupWindow(pdfBrowser, DefaultPopupWidth, DefaultPopupHeight);
            popupWindows[pdfBrowser] = pdfWindow;
            AttachPopupWindowLifetime(pdfBrowser, pdfWindow);
            pdfWindow.Show();
            AppendLog("PDF", $"뷰어 창에서 PDF를 열었습니다: {url}", Brushes.LightSkyBlue);
        });
    }

    /// <summary>
    /// The chrome state is stored before the window is built, so later lookups by browser find its
    /// controls. The title uses whatever page title is stored for this browser.
    /// </summary>
    private Window CreatePopupWindow(WebViewBrowser popupBrowserControl, double width, double height)
    {
        var chromeState = CreatePopupChromeState(popupBrowserControl);
        popupChromeStates[popupBrowserControl] = chromeState;

        return new Window
        {
            Title = BuildWindowTitle(GetStoredBrowserPageTitle(popupBrowserControl)),
            Width = width,
            Height = height,
            Content = chromeState.LayoutRoot
        };
    }

    /// <summary>
    /// Activated refreshes all window titles. Closing asks the browser host to close before the
    /// window goes away. Closed then drops the window, chrome state and title entries and disposes
    /// the control if it is still live.
    /// </summary>
    private void AttachPopupWindowLifetime(WebViewBrowser popupBrowserControl, Window popupWindow)
    {
        popupWindow.Activated += (_, _) =>
        {
            RefreshWindowTitles();
        };

        popupWindow.Closing += (_, _) =>
        {
            ClosePopupBrowserHost(popupBrowserControl);
        };

        popupWindow.Closed += (_, _) =>
        {
            popupWindows.Remove(popupBrowserControl);
            popupChromeStates.Remove(popupBrowserControl);
            browserPageTitles.Remove(popupBrowserControl);
            if (!popupBrowserControl.IsDisposed)
            {
                popupBrowserControl.Dispose();
            }
        };
    }

    /// <summary>
    /// Each step checks for disposal, because the control or its host may already be gone when
    /// Closing fires. Any exception is swallowed so the window still closes.
    /// </summary>
    private static void ClosePopupBrowserHost(WebViewBrowser popupBrowserControl)
    {
        try
        {
            if (popupBrowserControl.IsDisposed)
            {
                return;
            }

            var browserHost = popupBrowserControl.GetBrowserHost();
            if (browserHost is null || browserHost.IsDisposed)
            {
                return;
            }

            browserHost.CloseBrowser(forceClose: true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Entries are removed before Close is called, so the Closed handler's removals find nothing
    /// and the window is not looked up again. Pending scroll positions are cleared only here. The
    /// log line is written even when the control was not registered.
    /// </summary>
    private void DestroyPopupWindow(WebViewBrowser popupBrowserControl, IBrowser popupBrowser)
    {
        if (popupWindows.TryGetValue(popupBrowserControl, out var popupWindow))
        {
            popupWindows.Remove(popupBrowserControl);
            popupChromeStates.Remove(popupBrowserControl);
            browserPageTitles.Remove(popupBrowserControl);
            pendingBrowserScrollPositions.Remove(popupBrowserControl);
            if (popupWindow.IsVisible)
            {
                popupWindow.Close();
            }
        }

        AppendLog("POPUP", $"팝업 창을 닫았습니다.", Brushes.SlateGray);
    }

    /// <summary>
    /// Builds a navigation bar with back, forward, reload/stop, home and an address box, docked
    /// above the browser. The bar's visibility follows isDebugChromeVisible at creation time; back
    /// and forward start disabled.
    /// </summary>
    private PopupChromeState CreatePopupChromeState(WebViewBrowser popupBrowserControl)
    {
        // FindResource throws if the style key cannot be found.
        var navigationButtonStyle = (Style)FindResource("NavigationIconButtonStyle");
        var navigationBar = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ECEFF4")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D8DEE9")),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Visibility = isDebugChromeVisible ? Visibility.Visible : Visibility.Collapsed
        };

        var backButton = new Button
        {
            Style = navigationButtonStyle,
            ToolTip = "뒤로",
            IsEnabled = false,
            Content = CreateIcon(18, 18, "M15 18L9 12L15 6")
        };

        var forwardButton = new Button
        {
            Style = navigationButtonStyle,
            ToolTip = "앞으로",
            IsEnabled = false,
            Content = CreateIcon(18, 18, "M9 18L15 12L9 6")
        };

        var reloadButton = new Button
        {
            Style = navigationButtonStyle,
            ToolTip = "새로고침",
            Tag = "Reload",
            Content = CreateIcon(18, 18, "M20 6V10H16", "M4 18V14H8", "M6.5 9A7 7 0 0 1 18.5 6L20 7.5", "M17.5 15A7 7 0 0 1 5.5 18L4 16.5")
        };

        var homeButton = new Button
        {
            Style = navigationButtonStyle,
            ToolTip = "홈",
            Margin = new Thickness(0, 0, 12, 0),
            Content = CreateIcon(18, 18, "M4 10.5L12 4L20 10.5", "M6.5 9.5V19H17.5V9.5", "M10 19V14H14V19")
        };

        var urlTextBox = new TextBox
        {
            Padding = new Thickness(10, 0, 12, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Text = popupBrowserControl.Address ?? string.Empty
        };

        var addressContainer = new Border
        {
            Height = 34,
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CBD5E1")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = urlTextBox
        };

        // The four button columns size to content; the star column gives the address box all
        // remaining width.
        var toolbar = new Grid
        {
            Margin = new Thickness(12, 10, 12, 10),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            }
        };

        Grid.SetColumn(backButton, 0);
        Grid.SetColumn(forwardButton, 1);
        Grid.SetColumn(reloadButton, 2);
        Grid.SetColumn(homeButton, 3);
        Grid.SetColumn(addressContainer, 4);

        toolbar.Children.Add(backButton);
        toolbar.Children.Add(forwardButton);
        toolbar.Children.Add(reloadButton);
        toolbar.Children.Add(homeButton);
        toolbar.Children.Add(addressContainer);
        navigationBar.Child = toolbar;

        backButton.Click += (_, _) =>
        {
            if (popupBrowserControl.CanGoBack)
            {
                popupBrowserControl.Back();
            }
        };

        forwardButton.Click += (_, _) =>
        {
            if (popupBrowserControl.CanGoForward)
            {
                popupBrowserControl.Forward();
            }
        };

        // The button doubles as stop. Its Tag starts as "Reload", and only a Tag of exactly "Stop"
        // makes a click stop loading instead of reloading.
        reloadButton.Click += (_, _) =>
        {
            if (string.Equals(reloadButton.Tag as string, "Stop", StringComparison.Ordinal))
            {
                popupBrowserControl.Stop();
                return;
            }

            popupBrowserControl.Reload(true);
        };

        // Loads the startupAddress field and does nothing when it is blank.
        homeButton.Click += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(startupAddress))
            {
                popupBrowserControl.Load(startupAddress);
            }
        };

        // Only Enter acts. The trimmed text is loaded as typed, and the key is marked handled even
        // when the text is blank.
        urlTextBox.KeyDown += (_, eventArgs) =>
        {
            if (eventArgs.Key != Key.Enter)
            {
                return;
            }

            var targetUrl = (urlTextBox.Text ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(targetUrl))
            {
                popupBrowserControl.Load(targetUrl);
            }

            eventArgs.Handled = true;
        };

        // Updates are posted to the dispatcher and skipped while the box has keyboard focus, so
        // navigation does not overwrite text the user is typing; the caret then moves to the end.
        popupBrowserControl.AddressChanged += (_, e) =>
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (!urlTextBox.IsKeyboardFocusWithin)
                {
                    urlTextBox.Text = e.NewValue?.ToString() ?? string.Empty;
                    urlTextBox.CaretIndex = urlTextBox.Text.Length;
                }
            });
        };

        var layoutRoot = new DockPanel();
        DockPanel.SetDock(navigationBar, Dock.Top);
        layoutRoot.Children.Add(navigationBar);
        // The browser is added last without a dock, so it fills the space left under the top
        // navigation bar.
        layoutRoot.Children.Add(popupBrowserControl);

        return new PopupChromeState(layoutRoot, navigationBar, backButton, forwardButton, reloadButton, homeButton, urlTextBox);
    }

    /// <summary>
    /// Print runs on the dispatcher and is awaited, so exceptions it throws reach the catch and
    /// give false. True means the request started, not that printing finished.
    /// </summary>
    private async Task<bool> StartDirectPrintAsync(WebViewBrowser sourceBrowser, string sourceTag)
    {
        try
        {
            await Dispatcher.InvokeAsync(() => sourceBrowser.Print());
            AppendLog("INFO", $"[{sourceTag}] 인쇄 요청을 시작했습니다.", Brushes.LightGreen);
            return true;
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", $"[{sourceTag}] 인쇄를 시작하지 못했습니다. {ex.Message}", Brushes.IndianRed);
            return false;
        }
    }

    /// <summary>
    /// Flow: prepare the temp directory and prune old PDFs, retitle the page, render it to a PDF,
    /// open the preview window, then restore the title in finally. The title is restored only if
    /// the retitle script succeeded.
    /// </summary>
    private async Task<bool> OpenPrintPreviewAsync(WebViewBrowser sourceBrowser, string sourceTag)
    {
        var titleOverridden = false;

        try
        {
            // The preview directory sits under the user's temp path, with DefaultWindowTitle as
            // one path segment.
            var previewDirectory = Path.Combine(Path.GetTempPath(), "Ralmenix", DefaultWindowTitle, PrintPreviewDirectoryName);
            Directory.CreateDirectory(previewDirectory);
            CleanupOldPrintPreviewFiles(previewDirectory);

            // Without a ready JavaScript context the retitle is skipped, but the PDF is still
            // produced.
            if (await WaitForJavascriptContextAsync(sourceBrowser))
            {
                try
                {
                    // The original title is saved on window so the finally block can restore it. A
                    // failure here leaves titleOverridden false.
                    _ = await sourceBrowser.EvaluateScriptAsync(
                        """
                        (() => {
                          window.__garvaroPrintPreviewOriginalTitle = document.title;
                          document.title = '인쇄 미리보기';
                        })();
                        """);
                    titleOverridden = true;
                }
                catch
                {
                }
            }

            // A second-resolution timestamp plus a GUID in "N" format (32 hex digits, no hyphens)
            // keeps names distinct even for previews made within the same second.
            var pdfFileName = $"print-preview-{Ralmenix.Shared.KstTime.NowDateTime:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.pdf";
            var pdfPath = Path.Combine(previewDirectory, pdfFileName);
            var pdfCreated = await sourceBrowser.PrintToPdfAsync(pdfPath, new PdfPrintSettings
            {
                PrintBackground = true,
                PreferCssPageSize = true
            });

            // Both the returned flag and the file on disk must be present before the preview
            // opens.
            if (!pdfCreated || !File.Exists(pdfPath))
            {
                AppendLog("WARNING", $"[{sourceTag}] 인쇄 미리보기 PDF를 생성하지 못했습니다.", Brushes.Goldenrod);
                return false;
            }

            await Dispatcher.InvokeAsync(() => OpenPrintPreviewWindow(sourceBrowser, pdfPath));
            AppendLog("INFO", $"[{sourceTag}] 인쇄 미리보기 창을 열었습니다: {pdfPath}", Brushes.LightGreen);
            return true;
        }
        catch (Exception ex)
        {
            AppendLog("ERROR", $"[{sourceTag}] 인쇄 미리보기 생성에 실패했습니다: {ex.Message}", Brushes.IndianRed);
            return false;
        }
        finally
        {
            // Finally also runs after the early return and after exceptions. The script restores
            // the title only when the saved value is still a string.
            if (titleOverridden)
            {
                try
                {
                    _ = await sourceBrowser.EvaluateScriptAsync(
                        """
                        (() => {
                          if (typeof window.__garvaroPrintPreviewOriginalTitle === 'string') {
                            document.title = window.__garvaroPrintPreviewOriginalTitle;
                          }
                        })();
                        """);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// The PDF is loaded by file URI with "#toolbar=0" appended. The window is registered in
    /// popupWindows for dialog lookup but gets no chrome state, and its own button sits above the
    /// preview.
    /// </summary>
    private void OpenPrintPreviewWindow(WebViewBrowser sourceBrowser, string pdfPath)
    {
        var previewUri = new Uri(pdfPath).AbsoluteUri + "#toolbar=0";
        var previewBrowser = new WebViewBrowser
        {
            RequestContext = browser?.RequestContext,
            Address = previewUri,
            LifeSpanHandler = CreatePopupLifeSpanHandler(),
            DownloadHandler = CreateDownloadHandler(),
            JsDialogHandler = CreateJsDialogHandler(),
            MenuHandler = CreateContextMenuHandler()
        };
        WireBrowserEvents(previewBrowser, "PRINT");
        // Seeded so BuildWindowTitle has a title before the page reports one.
        browserPageTitles[previewBrowser] = "인쇄 미리보기";

        var printButton = new Button
        {
            Content = "출력",
            MinWidth = 88,
            Height = 32,
            Margin = new Thickness(0, 8, 10, 8),
            Padding = new Thickness(16, 0, 16, 0),
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        var layout = new DockPanel();
        DockPanel.SetDock(printButton, Dock.Top);
        layout.Children.Add(printButton);
        layout.Children.Add(previewBrowser);

        // The window is at least 1100 wide and at least DefaultQrScanHeight tall; a restored saved
        // placement can then override this.
        var previewWindow = new Window
        {
            Title = "인쇄 미리보기",
            Width = Math.Max(DefaultPopupWidth, 1100),
            Height = Math.Max(DefaultPopupHeight, DefaultQrScanHeight),
            Content = layout
        };
        // Restored before Show, under the same key that SaveWindowPlacement uses on Closed.
        RestoreWindowPlacement(previewWindow, PrintPreviewWindowPlacementConfigKey);

        popupWindows[previewBrowser] = previewWindow;
        previewWindow.Title = BuildWindowTitle(GetStoredBrowserPageTitle(previewBrowser));
        previewWindow.Activated += (_, _) =>
        {
            RefreshWindowTitles();
        };
        previewWindow.Closing += (_, _) =>
        {
            ClosePopupBrowserHost(previewBrowser);
        };
        printButton.Click += (_, _) =>
        {
            try
            {
                // Prints the original source page rather than the PDF shown in the preview; errors
                // are logged, not thrown.
                sourceBrowser.Print();
            }
            catch (Exception ex)
            {
                AppendLog("ERROR", $"[PRINT] 실제 인쇄를 시작하지 못했습니다: {ex.Message}", Brushes.IndianRed);
            }
        };
        // There is no chrome-state entry to remove here, because this window never created one.
        previewWindow.Closed += (_, _) =>
        {
            SaveWindowPlacement(previewWindow, PrintPreviewWindowPlacementConfigKey);
            popupWindows.Remove(previewBrowser);
            browserPageTitles.Remove(previewBrowser);
            if (!previewBrowser.IsDisposed)
            {
                previewBrowser.Dispose();
            }
        };

        previewWindow.Show();
    }

    /// <summary>
    /// Deletes top-level .pdf files last written at or before now minus
    /// PrintPreviewCleanupThreshold. Both times pass through KstTime so they are compared in the
    /// same zone. Per-file errors are swallowed so one locked file does not stop the rest.
    /// </summary>
    private static void CleanupOldPrintPreviewFiles(string previewDirectory)
    {
        try
        {
            if (!Directory.Exists(previewDirectory))
            {
                return;
            }

            var threshold = Ralmenix.Shared.KstTime.Now - PrintPreviewCleanupThreshold;
            foreach (var filePath in Directory.EnumerateFiles(previewDirectory, "*.pdf", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var lastWriteTime = Ralmenix.Shared.KstTime.FromUtc(File.GetLastWriteTimeUtc(filePath));
                    if (lastWriteTime <= threshold)
                    {
                        File.Delete(filePath);
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Keeps a single scan window. If one is visible it is brought forward and no new one is made;
    /// the flag is set inside the dispatcher call and read after the await.
    /// </summary>
    private async Task OpenQrScanWindowAsync(WebViewBrowser sourceBrowser)
    {
        var alreadyOpened = false;

        await Dispatcher.InvokeAsync(() =>
        {
            if (qrScanWindow is not null && qrScanWindow.IsVisible)
            {
                alreadyOpened = true;
                qrScanWindow.Topmost = true;
                qrScanWindow.Activate();
                return;
            }

            // Owner is the window hosting the requesting browser, so CenterOwner centres the scan
            // window over it.
            var ownerWindow = ResolveDialogTargetWindow(sourceBrowser) ?? this;
            var scanWindow = new ZDocs.NativeQrScanWindow
            {
                Title = BuildWindowTitle(QrScanWindowTitle),
                Width = DefaultQrScanWidth,
                Height = DefaultQrScanHeight,
                MinWidth = 640,
                MinHeight = DefaultPopupHeight,
                Owner = ownerWindow,
                ShowInTaskbar = false,
                ShowActivated = true,
                Topmost = true,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // Handlers and the stored source browser and window are set before Show, so events
            // raised once it opens see them. The modal lock is applied after Show.
            RestoreWindowPlacement(scanWindow, QrScanWindowPlacementConfigKey);
            scanWindow.ScanDetected += QrScanWindow_ScanDetected;
            scanWindow.ScanCancelled += QrScanWindow_ScanCancelled;
            scanWindow.Closing += QrScanWindow_Closing;
            scanWindow.Closed += QrScanWindow_Closed;

            qrScanSourceBrowser = sourceBrowser;
            qrScanWindow = scanWindow;
            scanWindow.Show();
            ApplyQrScanModalWindowLock(scanWindow);
            scanWindow.Activate();
        });

        if (alreadyOpened)
        {
            AppendLog("QRSCAN", "QR/Barcode 스캔 창이 이미 열려 있어 다시 활성화했습니다.", Brushes.Goldenrod);
            return;
        }

        AppendLog("QRSCAN", "QR/Barcode 스캔 창을 열었습니다.", Brushes.LightGreen, false, true);
    }

    /// <summary>
    /// Handling is started without awaiting, so the scan window's event returns at once.
    /// </summary>
    private void QrScanWindow_ScanDetected(object? sender, ZDocs.NativeQrScanDetectedEventArgs e)
    {
        _ = HandleSuccessfulQrScanAsync(e.Value, e.Format);
    }

    private void QrScanWindow_ScanCancelled(object? sender, EventArgs e)
    {
        AppendLog("QRSCAN", "QR/Barcode 스캔을 취소했습니다.", Brushes.Goldenrod, false, true);
    }

    /// <summary>
    /// Works in two dispatcher steps. The first picks the window to reactivate (this window when no
    /// source browser is stored) and closes the scan window; the second activates that window if
    /// visible. The owner is resolved even when no scan window exists.
    /// </summary>
    private async Task CloseQrScanWindowAsync()
    {
        Window? ownerWindow = null;
        await Dispatcher.InvokeAsync(() =>
        {
            ownerWindow = qrScanSourceBrowser is null
                ? this
                : ResolveDialogTargetWindow(qrScanSourceBrowser);

            if (qrScanWindow is null)
            {
                return;
            }

            // Set before Close so the Closing handler can tell this close comes from code rather
            // than the user.
            suppressQrScanWindowClosing = true;
            if (qrScanWindow.IsVisible)
            {
                qrScanWindow.Close();
            }
        });

        await Dispatcher.InvokeAsync(() =>
        {
            if (ownerWindow is not null && ownerWindow.IsVisible)
            {
                ownerWindow.Activate();
            }
        });
    }
}
