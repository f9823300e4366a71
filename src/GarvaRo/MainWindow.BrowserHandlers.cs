  /*
   * Adapts browser events to the WPF main window: find results, JavaScript alert/confirm/prompt
   * and leave-page dialogs, certificate errors and context menus. Each handler only keeps the
   * delegate passed to its constructor and calls it on each event, so the window decides owners,
   * reporting and the developer setting at that moment. The JavaScript dialog handlers move onto
   * the WPF dispatcher with a synchronous Invoke and show a code-built, borderless window. That
   * window blocks through a nested dispatcher frame and returns a JsDialogResult, which is then
   * passed to the browser's callback. Certificate errors are reported and then handled by the base
   * class. Context menus are emptied and cancelled unless the developer option is on.
   */
  using System;
  using System.IO.Pipes;
  using System.Linq;
  using System.Net.Http;
  using System.Net.NetworkInformation;
  using System.Runtime.InteropServices;
  using System.Text.Encodings.Web;
  using System.Text.Json;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Media;
  using System.Windows.Media.Animation;
  using System.Windows.Threading;
  using Microsoft.Data.Sqlite;
  using Microsoft.Win32;
  using Microsoft.Web.WebView2.Wpf;
  using AForge.Video;
  using AForge.Video.DirectShow;
  using ZXing;
  using GarvaRo.BrowserInterop;
  using GarvaRo.BrowserInterop.Handler;
  using Brushes = System.Windows.Media.Brushes;
  using Button = System.Windows.Controls.Button;
  using CheckBox = System.Windows.Controls.CheckBox;
  using ColorConverter = System.Windows.Media.ColorConverter;
  using ComboBox = System.Windows.Controls.ComboBox;
  using Image = System.Windows.Controls.Image;
  using MessageBox = System.Windows.MessageBox;
  using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
  using Point = System.Windows.Point;
  using TextBox = System.Windows.Controls.TextBox;
  using ProtectedData = System.Security.Cryptography.ProtectedData;

  namespace GarvaRo;

  public partial class MainWindow : Window
  {
      private sealed record WindowPlacementConfig(
          double Left,
          double Top,
          double Width,
          double Height,
          string WindowState);

      /// <summary>
      /// Accepted is true for the confirm or secondary button. UserInput holds the prompt text, or
      /// the default prompt text when the dialog is cancelled or closed another way.
      /// </summary>
      private sealed record JsDialogResult(bool Accepted, string UserInput);

      /// <summary>
      /// Passes find-in-page results to a callback, keeping only the match count, the active match
      /// ordinal and the final-update flag.
      /// </summary>
      private sealed class BrowserFindHandler : IFindHandler
      {
          private readonly Action<IWebBrowser, int, int, bool> resultCallback;

          public BrowserFindHandler(Action<IWebBrowser, int, int, bool> resultCallback)
          {
              this.resultCallback = resultCallback;
          }

          public void OnFindResult(
              IWebBrowser chromiumWebBrowser,
              IBrowser browser,
              int identifier,
              int count,
              BrowserStructs.Rect selectionRect,
              int activeMatchOrdinal,
              bool finalUpdate)
          {
              // Intermediate updates arrive with finalUpdate false, so the callback may run
              // several times for one search.
              resultCallback(chromiumWebBrowser, count, activeMatchOrdinal, finalUpdate);
          }
      }

      /// <summary>
      /// Shows page JavaScript dialogs as app windows; the owner provider picks which window to
      /// centre on and disable, and a null owner gives a screen-centred dialog.
      /// </summary>
      private sealed class AppJsDialogHandler : JsDialogHandler
      {
          private readonly Func<IWebBrowser, Window?> ownerProvider;

          public AppJsDialogHandler(Func<IWebBrowser, Window?> ownerProvider)
          {
              this.ownerProvider = ownerProvider;
          }

          /// <summary>
          /// An alert has no cancel button and nothing to return, so the result is discarded.
          /// </summary>
          public static void ShowAlert(Window? owner, string titleText, string messageText)
          {
              _ = ShowDialog(owner, BrowserDialogType.Alert, messageText, string.Empty, titleText, secondaryButtonText: null, secondaryAction: null);
          }

          /// <summary>
          /// The extra button only appears when its text is not blank and the action is not null;
          /// ShowDialog checks both.
          /// </summary>
          public static void ShowAlert(
              Window? owner,
              string titleText,
              string messageText,
              string? secondaryButtonText,
              Action? secondaryAction)
          {
              _ = ShowDialog(owner, BrowserDialogType.Alert, messageText, string.Empty, titleText, secondaryButtonText, secondaryAction);
          }

          /// <summary>
          /// Returns true on every path; the callback is continued with the user's answer, declined
          /// when there is no dispatcher, or left alone when already disposed.
          /// </summary>
          public override bool OnJSDialog(
              IWebBrowser chromiumWebBrowser,
              IBrowser browser,
              string originUrl,
              BrowserDialogType dialogType,
              string messageText,
              string defaultPromptText,
              IJsDialogCallback callback,
              ref bool suppressMessage)
          {
              // A disposed callback cannot be continued, so no dialog is shown.
              if (callback.IsDisposed)
              {
                  return true;
              }

              // With no current Application there is no UI thread to show a window on, so the
              // dialog is declined and the default prompt text is passed back.
              var dispatcher = System.Windows.Application.Current?.Dispatcher;
              if (dispatcher == null)
              {
                  callback.Continue(false, defaultPromptText ?? string.Empty);
                  return true;
              }

              // Invoke is synchronous, so the calling browser thread waits until the dialog window
              // closes and the callback has been continued.
              dispatcher.Invoke(() =>
          {
              var owner = ownerProvider(chromiumWebBrowser);
              var result = ShowDialog(owner, dialogType, messageText, defaultPromptText);
              // The callback can be disposed while the dialog is open, so it is checked again
              // before use.
              if (callback.IsDisposed)
              {
                  return;
              }

              // Only a prompt sends text back; alert and confirm pass null even though the result
              // carries text.
              if (dialogType == BrowserDialogType.Prompt)
              {
                  callback.Continue(result.Accepted, result.UserInput);
                  return;
              }

              callback.Continue(result.Accepted, null);
          });

              return true;
          }

          /// <summary>
          /// A leave-page request is shown as a confirm dialog, titled by whether the page is
          /// reloading or navigating away.
          /// </summary>
          public override bool OnBeforeUnloadDialog(
              IWebBrowser chromiumWebBrowser,
              IBrowser browser,
              string messageText,
              bool isReload,
              IJsDialogCallback callback)
          {
              if (callback.IsDisposed)
              {
                  return true;
              }

              var dispatcher = System.Windows.Application.Current?.Dispatcher;
              if (dispatcher == null)
              {
                  // With no dispatcher the request is answered as not accepted, without asking the
                  // user.
                  callback.Continue(false, null);
                  return true;
              }

              dispatcher.Invoke(() =>
          {
              var owner = ownerProvider(chromiumWebBrowser);
              var result = ShowDialog(
                  owner,
                  BrowserDialogType.Confirm,
                  string.IsNullOrWhiteSpace(messageText)
                      ? "This page is asking whether you want to leave."
                      : messageText,
                  string.Empty,
                  isReload ? "Reload Page" : "Leave Page");
              // Same disposal check as in OnJSDialog, since the dialog may stay open for a long
              // time.
              if (!callback.IsDisposed)
              {
                  callback.Continue(result.Accepted, null);
              }
          });

              return true;
          }

          /// <summary>
          /// Must run on the UI thread. It builds the window, disables the owner, shows the window
          /// modelessly and pumps a nested frame until it closes. Example: a Prompt with default
          /// "abc" shows an input holding "abc" and a cancel button. Confirm returns (true, typed
          /// text) and cancel returns (false, "abc").
          /// </summary>
          internal static JsDialogResult ShowDialog(
              Window? owner,
              BrowserDialogType dialogType,
              string messageText,
              string defaultPromptText,
              string? titleText = null,
              string? secondaryButtonText = null,
              Action? secondaryAction = null,
              string confirmButtonText = "확인")
          {
              var needsInput = dialogType == BrowserDialogType.Prompt;
              // Every type except Alert gets a cancel button, so Confirm, Prompt and any other
              // type can be declined.
              var needsCancel = dialogType != BrowserDialogType.Alert;
              var hasSecondaryButton = !string.IsNullOrWhiteSpace(secondaryButtonText) && secondaryAction != null;
              // A caller-supplied title wins; otherwise a title is chosen per type, with a
              // fallback for other types.
              var title = titleText ?? dialogType switch
              {
                  BrowserDialogType.Alert => "알림",
                  BrowserDialogType.Confirm => "확인",
                  BrowserDialogType.Prompt => "입력",
                  _ => "안내"
              };

              var messageTextBlock = new TextBlock
              {
                  Text = messageText,
                  TextWrapping = TextWrapping.Wrap,
                  Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#1F2937")),
                  FontSize = 14,
                  LineHeight = 20,
                  MaxWidth = 420
              };

              // The input is always added, only collapsed when not a prompt. Its text still feeds
              // the result on confirm, so an alert returns the default prompt text.
              var promptInput = new TextBox
              {
                  Margin = new Thickness(0, 6, 0, 0),
                  Padding = new Thickness(10, 8, 10, 8),
                  BorderBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#CBD5E1")),
                  BorderThickness = new Thickness(1),
                  Background = Brushes.White,
                  Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#111827")),
                  Text = defaultPromptText ?? string.Empty,
                  Visibility = needsInput ? Visibility.Visible : Visibility.Collapsed,
                  MinWidth = MinimumPopupWidth
              };

              // IsDefault lets Enter press this button, and IsCancel on the cancel button lets
              // Escape press that one.
              var confirmButton = new Button
              {
                  Content = confirmButtonText,
                  Width = 96,
                  Height = 34,
                  Margin = new Thickness(0, 0, 10, 0),
                  Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0F766E")),
                  Foreground = Brushes.White,
                  BorderBrush = Brushes.Transparent,
                  IsDefault = true
              };

              var secondaryButton = new Button
              {
                  Content = secondaryButtonText ?? string.Empty,
                  Width = 108,
                  Height = 34,
                  Margin = new Thickness(0, 0, 10, 0),
                  Background = Brushes.White,
                  Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#111827")),
                  BorderBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#CBD5E1")),
                  Visibility = hasSecondaryButton ? Visibility.Visible : Visibility.Collapsed
              };

              var cancelButton = new Button
              {
                  Content = "취소",
                  Width = 96,
                  Height = 34,
                  Background = Brushes.White,
                  Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#111827")),
                  BorderBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#CBD5E1")),
                  Visibility = needsCancel ? Visibility.Visible : Visibility.Collapsed,
                  IsCancel = true
              };

              // Buttons sit right-aligned in the order secondary, confirm, cancel; collapsed
              // buttons take no space.
              var buttonPanel = new StackPanel
              {
                  Orientation = System.Windows.Controls.Orientation.Horizontal,
                  HorizontalAlignment = HorizontalAlignment.Right,
                  Margin = new Thickness(0, 18, 0, 0)
              };
              buttonPanel.Children.Add(secondaryButton);
              buttonPanel.Children.Add(confirmButton);
              buttonPanel.Children.Add(cancelButton);

              var content = new StackPanel();
              content.Children.Add(messageTextBlock);
              content.Children.Add(promptInput);
              content.Children.Add(buttonPanel);

              // WindowStyle None removes the system title bar, so the title is drawn as text
              // inside the border. Manual startup placement lets the code below set Left and Top
              // from the owner.
              var dialogWindow = new Window
              {
                  Title = title,
                  Width = 460,
                  SizeToContent = System.Windows.SizeToContent.Height,
                  MinWidth = 420,
                  MaxWidth = 520,
                  ResizeMode = System.Windows.ResizeMode.NoResize,
                  ShowInTaskbar = false,
                  ShowActivated = true,
                  WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                  Background = Brushes.White,
                  Topmost = true,
                  WindowStyle = System.Windows.WindowStyle.None,
                  AllowsTransparency = false,
                  Content = new Border
                  {
                      Background = Brushes.White,
                      BorderBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#D1D5DB")),
                      BorderThickness = new Thickness(1),
                      Padding = new Thickness(22, 20, 22, 18),
                      Child = new StackPanel
                      {
                          Children =
                          {
                              new TextBlock
                              {
                                  Text = title,
                                  FontSize = 18,
                                  FontWeight = System.Windows.FontWeights.SemiBold,
                                  Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#111827")),
                                  Margin = new Thickness(0, 0, 0, 12)
                              },
                              content
                          }
                      }
                  }
              };

              // This initial value is returned when the window closes without any button being
              // clicked.
              var result = new JsDialogResult(false, defaultPromptText ?? string.Empty);
              // The frame keeps ShowDialog from returning until the Closed handler clears
              // Continue.
              var frame = new DispatcherFrame();
              var restoreOwnerEnabled = false;

              // The result is assigned before Close, so it is set before Closed ends the frame.
              void CloseDialog(bool accepted, string? inputText = null)
              {
                  result = new JsDialogResult(accepted, inputText ?? promptInput.Text);
                  dialogWindow.Close();
              }

              if (owner != null)
              {
                  dialogWindow.Owner = owner;
                  // Disabling the owner makes the modeless window act modally toward it; the flag
                  // ensures only a window disabled here is re-enabled.
                  owner.IsEnabled = false;
                  restoreOwnerEnabled = true;
                  // Centres on the owner. Example: owner Left 100 with ActualWidth 1000 and dialog
                  // width 460 gives Left 370. Math.Max keeps the dialog from starting left of a
                  // narrower owner. Top uses 220 as an assumed dialog height, since the real
                  // height is known only after layout.
                  dialogWindow.Left = owner.Left + Math.Max(0, (owner.ActualWidth - dialogWindow.Width) / 2);
                  dialogWindow.Top = owner.Top + Math.Max(0, (owner.ActualHeight - 220) / 2);
              }
              else
              {
                  // Setting this after construction still applies because the window has not been
                  // shown yet.
                  dialogWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
              }

              confirmButton.Click += (_, _) =>
              {
                  CloseDialog(accepted: true, inputText: promptInput.Text);
              };

              // The secondary action runs before closing, and the dialog reports Accepted true
              // just as the confirm button does.
              secondaryButton.Click += (_, _) =>
              {
                  secondaryAction?.Invoke();
                  CloseDialog(accepted: true, inputText: promptInput.Text);
              };

              cancelButton.Click += (_, _) =>
              {
                  // Cancel returns the default prompt text, discarding whatever was typed.
                  CloseDialog(accepted: false, inputText: defaultPromptText ?? string.Empty);
              };

              // Closing re-enables and activates the owner, then clears Continue so the nested
              // PushFrame returns.
              dialogWindow.Closed += (_, _) =>
              {
                  if (restoreOwnerEnabled && owner != null)
                  {
                      owner.IsEnabled = true;
                      owner.Activate();
                  }

                  frame.Continue = false;
              };

              // Show rather than ShowDialog; modality comes only from disabling the owner, so
              // other app windows stay usable.
              dialogWindow.Show();
              dialogWindow.Activate();

              // PushFrame runs a nested message loop, so input, timers and other dispatcher work
              // keep running here until the window closes.
              Dispatcher.PushFrame(frame);
              return result;
          }
      }

      /// <summary>
      /// Reports each certificate error to the window, then leaves the decision to the base
      /// handler.
      /// </summary>
      private sealed class BrowserRequestHandler : RequestHandler
      {
          private readonly Action<IWebBrowser, string, BrowserErrorCode> onCertificateError;

          public BrowserRequestHandler(Action<IWebBrowser, string, BrowserErrorCode> onCertificateError)
          {
              this.onCertificateError = onCertificateError;
          }

          public override bool OnCertificateError(
              IWebBrowser chromiumWebBrowser,
              IBrowser browser,
              BrowserErrorCode errorCode,
              string requestUrl,
              ISslInfo sslInfo,
              IRequestCallback callback)
          {
              onCertificateError(chromiumWebBrowser, requestUrl, errorCode);
              // Whatever the base handler returns and does with the callback is passed through
              // unchanged.
              return base.OnCertificateError(chromiumWebBrowser, browser, errorCode, requestUrl, sslInfo, callback);
          }
      }

      /// <summary>
      /// The provider is asked at each menu event, so changing the developer option takes effect at
      /// once without replacing the handler.
      /// </summary>
      private sealed class AppContextMenuHandler : ContextMenuHandler
      {
          private readonly Func<bool> developerOptionProvider;

          public AppContextMenuHandler(Func<bool> developerOptionProvider)
          {
              this.developerOptionProvider = developerOptionProvider;
          }

          public override void OnBeforeContextMenu(
              IWebBrowser chromiumWebBrowser,
              IBrowser browser,
              IFrame frame,
              IContextMenuParams parameters,
              IMenuModel model)
          {
              if (!developerOptionProvider.Invoke())
              {
                  // Clearing the model leaves no items, so no menu entries are built.
                  model.Clear();
                  return;
              }

              base.OnBeforeContextMenu(chromiumWebBrowser, browser, frame, parameters, model);
          }

          public override bool RunContextMenu(
              IWebBrowser chromiumWebBrowser,
              IBrowser browser,
              IFrame frame,
              IContextMenuParams parameters,
              IMenuModel model,
              IRunContextMenuCallback callback)
          {
              // When developer options are on, the browser's default menu runs.
              if (developerOptionProvider.Invoke())
              {
                  return base.RunContextMenu(chromiumWebBrowser, browser, frame, parameters, model, callback);
              }

              // Cancelling ends the menu request with nothing shown, and the using block disposes
              // the callback afterwards.
              using (callback)
              {
                  callback.Cancel();
              }

              return true;
          }
      }
  }
