/*
 * Starts the WPF application. In design mode it only runs base startup. Otherwise it checks the
 * module license, launches a DalraRa executable from the app folder unless one from that same path
 * is already running, starts the inter-app pipe host, and asks for a settings profile before
 * showing the main window. A profile stays active only while its exclusive usage lock is held: the
 * lock is swapped when the profile changes and released on exit together with the pipe host. The
 * static accessors return empty, null or false when the current application is not this App or the
 * host has not started.
 */
using Ralmenix.Shared;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace ZVision;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    private const string DalraRaExecutableFileName = "DalraRa.exe";

    private InterAppWpfPipeHost interAppPipeHost;
    private ZVisionProfileUsageLock profileUsageLock;

    internal static ZVisionSettingsProfile SettingsProfile { get; private set; } = ZVisionSettingsProfile.Default;

    public static string LocalDeviceGuid =>
        Current is App app && app.interAppPipeHost != null
            ? app.interAppPipeHost.LocalDeviceGuid
            : string.Empty;

    internal static InterAppNamedPipeService InterAppPipe =>
        (Current as App)?.interAppPipeHost?.Pipe;

    protected override void OnStartup(StartupEventArgs e)
    {
        if (WpfDesignMode.IsDesignMode)
        {
            base.OnStartup(e);
            return;
        }

        if (!LicenseModuleAccess.EnsureAllowedOrShutdown(this, "zvision", "ZVision"))
        {
            return;
        }

        TryLaunchBundledDalraRaIfNeeded();
        interAppPipeHost = new InterAppWpfPipeHost(this, RalmenixAppIds.ZVision, "ZVision");
        interAppPipeHost.Start();

        base.OnStartup(e);

        // With explicit shutdown, closing the modal profile dialog while no main window exists
        // does not end the app. Once the main window is shown, closing the last window ends it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        if (!TryResolveSettingsProfile())
        {
            Shutdown();
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        // The announcement task is not awaited, so startup does not wait for it.
        interAppPipeHost.SendStartupAnnouncementAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        profileUsageLock?.Dispose();
        profileUsageLock = null;
        interAppPipeHost?.Dispose();
        interAppPipeHost = null;
        base.OnExit(e);
    }

    internal static Task<bool> TrySendToDalraRaAsync(string messageType, object payload = null)
    {
        if (Current is not App app || app.interAppPipeHost == null)
        {
            return Task.FromResult(false);
        }

        return app.interAppPipeHost.TrySendToDalraRaAsync(messageType, payload);
    }

    internal static bool TrySwitchSettingsProfile(ZVisionSettingsProfile settingsProfile)
    {
        if (Current is not App app)
        {
            return false;
        }

        // A null profile means the default profile. Ids are compared ignoring case, so "Main" and
        // "main" return true without touching the lock.
        var nextProfile = settingsProfile ?? ZVisionSettingsProfile.Default;
        if (string.Equals(SettingsProfile.Id, nextProfile.Id, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The new lock is acquired before the old one is released, so on failure the current
        // profile and lock stay in place.
        if (!ZVisionProfileUsageLock.TryAcquire(nextProfile, out var nextLock))
        {
            MessageBox.Show(
                "선택한 ZVision 프로필은 다른 프로세스에서 사용 중입니다.",
                "ZVision 프로필 전환",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        app.profileUsageLock?.Dispose();
        app.profileUsageLock = nextLock;
        SettingsProfile = nextProfile;
        return true;
    }

    private static bool TryResolveSettingsProfile()
    {
        // The method returns false if the dialog is cancelled, no profile is chosen, the lock is
        // held elsewhere, or the current application is not App.
        var dialog = new ProfileSelectionWindow(new LocalAppConfigStore());
        var selectedProfile = dialog.ShowDialog() == true
            ? dialog.SelectedProfile
            : null;
        if (selectedProfile == null)
        {
            return false;
        }

        if (!ZVisionProfileUsageLock.TryAcquire(selectedProfile, out var usageLock))
        {
            MessageBox.Show(
                "선택한 ZVision 프로필은 다른 프로세스에서 사용 중입니다.",
                "ZVision 실행 프로필",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        if (Current is not App app)
        {
            // The just-acquired lock is disposed so it is not left held when the method fails.
            usageLock?.Dispose();
            return false;
        }

        app.profileUsageLock?.Dispose();
        app.profileUsageLock = usageLock;
        SettingsProfile = selectedProfile;
        return true;
    }

    private static void TryLaunchBundledDalraRaIfNeeded()
    {
        var executablePath = Path.Combine(AppContext.BaseDirectory, DalraRaExecutableFileName);
        // A missing file or an already running copy skips the launch.
        if (!File.Exists(executablePath) || IsExecutableAlreadyRunning(executablePath))
        {
            return;
        }

        try
        {
            // Launch failures are swallowed, so startup continues without DalraRa.
            Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                UseShellExecute = true,
                WorkingDirectory = AppContext.BaseDirectory
            });
        }
        catch
        {
        }
    }

    private static bool IsExecutableAlreadyRunning(string executablePath)
    {
        // Processes are found by file name without extension, for example "DalraRa". They are then
        // compared by full path, so a same-named exe in another folder does not count. Each
        // Process object is disposed.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executablePath)))
        {
            try
            {
                if (IsMatchingExecutableProcess(process, executablePath))
                {
                    return true;
                }
            }
            catch
            {
                // A process that exits while being inspected does not block boot-up.
            }
            finally
            {
                process.Dispose();
            }
        }

        return false;
    }

    private static bool IsMatchingExecutableProcess(Process process, string executablePath)
    {
        try
        {
            var runningPath = process.MainModule?.FileName;
            // An empty or unreadable module path means no match. The ordinal compare on
            // upper-cased paths makes the comparison case-insensitive.
            return !string.IsNullOrWhiteSpace(runningPath)
                   && string.Equals(
                       NormalizeExecutablePath(runningPath),
                       NormalizeExecutablePath(executablePath),
                       StringComparison.Ordinal);
        }
        catch
        {
            // Access to an elevated process may be unavailable for this same-name process.
            return false;
        }
    }

    private static string NormalizeExecutablePath(string path)
    {
        // For example, "c:\App\DalraRa.exe" becomes "C:\APP\DALRARA.EXE", and any trailing
        // separators are trimmed before upper-casing.
        return Path.GetFullPath(path)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();
    }
}
