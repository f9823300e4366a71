using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using GarvaRo.Browser;
using GarvaRo.BrowserInterop;

namespace GarvaRo;

public partial class MainWindow
{
    /// <summary>
    /// A login the user chose to ignore, or one saved with the same password, asks nothing. Saving
    /// lifts an earlier ignore; declining puts the login on the ignore list.
    /// </summary>
    private async Task HandleLoginSubmitAsync(WebViewBrowser targetBrowser, LoginSubmitMessage message, string sourceTag)
    {
        // The password comparison is ordinal and case-sensitive, so any change in the password
        // asks again.
        if (credentialStore.IsIgnored(message.Host, message.Username)
            || credentialStore.TryGetCredential(message.Host, message.Username)?.Password == message.Password)
        {
            return;
        }

        // The dialog must run on the UI thread; the await lasts until the user has answered.
        await Dispatcher.InvokeAsync(() =>
        {
            var owner = ResolveDialogTargetWindow(targetBrowser) ?? this;
            if (ShowCredentialActionConfirmDialog(owner, "로그인 정보 저장", $"{message.Host}의 '{message.Username}' 로그인 정보를 저장하시겠습니까?", "저장"))
            {
                credentialStore.SaveCredential(message.Host, message.Username, message.Password);
                // Saving clears an earlier ignore, so the login can later be offered for update
                // again.
                credentialStore.RemoveIgnoredCredential(message.Host, message.Username);
                AppendLog("INFO", $"[{sourceTag}] 로그인 정보를 저장했습니다. HOST={message.Host}, USER={message.Username}", Brushes.LightGreen);
                return;
            }

            // Any answer that is not an acceptance ignores this host and user from then on.
            credentialStore.IgnoreCredential(message.Host, message.Username);
        });
    }

    /// <summary>
    /// A missing allowAutofill or explicitSelection counts as allowed and not explicit, so a plain
    /// focus fills only empty inputs.
    /// </summary>
    private async Task HandleLoginFocusAsync(WebViewBrowser targetBrowser, LoginSubmitMessage message)
    {
        // AllowAutofill is nullable; only an explicit false blocks filling, and only the host's
        // latest credential is used.
        if (message.AllowAutofill == false || credentialStore.TryGetLatestCredential(message.Host) is not { } credential)
        {
            return;
        }

        // Only an explicit selection may overwrite text the user has already typed.
        await FillCredentialsIntoPageAsync(targetBrowser, credential, onlyFillEmptyInputs: message.ExplicitSelection != true);
    }

    private async Task TryFillSavedCredentialsAsync(WebViewBrowser targetBrowser, string sourceTag, bool allowOverwrite)
    {
        var host = GetCurrentHost(await GetBrowserAddressAsync(targetBrowser));
        // An address without a usable host fills nothing.
        if (host is null || credentialStore.TryGetLatestCredential(host) is not { } credential)
        {
            return;
        }

        // Overwriting is allowed only when the caller asks for it; a failed fill is only logged.
        var result = await FillCredentialsIntoPageAsync(targetBrowser, credential, !allowOverwrite);
        if (!result.Success)
        {
            AppendLog("WARNING", $"[{sourceTag}] {result.Error}", Brushes.Goldenrod);
        }
    }

