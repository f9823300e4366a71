/*
 * Hosts up to two WebViewBrowser instances in a Grid: a primary pane that fills the width alone
 * and, once split, a fixed-width draggable divider plus a secondary pane to its right. The attach
 * methods put browsers into reusable Border pane hosts, close and dispose any browser they
 * replace, rebuild the columns, then decide which browser is active. Mouse, keyboard-focus, native
 * focus and accelerator events from both the pane hosts and the browsers all go through
 * TryActivateBrowser, which switches the active browser and repaints the active-pane border. A
 * primary must be attached before a secondary, and after Dispose the attach, activate and close
 * methods throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GarvaRo.Browser;

namespace GarvaRo;

/// <summary>
/// A bounded host for one primary browser and an optional secondary split browser.
/// </summary>
internal sealed class MainBrowserWorkspace : Grid, IDisposable
{
    /// <summary>
    /// Applied to both panes while split, with the inactive pane's border drawn transparent, so
    /// both panes keep the same content size and nothing shifts when activation moves between them.
    /// </summary>
    private const double ActivePaneBorderThickness = 2;
    /// <summary>
    /// Set as MinWidth on both star columns only while split, so dragging the divider cannot shrink
    /// either pane below this width.
    /// </summary>
    private const double MinimumSplitPaneWidth = 160;
    /// <summary>
    /// Used for both the splitter's Width and its fixed middle column, so the divider exactly fills
    /// its column.
    /// </summary>
    private const double SplitDividerWidth = 6;

    /// <summary>
    /// Created once and frozen so every workspace instance can share the same read-only brush.
    /// </summary>
    private static readonly Brush ActivePaneBorderBrush = CreateActivePaneBorderBrush();
    private static readonly Brush SplitDividerBrush = CreateSplitDividerBrush();
    private static readonly Thickness HiddenPaneBorderThickness = new(0);
    private static readonly Thickness VisiblePaneBorderThickness = new(ActivePaneBorderThickness);

    /// <summary>
    /// The pane hosts and divider are created once and reused; RebuildLayout only re-adds them to
    /// Children, so the handlers wired in the constructor stay in place for the workspace's
    /// lifetime.
    /// </summary>
    private readonly Border primaryPaneHost;
    private readonly Border secondaryPaneHost;
    private readonly GridSplitter splitDivider;

    /// <summary>
    /// Refers to PrimaryBrowser or SecondaryBrowser once a primary is attached, and is cleared by
    /// Dispose; it can still point at a browser disposed elsewhere, which is why callers recheck it
    /// with ContainsBrowser.
    /// </summary>
    private WebViewBrowser? activeBrowser;
    private bool isDisposed;

    public MainBrowserWorkspace()
    {
        // Keeps hosted browser content from painting outside the workspace's own bounds.
        ClipToBounds = true;
        primaryPaneHost = CreatePaneHost();
        secondaryPaneHost = CreatePaneHost();
        splitDivider = CreateSplitDivider();

        primaryPaneHost.PreviewMouseDown += PaneHost_PreviewMouseDown;
        primaryPaneHost.GotKeyboardFocus += PaneHost_GotKeyboardFocus;
        secondaryPaneHost.PreviewMouseDown += PaneHost_PreviewMouseDown;
        secondaryPaneHost.GotKeyboardFocus += PaneHost_GotKeyboardFocus;

        // With no browsers attached yet this leaves the grid with no columns and no children.
        RebuildLayout();
    }

    /// <summary>
    /// Raised after <see cref="ActiveBrowser"/> changes to a different open browser.
    /// </summary>
    public event EventHandler? ActiveBrowserChanged;

    /// <summary>
    /// Raised when native focus returns to the already-active pane.
    /// </summary>
    public event EventHandler? ActiveBrowserRefreshRequested;

    /// <summary>
    /// Raised only when a secondary browser is actually attached or removed.
    /// </summary>
    public event EventHandler? SplitStateChanged;

    /// <summary>
    /// Gets the always-present primary browser when a live tab is attached.
    /// </summary>
    public WebViewBrowser? PrimaryBrowser { get; private set; }

    /// <summary>
    /// Gets the optional split-right browser.
    /// </summary>
    public WebViewBrowser? SecondaryBrowser { get; private set; }

    /// <summary>
    /// Gets the browser of the currently active pane.
    /// </summary>
    public WebViewBrowser? ActiveBrowser => activeBrowser;

    /// <summary>
    /// Gets whether the workspace is currently showing both browsers.
    /// </summary>
    public bool IsSplit => SecondaryBrowser is not null;

    /// <summary>
    /// Gets the currently attached open browsers, primary first.
    /// </summary>
    public IReadOnlyList<WebViewBrowser> OpenBrowsers
    {
        get
        {
            // A disposed primary hides both browsers, so a live secondary is not reported alone;
            // for example, a disposed primary with an open secondary yields an empty list.
            WebViewBrowser? primary = PrimaryBrowser;
            if (primary is null || primary.IsDisposed)
            {
                return Array.Empty<WebViewBrowser>();
            }

            WebViewBrowser? secondary = SecondaryBrowser;
            // A new array is built on each read, so callers may keep the result without it
            // changing under them.
            return secondary is null || secondary.IsDisposed
                ? new[] { primary }
                : new[] { primary, secondary };
        }
    }

    /// <summary>
    /// Returns whether <paramref name="browser"/> is attached to either pane.
    /// </summary>
    public bool ContainsBrowser(WebViewBrowser? browser) =>
        browser is not null &&
        !browser.IsDisposed &&
        (ReferenceEquals(browser, PrimaryBrowser) || ReferenceEquals(browser, SecondaryBrowser));

    /// <summary>
    /// Attaches or safely replaces the always-present primary browser.
    /// </summary>
    public void AttachPrimaryBrowser(WebViewBrowser browser)
    {
        EnsureNotDisposed();
        ArgumentNullException.ThrowIfNull(browser);
        EnsureBrowserIsOpen(browser);

        // Re-attaching the current primary does not replace or dispose it; it only makes it the
        // active pane.
        if (ReferenceEquals(PrimaryBrowser, browser))
        {
            ActivateBrowser(browser);
            return;
        }

        if (ReferenceEquals(SecondaryBrowser, browser))
        {
            throw new ArgumentException(
                "The secondary browser cannot also be attached as the primary browser.",
                nameof(browser));
        }

        // Computed before the old primary is detached, because afterwards activeBrowser may still
        // reference the disposed browser; if the open secondary is active, it stays active and
        // only the borders are refreshed.
        var replacedPrimary = PrimaryBrowser;
        var activeWillBeRemoved = activeBrowser is null ||
                                  ReferenceEquals(activeBrowser, replacedPrimary) ||
                                  !ContainsBrowser(activeBrowser);

        if (replacedPrimary is not null)
        {
            // Handlers are removed and the property cleared before disposal, so events raised
            // while the old browser closes are not routed back into this workspace.
            DetachBrowser(primaryPaneHost, replacedPrimary);
            PrimaryBrowser = null;
            CloseAndDisposeBrowser(replacedPrimary);
        }

        PrimaryBrowser = browser;
        AttachBrowser(primaryPaneHost, browser);
        // The column count does not change here, but the rebuild resets the pane widths to equal
        // stars, dropping any ratio set with the divider.
        RebuildLayout();

        if (activeWillBeRemoved)
        {
            // Raises ActiveBrowserChanged because the active reference moves to the new browser.
            SetActiveBrowser(browser);
        }
        else
        {
            UpdatePaneVisuals();
        }
    }

    /// <summary>
    /// Attaches or safely replaces the optional secondary split browser.
    /// </summary>
    public void AttachSecondaryBrowser(WebViewBrowser browser)
    {
        EnsureNotDisposed();
        ArgumentNullException.ThrowIfNull(browser);
        EnsureBrowserIsOpen(browser);

        // The secondary column only exists beside a primary, so the order primary-then-secondary
        // is enforced here.
        if (PrimaryBrowser is null)
        {
            throw new InvalidOperationException(
                "Attach the primary browser before attaching the secondary browser.");
        }

        if (ReferenceEquals(PrimaryBrowser, browser))
        {
            throw new ArgumentException(
                "The primary browser cannot also be attached as the secondary browser.",
                nameof(browser));
        }

        // Unlike AttachPrimaryBrowser, re-attaching the current secondary does nothing at all, not
        // even activation.
        if (ReferenceEquals(SecondaryBrowser, browser))
        {
            return;
        }

        // Replacing one secondary with another leaves IsSplit true, so SplitStateChanged fires
        // only on the first attach, not on a swap.
        var wasSplit = IsSplit;
        var replacedSecondary = SecondaryBrowser;
        if (replacedSecondary is not null)
        {
            DetachBrowser(secondaryPaneHost, replacedSecondary);
            SecondaryBrowser = null;
            CloseAndDisposeBrowser(replacedSecondary);
        }

        SecondaryBrowser = browser;
        AttachBrowser(secondaryPaneHost, browser);
        RebuildLayout();

        // A newly attached secondary is not made active; activation falls back to the primary only
        // when the active browser was the replaced secondary or is otherwise no longer attached
        // and open.
        if (activeBrowser is null || !ContainsBrowser(activeBrowser))
        {
            SetActiveBrowser(PrimaryBrowser);
        }
        else
        {
            UpdatePaneVisuals();
        }

        if (wasSplit != IsSplit)
        {
            SplitStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Makes one attached open pane active without changing split membership or ratio.
    /// </summary>
    public void ActivateBrowser(WebViewBrowser browser)
    {
        EnsureNotDisposed();
        ArgumentNullException.ThrowIfNull(browser);
        if (!ContainsBrowser(browser))
        {
            throw new ArgumentException(
                "Only an attached, open main browser can be activated.",
                nameof(browser));
        }

        SetActiveBrowser(browser);
    }

    /// <summary>
    /// Removes the split pane while keeping the same primary browser.
    /// </summary>
    public void CloseSecondaryBrowser()
    {
        EnsureNotDisposed();
        var closingBrowser = SecondaryBrowser;
        if (closingBrowser is null)
        {
            return;
        }

        // Captured before detaching, since afterwards the closing browser no longer counts as
        // attached.
        var wasActive = ReferenceEquals(activeBrowser, closingBrowser);
        DetachBrowser(secondaryPaneHost, closingBrowser);
        SecondaryBrowser = null;
        // Drops the divider and second column and resets the primary column's MinWidth to zero.
        RebuildLayout();

        if (wasActive || activeBrowser is null || !ContainsBrowser(activeBrowser))
        {
            SetActiveBrowser(PrimaryBrowser);
        }
        else
        {
            UpdatePaneVisuals();
        }

        // Disposal comes after the active browser has moved to the primary, so
        // ActiveBrowserChanged subscribers never see the closing browser as active.
        CloseAndDisposeBrowser(closingBrowser);
        SplitStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        if (isDisposed)
        {
            return;
        }

        // Set first so TryActivateBrowser ignores any focus or input events raised while the
        // browsers are torn down.
        isDisposed = true;

        var primary = PrimaryBrowser;
        var secondary = SecondaryBrowser;
        if (secondary is not null)
        {
            DetachBrowser(secondaryPaneHost, secondary);
        }

        if (primary is not null)
        {
            DetachBrowser(primaryPaneHost, primary);
        }

        // State and layout are cleared before disposal, and handlers were already detached, so no
        // workspace events fire during teardown.
        PrimaryBrowser = null;
        SecondaryBrowser = null;
        activeBrowser = null;
        Children.Clear();
        ColumnDefinitions.Clear();

        CloseAndDisposeBrowser(secondary);
        CloseAndDisposeBrowser(primary);

        primaryPaneHost.PreviewMouseDown -= PaneHost_PreviewMouseDown;
        primaryPaneHost.GotKeyboardFocus -= PaneHost_GotKeyboardFocus;
        secondaryPaneHost.PreviewMouseDown -= PaneHost_PreviewMouseDown;
        secondaryPaneHost.GotKeyboardFocus -= PaneHost_GotKeyboardFocus;

        // Dropping subscribers keeps the disposed workspace from holding references to them.
        ActiveBrowserChanged = null;
        ActiveBrowserRefreshRequested = null;
        SplitStateChanged = null;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Starts borderless and transparent; UpdatePaneVisuals sets the real thickness and brush once
    /// a layout exists.
    /// </summary>
    private static Border CreatePaneHost() => new()
    {
        BorderBrush = Brushes.Transparent,
        BorderThickness = HiddenPaneBorderThickness,
        ClipToBounds = true,
        SnapsToDevicePixels = true,
    };

    /// <summary>
    /// PreviousAndNext makes dragging resize columns 0 and 2 around the divider, and turning off
    /// focus keeps a click on the divider from taking keyboard focus away from a browser.
    /// </summary>
    private static GridSplitter CreateSplitDivider() => new()
    {
        Width = SplitDividerWidth,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Stretch,
        ResizeDirection = GridResizeDirection.Columns,
        ResizeBehavior = GridResizeBehavior.PreviousAndNext,
        ShowsPreview = false,
        Cursor = Cursors.SizeWE,
        Background = SplitDividerBrush,
        Focusable = false,
        IsTabStop = false,
        ToolTip = "분할 비율 조절",
    };

    private static Brush CreateActivePaneBorderBrush()
    {
        var brush = new SolidColorBrush(Color.FromRgb(0x0F, 0x76, 0x6E));
        brush.Freeze();
        return brush;
    }

    private static Brush CreateSplitDividerBrush()
    {
        var brush = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Every subscription here must be mirrored in DetachBrowser, or a replaced or disposed browser
    /// keeps calling back into this workspace.
    /// </summary>
    private void AttachBrowser(Border paneHost, WebViewBrowser browser)
    {
        browser.PreviewMouseDown += Browser_PreviewMouseDown;
        browser.GotKeyboardFocus += Browser_GotKeyboardFocus;
        browser.IsKeyboardFocusWithinChanged += Browser_IsKeyboardFocusWithinChanged;
        browser.NativeFocusReceived += Browser_NativeFocusReceived;
        browser.NativeAcceleratorInputReceived += Browser_NativeAcceleratorInputReceived;
        paneHost.Child = browser;
    }

    private void DetachBrowser(Border paneHost, WebViewBrowser browser)
    {
        browser.PreviewMouseDown -= Browser_PreviewMouseDown;
        browser.GotKeyboardFocus -= Browser_GotKeyboardFocus;
        browser.IsKeyboardFocusWithinChanged -= Browser_IsKeyboardFocusWithinChanged;
        browser.NativeFocusReceived -= Browser_NativeFocusReceived;
        browser.NativeAcceleratorInputReceived -= Browser_NativeAcceleratorInputReceived;
        // The Child is cleared only while it still holds this browser, so detaching never removes
        // some other content from the pane host.
        if (ReferenceEquals(paneHost.Child, browser))
        {
            paneHost.Child = null;
        }
    }

    private void RebuildLayout()
    {
        // The layout is rebuilt from scratch on each call, so new ColumnDefinitions restore a
        // one-to-one ratio and discard any divider drag.
        Children.Clear();
        ColumnDefinitions.Clear();

        if (PrimaryBrowser is not null)
        {
            ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
                MinWidth = SecondaryBrowser is null ? 0 : MinimumSplitPaneWidth,
            });
            Grid.SetColumn(primaryPaneHost, 0);
            Children.Add(primaryPaneHost);
        }

        if (SecondaryBrowser is not null)
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SplitDividerWidth) });
            Grid.SetColumn(splitDivider, 1);
            Children.Add(splitDivider);

            ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
                MinWidth = MinimumSplitPaneWidth,
            });
            Grid.SetColumn(secondaryPaneHost, 2);
            Children.Add(secondaryPaneHost);
        }

        UpdatePaneVisuals();
    }

    private void UpdatePaneVisuals()
    {
        // Borders appear only in split mode, so a single pane shows no highlight at all.
        var thickness = IsSplit ? VisiblePaneBorderThickness : HiddenPaneBorderThickness;
        primaryPaneHost.BorderThickness = thickness;
        secondaryPaneHost.BorderThickness = thickness;

        // At most one pane gets the highlight brush, matched by reference against the active
        // browser.
        primaryPaneHost.BorderBrush = IsSplit && ReferenceEquals(activeBrowser, PrimaryBrowser)
            ? ActivePaneBorderBrush
            : Brushes.Transparent;
        secondaryPaneHost.BorderBrush = IsSplit && ReferenceEquals(activeBrowser, SecondaryBrowser)
            ? ActivePaneBorderBrush
            : Brushes.Transparent;
    }

    private void SetActiveBrowser(WebViewBrowser? browser)
    {
        // Re-selecting the active browser refreshes the borders but raises no event, so repeated
        // focus events cause no extra ActiveBrowserChanged notifications.
        if (ReferenceEquals(activeBrowser, browser))
        {
            UpdatePaneVisuals();
            return;
        }

        activeBrowser = browser;
        UpdatePaneVisuals();
        ActiveBrowserChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// PreviewMouseDown tunnels, so the pane host sees a click before the browser inside it and
    /// activation happens even if the browser handles the click.
    /// </summary>
    private void PaneHost_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        TryActivatePaneBrowser(sender);
    }

    private void PaneHost_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        TryActivatePaneBrowser(sender);
    }

    private void Browser_PreviewMouseDown(object? sender, MouseButtonEventArgs e)
    {
        TryActivateBrowser(sender as WebViewBrowser);
    }

    private void Browser_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        TryActivateBrowser(sender as WebViewBrowser);
    }

    private void Browser_IsKeyboardFocusWithinChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
        {
            TryActivateBrowser(sender as WebViewBrowser);
        }
    }

    /// <summary>
    /// Native focus is the one path that asks for a refresh when the pane is already active, via
    /// ActiveBrowserRefreshRequested.
    /// </summary>
    private void Browser_NativeFocusReceived(object? sender, EventArgs e)
    {
        TryActivateBrowser(sender as WebViewBrowser, refreshWhenAlreadyActive: true);
    }

    private void Browser_NativeAcceleratorInputReceived(object? sender, EventArgs e)
    {
        TryActivateBrowser(sender as WebViewBrowser);
    }

    /// <summary>
    /// An unrecognised sender matches neither host and is ignored.
    /// </summary>
    private void TryActivatePaneBrowser(object paneHost)
    {
        if (ReferenceEquals(paneHost, primaryPaneHost))
        {
            TryActivateBrowser(PrimaryBrowser);
        }
        else if (ReferenceEquals(paneHost, secondaryPaneHost))
        {
            TryActivateBrowser(SecondaryBrowser);
        }
    }

    private void TryActivateBrowser(
        WebViewBrowser? browser,
        bool refreshWhenAlreadyActive = false)
    {
        // This also catches a null from a failed cast in the handlers and events arriving after
        // the browser was detached or disposed.
        if (isDisposed || !ContainsBrowser(browser))
        {
            return;
        }

        // When the browser is already active, subscribers get a refresh request instead of a
        // change notification.
        if (refreshWhenAlreadyActive && ReferenceEquals(activeBrowser, browser))
        {
            UpdatePaneVisuals();
            ActiveBrowserRefreshRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        SetActiveBrowser(browser);
    }

    private static void CloseAndDisposeBrowser(WebViewBrowser? browser)
    {
        if (browser is null || browser.IsDisposed)
        {
            return;
        }

        // Closing the host and disposing the browser run in separate try blocks, so a failure
        // closing the host still lets Dispose run.
        try
        {
            var browserHost = browser.GetBrowserHost();
            if (!browserHost.IsDisposed)
            {
                browserHost.CloseBrowser(forceClose: true);
            }
        }
        catch
        {
            // Ownership still passes to WebViewBrowser.Dispose below.
        }

        try
        {
            browser.Dispose();
        }
        catch
        {
            // Preserve this panel's teardown even if backend disposal is repeated.
        }
    }

    private static void EnsureBrowserIsOpen(WebViewBrowser browser)
    {
        // Checked before any state changes, so an attach call with a disposed browser leaves the
        // current panes untouched.
        if (browser.IsDisposed)
        {
            throw new ObjectDisposedException(nameof(browser));
        }
    }

    /// <summary>
    /// Guards every public mutator; Dispose itself returns early instead of throwing on a second
    /// call.
    /// </summary>
    private void EnsureNotDisposed() => ObjectDisposedException.ThrowIf(isDisposed, this);
}
