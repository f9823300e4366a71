/*
 * Runs the WPF application's process lifetime. It allows one instance per install folder and reads
 * a device UUID that the bundled DalraRa process writes into a shared credential store. From that
 * UUID it builds the client user agent and opens a named-pipe channel to the other apps. OnStartup
 * takes the mutex, starts DalraRa if needed and resolves the identity, and only then creates the
 * pipe; if the UUID is not there yet, EnsureInterAppPipeInitializedAsync can poll for it later.
 * The browser runtime starts lazily in EnsureBrowserRuntimeInitialized, and OnExit tears down the
 * pipe, the browser runtime and the mutex in that order.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using GarvaRo.BrowserInterop;
using Ralmenix.Shared;

namespace GarvaRo;

public partial class App : Application
{
    /// <summary>
    /// Platform tag passed into every user agent refresh.
    /// </summary>
    private const string DevicePlatform = "WINDOWS";
    /// <summary>
    /// Config key under which the device UUID is stored; the code here only reads it and never
    /// writes it.
    /// </summary>
    private const string DeviceUuidConfigKey = "device_uuid";
    private const string DalraRaExecutableFileName = "DalraRa.exe";
    private const string GarvaRoExecutableFileName = "GarvaRo.exe";
    private const string ShellAppUserModelIdPrefix = "Ralmenix.GarvaRo";
    private const string BrowserCacheDirectoryName = "Cef";
    private const string BrowserDefaultProfileDirectoryName = "Default";
    /// <summary>
    /// Command-line switch, matched case-insensitively, that makes startup act as if the WebView2
    /// runtime were absent, so the install prompt path can be run on a machine that has it.
    /// </summary>
    private const string SimulateMissingWebView2RuntimeArgument = "--simulate-webview2-runtime-missing";
    /// <summary>
    /// Wait between polls in EnsureInterAppPipeInitializedAsync; a 2 second timeout gives roughly
    /// four identity lookups.
    /// </summary>
    private static readonly TimeSpan PipeInitializationRetryDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Held for the whole process lifetime and released in OnExit; the handle is kept even when
    /// another instance owns the name, so OnExit still disposes it.
    /// </summary>
    private static Mutex? singleInstanceMutex;
    /// <summary>
    /// Copy of the launch arguments, reused when the process restarts itself after a WebView2
    /// install.
    /// </summary>
    private static string[] startupArguments = Array.Empty<string>();
    /// <summary>
    /// Store on the agent database; created in OnStartup, and created lazily by the methods that
    /// may run before it exists.
    /// </summary>
    private static CredentialStore? sharedCredentialStore;
    /// <summary>
    /// Set only after a startup announcement actually went out, so a failed send can be retried
    /// once the pipe exists.
    /// </summary>
    private static bool startupAnnouncementSent;
    private static bool isSimulatedMissingWebView2Runtime;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appID);

    /// <summary>
    /// Upper-case normalised UUID read from the shared store; it stays empty until DalraRa has
    /// written it, and the pipe is never created while it is empty.
    /// </summary>
    public static string LocalDeviceGuid { get; private set; } = string.Empty;

    public static string ClientVersion { get; private set; } = string.Empty;

    public static string ClientUserAgent { get; private set; } = string.Empty;

    public static string StartupSyncLogMessage { get; private set; } = string.Empty;

    internal static bool IsWebView2RuntimeAvailable { get; private set; }

    internal static InterAppNamedPipeService? InterAppPipe { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // In the designer none of the steps below run: no mutex, no store and no child process.
        if (WpfDesignMode.IsDesignMode)
        {
            base.OnStartup(e);
            return;
        }

        // Checked before any other work, so a second copy from the same folder exits without
        // launching DalraRa or touching the store.
        if (!TryAcquireSingleInstanceMutex())
        {
            MessageBox.Show(
                "ZWorks가 이미 실행 중입니다.",
                "중복 실행",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // Null arguments become an empty array, so the later Any call and the restart path need no
        // null checks.
        startupArguments = (e.Args ?? Array.Empty<string>()).ToArray();
        isSimulatedMissingWebView2Runtime = ShouldSimulateMissingWebView2Runtime(startupArguments);
        IsWebView2RuntimeAvailable = !isSimulatedMissingWebView2Runtime && WebView2RuntimeBootstrapper.IsRuntimeAvailable;
        ClientVersion = GetApplicationVersion();
        // Called before base.OnStartup, so the shell identity is set before the first window is
        // created.
        ApplyProcessShellIdentity();
        sharedCredentialStore = new CredentialStore(useAgentDatabase: true);
        // DalraRa prepares the device UUID, so it is started before the identity lookup; it may
        // not have written the UUID yet, which the else branch covers.
        TryLaunchBundledDalraRaIfNeeded();

        // No engine version is passed because the browser runtime has not started yet;
        // EnsureBrowserRuntimeInitialized refreshes the user agent again with the engine version.
        if (TryResolveSharedClientIdentity(sharedCredentialStore, ClientVersion, chromiumVersion: null, out var clientIdentity))
        {
            ApplySharedClientIdentity(clientIdentity);
            EnsureInterAppPipeInitialized();
        }
        else
        {
            StartupSyncLogMessage = "DalraRa가 공용 local.db의 device_uuid를 아직 준비하지 못했습니다.";
        }

        base.OnStartup(e);
        if (!IsWebView2RuntimeAvailable)
        {
            // Deferred to idle priority so the main window exists and can own the install prompt.
            Dispatcher.BeginInvoke(new Action(HandleMissingWebView2Runtime), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        // Fire-and-forget; it returns at once when the pipe was not created.
        _ = SendStartupAnnouncementAsync();
    }

    private static bool ShouldSimulateMissingWebView2Runtime(string[] arguments)
    {
        return arguments.Any(argument => string.Equals(
            argument,
            SimulateMissingWebView2RuntimeArgument,
            StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only a Continue outcome leads to a restart attempt, and the current process shuts down only
    /// when the restart call succeeds. Any other outcome leaves the app running without the
    /// runtime.
    /// </summary>
    private static void HandleMissingWebView2Runtime()
    {
        var owner = Current.MainWindow;
        var outcome = WebView2RuntimeStartupCoordinator.NotifyAndInstall(
            owner,
            "GarvaRo",
            isSimulatedMissingWebView2Runtime);
        if (outcome != WebView2RuntimeStartupOutcome.Continue)
        {
            return;
        }

        if (WebView2RuntimeStartupCoordinator.TryRestartCurrentProcess(owner, "GarvaRo", startupArguments))
        {
            Current.Shutdown();
        }
    }

    /// <summary>
    /// The pipe handler is detached before disposal, and disposal is waited on synchronously, so
    /// the pipe is closed before the browser runtime and mutex are released.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        if (InterAppPipe != null)
        {
            InterAppPipe.MessageReceived -= InterAppPipe_MessageReceived;
            InterAppPipe.DisposeAsync().AsTask().GetAwaiter().GetResult();
            InterAppPipe = null;
        }

        if (BrowserRuntime.IsInitialized)
        {
            BrowserRuntime.Shutdown();
        }

        if (singleInstanceMutex != null)
        {
            // ReleaseMutex throws when this process never owned the mutex, which is the case for a
            // refused second instance; that exception is ignored so Dispose still runs.
            try
            {
                singleInstanceMutex.ReleaseMutex();
            }
            catch
            {
            }

            singleInstanceMutex.Dispose();
            singleInstanceMutex = null;
        }

        base.OnExit(e);
    }

    /// <summary>
    /// Returns true at once if the mutex was already taken. Otherwise createdNew is true only for
    /// the first process to create the name; a later process gets false but still keeps the handle.
    /// </summary>
    private static bool TryAcquireSingleInstanceMutex()
    {
        if (singleInstanceMutex != null)
        {
            return true;
        }

        // Trailing separators are trimmed so the same folder hashes the same with or without a
        // final slash.
        var baseDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var mutexName = BuildSingleInstanceMutexName(baseDirectory);
        singleInstanceMutex = new Mutex(true, mutexName, out var createdNew);
        return createdNew;
    }

    /// <summary>
    /// The folder is upper-cased before hashing, so paths that differ only in case share one name,
    /// while copies installed in different folders can run side by side. The name is a 64-character
    /// hex SHA-256 digest in the session-local namespace.
    /// </summary>
    private static string BuildSingleInstanceMutexName(string baseDirectory)
    {
        var pathHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(baseDirectory.ToUpperInvariant())));
        return $@"Local\Ralmenix.GarvaRo.{pathHash}";
    }

    /// <summary>
    /// Re-resolves the identity with the browser engine version, then refreshes the stored user
    /// agent once more. It starts the browser runtime even when no UUID exists; in that case the
    /// user agent is whatever was set before, possibly empty. The return value tells whether a
    /// device UUID is known, not whether the runtime started.
    /// </summary>
    internal static bool EnsureBrowserRuntimeInitialized()
    {
        sharedCredentialStore ??= new CredentialStore(useAgentDatabase: true);
        if (TryResolveSharedClientIdentity(sharedCredentialStore, ClientVersion, GetBrowserEngineVersion(), out var clientIdentity))
        {
            ApplySharedClientIdentity(clientIdentity);
        }

        if (!string.IsNullOrWhiteSpace(LocalDeviceGuid))
        {
            ClientUserAgent = RefreshStoredClientUserAgent(
                sharedCredentialStore,
                DevicePlatform,
                ClientVersion,
                LocalDeviceGuid,
                GetBrowserEngineVersion());
        }

        InitializeBrowserRuntimeIfNeeded(ClientUserAgent);
        return !string.IsNullOrWhiteSpace(LocalDeviceGuid);
    }

    /// <summary>
    /// Initialization happens at most once per process, so later calls keep the first user agent
    /// even after it has been refreshed.
    /// </summary>
    private static void InitializeBrowserRuntimeIfNeeded(string userAgent)
    {
        if (BrowserRuntime.IsInitialized)
        {
            return;
        }

        // The root cache sits under the user's local application data, and the Default profile
        // folder is created before Initialize runs; CreateDirectory does nothing if the folder
        // already exists.
        var rootCachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ralmenix",
            "GarvaRo",
            BrowserCacheDirectoryName);
        var cachePath = Path.Combine(rootCachePath, BrowserDefaultProfileDirectoryName);
        Directory.CreateDirectory(cachePath);

        BrowserRuntime.Initialize(new GarvaRo.Browser.BrowserRuntimeSettings
        {
            RootCachePath = rootCachePath,
            CachePath = cachePath,
            UserAgent = userAgent,
            Locale = "ko-KR",
            AcceptLanguageList = "ko-KR,ko,en-US,en",
            CommandLineArguments =
            {
                ["lang"] = "ko-KR"
            }
        });
    }

    private static string GetApplicationVersion()
    {
        var informationalVersion = Assembly
            .GetExecutingAssembly()
            .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), inherit: false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?
            .InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            var separatorIndex = informationalVersion.IndexOf('+');
            return separatorIndex < 0
                ? informationalVersion
                : informationalVersion[..separatorIndex];
        }

        return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";
    }

    /// <summary>
    /// Both senders address the DalraRa app id, and both return false instead of throwing when
    /// there is no pipe.
    /// </summary>
    internal static async Task<bool> TrySendToAgentsAsync(string messageType, object? payload = null)
    {
        if (InterAppPipe == null)
        {
            return false;
        }

        return await InterAppPipe.TrySendAsync(RalmenixAppIds.DalraRa, messageType, payload);
    }

    internal static async Task<bool> TrySendToDalraRaAsync(string messageType, object? payload = null)
    {
        if (InterAppPipe == null)
        {
            return false;
        }

        return await InterAppPipe.TrySendAsync(RalmenixAppIds.DalraRa, messageType, payload);
    }

    /// <summary>
    /// Returns true at once if the pipe exists. Otherwise it polls the shared store until a UUID
    /// appears or the timeout passes; a zero or negative timeout returns false without a single
    /// lookup. On success it also sends the startup announcement. Cancellation throws, either from
    /// the explicit check or from the delay.
    /// </summary>
    internal static async Task<bool> EnsureInterAppPipeInitializedAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (InterAppPipe != null)
        {
            return true;
        }

        sharedCredentialStore ??= new CredentialStore(useAgentDatabase: true);
        var deadline = KstTime.Now.Add(timeout);
        while (KstTime.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (TryResolveSharedClientIdentity(sharedCredentialStore, ClientVersion, chromiumVersion: null, out var clientIdentity))
            {
                ApplySharedClientIdentity(clientIdentity);
                EnsureInterAppPipeInitialized();
                await SendStartupAnnouncementAsync();
                return InterAppPipe != null;
            }

            await Task.Delay(PipeInitializationRetryDelay, cancellationToken);
        }

        return false;
    }

    /// <summary>
    /// Returns the trimmed engine version, or an empty string when the runtime reports none or the
    /// property throws, so callers can pass the result straight into the user agent refresh.
    /// </summary>
    private static string GetBrowserEngineVersion()
    {
        try
        {
            return string.IsNullOrWhiteSpace(BrowserRuntime.BrowserEngineVersion)
                ? string.Empty
                : BrowserRuntime.BrowserEngineVersion.Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Replaces all three static values together, so the device UUID, the user agent and the log
    /// message always come from the same lookup.
    /// </summary>
    private static void ApplySharedClientIdentity((string DeviceGuid, string UserAgent, string StartupLogMessage) clientIdentity)
    {
        LocalDeviceGuid = clientIdentity.DeviceGuid;
        ClientUserAgent = clientIdentity.UserAgent;
        StartupSyncLogMessage = clientIdentity.StartupLogMessage;
    }

    /// <summary>
    /// Creates the pipe once, and only when a device UUID is known; the handler is attached before
    /// Start is called.
    /// </summary>
    private static void EnsureInterAppPipeInitialized()
    {
        if (InterAppPipe != null || string.IsNullOrWhiteSpace(LocalDeviceGuid))
        {
            return;
        }

        InterAppPipe = new InterAppNamedPipeService(RalmenixAppIds.GarvaRo, LocalDeviceGuid);
        InterAppPipe.MessageReceived += InterAppPipe_MessageReceived;
        InterAppPipe.Start();
    }

    /// <summary>
    /// Succeeds only when the stored device_uuid parses as a GUID. Each success also rewrites the
    /// stored user agent as a side effect.
    /// </summary>
    private static bool TryResolveSharedClientIdentity(
        CredentialStore credentialStore,
        string clientVersion,
        string? chromiumVersion,
        out (string DeviceGuid, string UserAgent, string StartupLogMessage) clientIdentity)
    {
        clientIdentity = default;
        var deviceGuid = NormalizeConfiguredUuid(credentialStore.TryGetAppConfig(DeviceUuidConfigKey));
        if (string.IsNullOrWhiteSpace(deviceGuid))
        {
            return false;
        }

        var userAgent = RefreshStoredClientUserAgent(
            credentialStore,
            DevicePlatform,
            clientVersion,
            deviceGuid,
            chromiumVersion);

        clientIdentity = (
            deviceGuid,
            userAgent,
            "DalraRa가 준비한 공용 local.db의 device_uuid를 읽었습니다.");
        return true;
    }

    /// <summary>
    /// Merges the stored user agent with the platform, the version, the UUID list the store returns
    /// for this client and the engine version. It then writes the result back, so every call
    /// updates the store even when nothing changed.
    /// </summary>
    private static string RefreshStoredClientUserAgent(
        CredentialStore credentialStore,
        string platform,
        string clientVersion,
        string clientUuid,
        string? chromiumVersion)
    {
        var userAgent = ClientUserAgentProvider.RefreshUuids(
            credentialStore.TryGetAppConfig("user_agent"),
            platform,
            clientVersion,
            credentialStore.GetMesUuids(clientUuid),
            chromiumVersion);
        credentialStore.SaveAppConfig("user_agent", userAgent);
        return userAgent;
    }

    /// <summary>
    /// Accepts any format Guid.TryParse understands and returns the hyphenated upper-case form; for
    /// example "{0f8fad5b-d9cb-469f-a165-70867728950e}" gives
    /// "0F8FAD5B-D9CB-469F-A165-70867728950E". Null or unparsable input gives an empty string.
    /// </summary>
    private static string NormalizeConfiguredUuid(string? rawValue)
    {
        return Guid.TryParse(rawValue, out var parsedGuid)
            ? parsedGuid.ToString("D").ToUpperInvariant()
            : string.Empty;
    }

    /// <summary>
    /// A missing file or a failed Process.Start leaves GarvaRo running without DalraRa; start
    /// errors are swallowed.
    /// </summary>
    internal static void TryLaunchBundledDalraRaIfNeeded()
    {
        var dalraRaPath = Path.Combine(AppContext.BaseDirectory, DalraRaExecutableFileName);
        // Only a DalraRa running from this same bundled path counts. A process with the same name
        // elsewhere does not stop a launch.
        if (!File.Exists(dalraRaPath) || IsExecutableAlreadyRunning(dalraRaPath))
        {
            return;
        }

        try
        {
            // Started through the shell with the bundle folder as its working directory.
            Process.Start(new ProcessStartInfo
            {
                FileName = dalraRaPath,
                UseShellExecute = true,
                WorkingDirectory = AppContext.BaseDirectory
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Outside Windows, or if the shell call throws, the process keeps its default identity; the
    /// returned result code is discarded.
    /// </summary>
    private static void ApplyProcessShellIdentity()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            _ = SetCurrentProcessExplicitAppUserModelID(BuildShellAppUserModelId());
        }
        catch
        {
        }
    }

    /// <summary>
    /// The id is the fixed prefix plus the resolved install line, so each installed line gets its
    /// own shell identity.
    /// </summary>
    private static string BuildShellAppUserModelId()
    {
        var installLine = WindowsInstallLineResolver.ResolveInstalledLine();
        return $"{ShellAppUserModelIdPrefix}.{installLine}";
    }

    /// <summary>
    /// Looks up processes by file name, then compares their full paths. The loop keeps going after
    /// a match so that every Process object returned is disposed; a process whose check throws
    /// counts as not matching.
    /// </summary>
    internal static bool IsExecutableAlreadyRunning(string executablePath)
    {
        var matchingProcessName = Path.GetFileNameWithoutExtension(executablePath);
        var isRunning = false;
        foreach (var process in Process.GetProcessesByName(matchingProcessName))
        {
            try
            {
                if (!isRunning && IsMatchingExecutableProcess(process, executablePath))
                {
                    isRunning = true;
                }
            }
            catch
            {
            }
            finally
            {
                process.Dispose();
            }
        }

        return isRunning;
    }

    /// <summary>
    /// Reading MainModule of another process can throw, for example when access is denied; any such
    /// failure counts as no match.
    /// </summary>
    private static bool IsMatchingExecutableProcess(Process process, string executablePath)
    {
        try
        {
            var processPath = process.MainModule?.FileName;
            if (string.IsNullOrWhiteSpace(processPath))
            {
                return false;
            }

            return string.Equals(
                NormalizeExecutablePath(processPath),
                NormalizeExecutablePath(executablePath),
                StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Full path, no trailing separator and upper-cased, so the ordinal comparison above ignores
    /// case and relative segments.
    /// </summary>
    private static string NormalizeExecutablePath(string path)
    {
        return Path.GetFullPath(path)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();
    }

    private static async Task SendStartupAnnouncementAsync()
    {
        if (startupAnnouncementSent || InterAppPipe == null)
        {
            return;
        }

        startupAnnouncementSent = await TrySendToAgentsAsync(
            InterAppMessageTypes.AppStartup,
            InterAppStartupPayload.Create(RalmenixAppIds.GarvaRo));
    }

    /// <summary>
    /// Each known message type deserializes its own payload and forwards it to MainWindow on the
    /// dispatcher. MainWindow is checked again inside the dispatched call, because it may have
    /// changed by then. Input and bridge-result messages with an unreadable payload are logged as
    /// warnings; prepare and environment messages with an unreadable payload are dropped silently,
    /// and so are unknown types.
    /// </summary>
    private static void InterAppPipe_MessageReceived(object? sender, InterAppMessageReceivedEventArgs e)
    {
        if (string.Equals(e.Message.MessageType, InterAppMessageTypes.ScannerInput, StringComparison.Ordinal))
        {
            var payload = e.Message.DeserializePayload<InterAppScannerInputPayload>();
            if (payload != null)
            {
                _ = Current.Dispatcher.InvokeAsync(async () =>
                {
                    if (Current.MainWindow is MainWindow mainWindow)
                    {
                        await mainWindow.DispatchScannerInputAsync(payload);
                    }
                });
            }
            else if (Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.AppendOperationalLog("WARNING", "DalraRa에서 전달된 스캐너 payload를 읽지 못했습니다.", Brushes.Goldenrod);
            }

            return;
        }

        if (string.Equals(e.Message.MessageType, InterAppMessageTypes.NfcInput, StringComparison.Ordinal))
        {
            var payload = e.Message.DeserializePayload<InterAppNfcInputPayload>();
            if (payload != null)
            {
                _ = Current.Dispatcher.InvokeAsync(async () =>
                {
                    if (Current.MainWindow is MainWindow mainWindow)
                    {
                        await mainWindow.DispatchNfcInputAsync(payload);
                    }
                });
            }
            else if (Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.AppendOperationalLog("WARNING", "DalraRa에서 전달된 NFC payload를 읽지 못했습니다.", Brushes.Goldenrod);
            }

            return;
        }

        if (string.Equals(e.Message.MessageType, InterAppMessageTypes.LaserInput, StringComparison.Ordinal))
        {
            var payload = e.Message.DeserializePayload<InterAppLaserInputPayload>();
            if (payload != null)
            {
                _ = Current.Dispatcher.InvokeAsync(async () =>
                {
                    if (Current.MainWindow is MainWindow mainWindow)
                    {
                        await mainWindow.DispatchLaserInputAsync(payload);
                    }
                });
            }
            else if (Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.AppendOperationalLog("WARNING", "DalraRa에서 전달한 레이저 payload를 읽지 못했습니다.", Brushes.Goldenrod);
            }

            return;
        }

        if (string.Equals(e.Message.MessageType, InterAppMessageTypes.AppBridgeResult, StringComparison.Ordinal))
        {
            var payload = e.Message.DeserializePayload<InterAppBridgeResultPayload>();
            if (payload != null)
            {
                _ = Current.Dispatcher.InvokeAsync(async () =>
                {
                    if (Current.MainWindow is MainWindow mainWindow)
                    {
                        await mainWindow.DispatchAgentsBridgeResultAsync(payload);
                    }
                });
            }
            else if (Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.AppendOperationalLog("WARNING", "DalraRa에서 전달된 브리지 결과 payload를 읽지 못했습니다.", Brushes.Goldenrod);
            }

            return;
        }

        if (string.Equals(e.Message.MessageType, InterAppMessageTypes.AppPrepareResult, StringComparison.Ordinal))
        {
            var payload = e.Message.DeserializePayload<InterAppPrepareResultPayload>();
            if (payload != null)
            {
                _ = Current.Dispatcher.InvokeAsync(() =>
                {
                    if (Current.MainWindow is MainWindow mainWindow)
                    {
                        // Unlike the other handlers, this one passes the whole message along with
                        // the payload.
                        mainWindow.DispatchAgentsPrepareResult(e.Message, payload);
                    }
                });
            }

            return;
        }

        if (string.Equals(e.Message.MessageType, InterAppMessageTypes.AppEnvironmentReloaded, StringComparison.Ordinal))
        {
            var payload = e.Message.DeserializePayload<InterAppEnvironmentReloadedPayload>();
            if (payload != null)
            {
                _ = Current.Dispatcher.InvokeAsync(() =>
                {
                    if (Current.MainWindow is MainWindow mainWindow)
                    {
                        mainWindow.ShowEnvironmentReloadNotice(payload);
                    }
                });
            }

            return;
        }

        if (!string.Equals(e.Message.MessageType, InterAppMessageTypes.AppShutdownRequest, StringComparison.Ordinal))
        {
            return;
        }

        // Shutdown is accepted only from lordador or sytavex, compared case-insensitively. Any
        // other sender is ignored silently.
        var allowShutdown =
            string.Equals(e.Message.FromAppId, RalmenixAppIds.LordaDor, StringComparison.OrdinalIgnoreCase)
            || string.Equals(e.Message.FromAppId, RalmenixAppIds.SytaVex, StringComparison.OrdinalIgnoreCase);
        if (!allowShutdown)
        {
            return;
        }

        if (string.Equals(e.Message.FromAppId, RalmenixAppIds.SytaVex, StringComparison.OrdinalIgnoreCase))
        {
            // A request from sytavex must also carry a payload naming sytavex as the requester. A
            // request from lordador needs no payload.
            var payload = e.Message.DeserializePayload<InterAppShutdownRequestPayload>();
            if (payload == null
                || !string.Equals(payload.RequestedByAppId, RalmenixAppIds.SytaVex, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        // Window closing runs on the dispatcher.
        _ = Current.Dispatcher.InvokeAsync(() =>
        {
            // The window list is copied first because closing windows changes Current.Windows;
            // secondary windows close before the main one.
            foreach (var window in Current.Windows.Cast<Window>().ToArray().Where(window => !ReferenceEquals(window, Current.MainWindow)))
            {
                window.Close();
            }

            Current.MainWindow?.Close();

            // Shutdown is called only if every window actually closed, so a window that cancels
            // its closing keeps the app alive.
            if (Current.Windows.Count == 0)
            {
                Current.Shutdown();
            }
        });
    }
}
