using System.Windows;
using System.Windows.Controls;

namespace GarvaRo
{
    public partial class MainWindow : Window
    {
        private sealed partial record ConnectivityCheckResult(bool IsAvailable, int? StatusCode, string? ErrorMessage);
        /// <summary>
        /// Keeps the last check result together with the attempt count and whether startup checking
        /// was cancelled.
        /// </summary>
        private sealed record ConnectivityStartupCheckResult(ConnectivityCheckResult Result, int AttemptCount, bool IsCancelled);
        private sealed record BookmarkEntry(string Title, string Url);
        /// <summary>
        /// Holds one popup's own navigation controls.
        /// </summary>
        private sealed record PopupChromeState(
            DockPanel LayoutRoot,
            Border NavigationBar,
            Button BackButton,
            Button ForwardButton,
            Button ReloadButton,
            Button HomeButton,
            TextBox AddressBar);
        /// <summary>
        /// The nullable flags keep a missing field apart from an explicit false, so code reading
        /// this message must choose the default for null.
        /// </summary>
        private sealed record LoginSubmitMessage(
            string Type,
            string Host,
            string Username,
            string Password,
            bool? ExplicitSelection,
            bool? AllowAutofill);
        private sealed record CredentialManagerMessage(string Type, string Host);
        private sealed record PdfDownloadRequestMessage(string Type, string Url, string FileName);
        private sealed record ScriptOperationResult(bool Success, string? Error);
        private sealed partial record WindowPlacementConfig(double Left, double Top, double Width, double Height, string WindowState);
    }
}
