/*
 * Immutable WebView2 Runtime install outcome; each factory fixes the status and fills only the
 * fields that status uses, leaving the rest empty.
 */
using System.Net.Http;

namespace Ralmenix.Shared;

internal sealed record WebView2RuntimeInstallResult(
    WebView2RuntimeInstallStatus Status,
    int? ExitCode,
    string RuntimeVersion,
    string Message)
{
    public static WebView2RuntimeInstallResult Installed(int exitCode, string runtimeVersion) =>
        new(WebView2RuntimeInstallStatus.Installed, exitCode, runtimeVersion, string.Empty);

    /// <summary>
    /// Version stays empty; the message is a fixed Korean restart notice.
    /// </summary>
    public static WebView2RuntimeInstallResult RebootRequired(int exitCode) =>
        new(
            WebView2RuntimeInstallStatus.RebootRequired,
            exitCode,
            string.Empty,
            "WebView2 Runtime 설치를 마치려면 Windows를 다시 시작해야 합니다.");

    /// <summary>
    /// Only factory that accepts a null exit code.
    /// </summary>
    public static WebView2RuntimeInstallResult Failure(int? exitCode, string message) =>
        new(WebView2RuntimeInstallStatus.Failed, exitCode, string.Empty, message);
}
