using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace Ralmenix.Shared;

internal enum WebView2RuntimeStartupOutcome
{
    Continue,
    Stop
}

/// <summary>
/// Finds and installs the Evergreen WebView2 Runtime. It reads the runtime's registry entries, so the
/// apps that host no WebView2 need no WebView2 package for this shared file.
/// </summary>
internal static class WebView2RuntimeBootstrapper
{
    // Microsoft's Evergreen bootstrapper, shipped beside the app when the install should be offered.
    internal const string InstallerFileName = "MicrosoftEdgeWebview2Setup.exe";
    private const string RuntimeClientKeyPath = @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    public static bool IsRuntimeAvailable
    {
        get { return !string.IsNullOrEmpty(ReadRuntimeVersion()); }
    }

    /// <summary>
    /// The pv value of a per-machine (64- or 32-bit view) or per-user install; empty when none is
    /// there or it reads 0.0.0.0.
    /// </summary>
    internal static string ReadRuntimeVersion()
    {
        var candidates = new[]
        {
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\" + RuntimeClientKeyPath),
            (Registry.LocalMachine, @"SOFTWARE\" + RuntimeClientKeyPath),
            (Registry.CurrentUser, @"Software\" + RuntimeClientKeyPath)
        };
        foreach (var (root, path) in candidates)
        {
            using var key = root.OpenSubKey(path);
            var version = key?.GetValue("pv") as string;
            if (!string.IsNullOrWhiteSpace(version) && version != "0.0.0.0")
            {
                return version;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Runs the bundled bootstrapper silently and waits for it. Installed only when it exits with 0 and
    /// the runtime is then found.
    /// </summary>
    internal static WebView2RuntimeInstallResult Install()
    {
        var installerPath = Path.Combine(AppContext.BaseDirectory, InstallerFileName);
        if (!File.Exists(installerPath))
        {
            return WebView2RuntimeInstallResult.Failure(null, $"WebView2 Runtime 설치 파일({InstallerFileName})이 없습니다.");
        }

        try
        {
            using var installer = Process.Start(new ProcessStartInfo(installerPath, "/silent /install") { UseShellExecute = true });
            if (installer == null)
            {
                return WebView2RuntimeInstallResult.Failure(null, "WebView2 Runtime 설치를 시작하지 못했습니다.");
            }

            installer.WaitForExit();
            var runtimeVersion = ReadRuntimeVersion();
            return installer.ExitCode == 0 && !string.IsNullOrEmpty(runtimeVersion)
                ? WebView2RuntimeInstallResult.Installed(installer.ExitCode, runtimeVersion)
                : WebView2RuntimeInstallResult.Failure(installer.ExitCode, $"WebView2 Runtime 설치에 실패했습니다. (종료 코드 {installer.ExitCode})");
        }
        catch (Exception ex)
        {
            return WebView2RuntimeInstallResult.Failure(null, "WebView2 Runtime 설치를 시작하지 못했습니다. " + ex.Message);
        }
    }
}

internal static class WebView2RuntimeStartupCoordinator
{
    /// <summary>
    /// Tells the user the runtime is missing, then installs it. A simulated absence only shows the
    /// notice. Continue means the runtime is now there and the app should restart.
    /// </summary>
    public static WebView2RuntimeStartupOutcome NotifyAndInstall(Window? owner, string appName, bool isSimulated)
    {
        var notice = $"{appName}을(를) 실행하려면 Microsoft Edge WebView2 Runtime이 필요합니다.";
        if (isSimulated)
        {
            ShowMessage(owner, appName, notice + "\n\nWebView2 Runtime이 없는 상황을 재현하는 중이므로 설치하지 않습니다.", MessageBoxImage.Information);
            return WebView2RuntimeStartupOutcome.Stop;
        }

        ShowMessage(owner, appName, notice + "\n\n확인을 누르면 설치를 시작합니다.", MessageBoxImage.Warning);
        var result = WebView2RuntimeBootstrapper.Install();
        if (result.Status == WebView2RuntimeInstallStatus.Installed)
        {
            return WebView2RuntimeStartupOutcome.Continue;
        }

        ShowMessage(owner, appName, result.Message, MessageBoxImage.Error);
        return WebView2RuntimeStartupOutcome.Stop;
    }

    /// <summary>
    /// Starts this executable again with the same arguments; true only if the new process started.
    /// </summary>
    public static bool TryRestartCurrentProcess(Window? owner, string appName, string[] args)
    {
        try
        {
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(processPath))
            {
                var startInfo = new ProcessStartInfo(processPath) { WorkingDirectory = AppContext.BaseDirectory };
                foreach (var argument in args)
                {
                    startInfo.ArgumentList.Add(argument);
                }

                using var process = Process.Start(startInfo);
                if (process != null)
                {
                    return true;
                }
            }
        }
        catch (Exception)
        {
        }

        ShowMessage(owner, appName, $"{appName}을(를) 다시 시작하지 못했습니다. 직접 다시 실행해 주세요.", MessageBoxImage.Warning);
        return false;
    }

    private static void ShowMessage(Window? owner, string appName, string message, MessageBoxImage image)
    {
        if (owner != null)
        {
            MessageBox.Show(owner, message, appName, MessageBoxButton.OK, image);
            return;
        }

        MessageBox.Show(message, appName, MessageBoxButton.OK, image);
    }
}