    private Task HandleCredentialManagerOpenAsync(WebViewBrowser targetBrowser, CredentialManagerMessage message, string sourceTag)
    {
        // The window is built on the UI thread; the task ends once it is shown, not when it
        // closes.
        return Dispatcher.InvokeAsync(() =>
        {
            var credentialList = new ListBox
            {
                DisplayMemberPath = nameof(SavedCredential.Username),
                ItemsSource = credentialStore.GetSavedCredentials(message.Host)
            };
            var fillButton = new Button { Content = "입력", MinWidth = 88, Margin = new Thickness(0, 0, 8, 0) };
            var deleteButton = new Button { Content = "삭제", MinWidth = 88 };
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0),
                Children = { fillButton, deleteButton }
            };
            var layout = new DockPanel { Margin = new Thickness(12) };
            DockPanel.SetDock(buttonPanel, Dock.Bottom);
            layout.Children.Add(buttonPanel);
            layout.Children.Add(credentialList);
            var managerWindow = new Window
            {
                Title = BuildWindowTitle($"저장된 로그인 - {message.Host}"),
                Width = 420,
                Height = 360,
                Owner = ResolveDialogTargetWindow(targetBrowser) ?? this,
                Content = layout
            };
            RestoreWindowPlacement(managerWindow, CredentialManagerWindowPlacementConfigKey);
            fillButton.Click += async (_, _) =>
            {
                if (credentialList.SelectedItem is SavedCredential credential)
                {
                    // The window closes before the fill is awaited, and the fill result is not
                    // checked.
                    managerWindow.Close();
                    await FillCredentialsIntoPageAsync(targetBrowser, credential, onlyFillEmptyInputs: false);
                }
            };
            deleteButton.Click += (_, _) =>
            {
                if (credentialList.SelectedItem is SavedCredential credential
                    && ShowCredentialActionConfirmDialog(managerWindow, "로그인 삭제", $"'{credential.Username}' 로그인 정보를 삭제하시겠습니까?", "삭제"))
                {
                    credentialStore.DeleteCredential(credential.Host, credential.Username);
                    // The list is reread from the store, so it shows only what remains saved.
                    credentialList.ItemsSource = credentialStore.GetSavedCredentials(message.Host);
                }
            };
            // Placement is saved on every close, including the close caused by Fill.
            managerWindow.Closed += (_, _) => SaveWindowPlacement(managerWindow, CredentialManagerWindowPlacementConfigKey);
            managerWindow.Show();
            AppendLog("INFO", $"[{sourceTag}] 저장된 로그인 창을 열었습니다. HOST={message.Host}", Brushes.LightSkyBlue);
        }).Task;
    }

    private async Task HandlePdfDownloadRequestAsync(WebViewBrowser targetBrowser, PdfDownloadRequestMessage message, string sourceTag)
    {
        var savePath = PromptDownloadPath(targetBrowser, message.FileName, null, null);
        if (string.IsNullOrWhiteSpace(savePath))
        {
            return;
        }

        try
        {
            // The file is fully downloaded before anything is written, so a failed download writes
            // no file.
            await File.WriteAllBytesAsync(savePath, await HttpClient.GetByteArrayAsync(message.Url));
        }
        catch (Exception exception)
        {
            // Any failure leaves the remembered download folder unchanged and shows no completion
            // dialog.
            AppendLog("ERROR", $"[{sourceTag}] PDF를 저장하지 못했습니다. {exception.Message}", Brushes.IndianRed);
            return;
        }

        RememberDownloadDirectory(savePath);
        ShowDownloadCompletedDialog(targetBrowser, savePath);
    }

    /// <summary>
    /// Answers synchronously on the UI thread, starting in the last download folder; null when the
    /// user cancels. The two trailing arguments are null at every call.
    /// </summary>
    private string? PromptDownloadPath(IWebBrowser? sourceBrowser, string suggestedFileName, string? unusedFilter, string? unusedTitle)
    {
        // Dispatcher.Invoke blocks the calling thread until the dialog closes; on the UI thread it
        // runs directly.
        return Dispatcher.Invoke(() =>
        {
            var saveDialog = new SaveFileDialog
            {
                FileName = suggestedFileName,
                InitialDirectory = TryGetWorksShellConfig(DownloadDirectoryConfigKey) ?? string.Empty
            };
            // ShowDialog returns a nullable bool; only true yields a path.
            return saveDialog.ShowDialog(ResolveDialogTargetWindow(sourceBrowser) ?? this) == true ? saveDialog.FileName : null;
        });
    }

    private void RememberDownloadDirectory(string? downloadedFilePath)
    {
        // A path without a directory part leaves the saved folder unchanged.
        var directory = string.IsNullOrWhiteSpace(downloadedFilePath) ? null : Path.GetDirectoryName(downloadedFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            SaveWorksShellConfig(DownloadDirectoryConfigKey, directory);
        }
    }
}
