/*
 * Runs the WPF application's startup and shutdown. On startup it reads the assembly version,
 * checks for a force-update argument, loads or creates a persisted device id, builds and saves a
 * user agent, starts a named-pipe service and sends a startup message over it. On exit it unhooks
 * the pipe handler and waits briefly for the pipe to dispose. Static properties expose the
 * resolved identity and the pipe to other code. StartForcedExitWatchdog ends the process if OnExit
 * has not finished within two seconds.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Ralmenix.Shared;

namespace LordaDor
{
    public partial class App : Application
    {
        private const string DeviceUuidConfigKey = "device_uuid";
        private const string DevicePlatform = "WINDOWS";
        private const string ForceUpdateArgument = "--force-update";
        private static readonly TimeSpan ExplicitExitWatchdogDelay = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan ShutdownAsyncDisposeWaitTimeout = TimeSpan.FromMilliseconds(300);
        /// <summary>
        /// Volatile because the UI thread writes it and a thread-pool task reads it in the
        /// watchdog.
        /// </summary>
        private static volatile bool forceProcessExitRequested;

        public static bool IsForceUpdateMode { get; private set; }
        internal static InterAppNamedPipeService? InterAppPipe { get; private set; }
        public static string LocalDeviceGuid { get; private set; } = string.Empty;
        public static string ClientVersion { get; private set; } = string.Empty;
        public static string ClientUserAgent { get; private set; } = string.Empty;
        public static string StartupSyncLogMessage { get; private set; } = string.Empty;

        protected override void OnStartup(StartupEventArgs e)
        {
            // In the designer nothing is resolved or started, so the identity properties stay
            // empty and InterAppPipe stays null.
            if (WpfDesignMode.IsDesignMode)
            {
                base.OnStartup(e);
                return;
            }

            var localAppConfigStore = new LocalAppConfigStore();
            ClientVersion = GetApplicationVersion();
            // The flag is set when any argument equals "--force-update", ignoring case.
            IsForceUpdateMode = e.Args.Any(argument => string.Equals(argument, ForceUpdateArgument, StringComparison.OrdinalIgnoreCase));
            (LocalDeviceGuid, ClientUserAgent, StartupSyncLogMessage) = ResolveClientIdentity(localAppConfigStore, ClientVersion);

            // The pipe is created after the identity is resolved because it takes LocalDeviceGuid.
            InterAppPipe = new InterAppNamedPipeService(RalmenixAppIds.LordaDor, LocalDeviceGuid);
            InterAppPipe.MessageReceived += InterAppPipe_MessageReceived;
            InterAppPipe.Start();

            base.OnStartup(e);

            // Fire-and-forget: the send result is discarded and startup does not wait for it.
            _ = TrySendToAgentsAsync(InterAppMessageTypes.AppStartup, InterAppStartupPayload.Create(RalmenixAppIds.LordaDor));
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (InterAppPipe is not null)
            {
                InterAppPipe.MessageReceived -= InterAppPipe_MessageReceived;
                // Blocks the exiting thread for at most ShutdownAsyncDisposeWaitTimeout (300 ms).
                WaitForShutdownTask(InterAppPipe.DisposeAsync().AsTask(), ShutdownAsyncDisposeWaitTimeout);
                InterAppPipe = null;
            }
            base.OnExit(e);

            // Clearing the flag stops a pending watchdog from calling Environment.Exit once normal
            // exit has run.
            forceProcessExitRequested = false;
        }

        private static void WaitForShutdownTask(Task? task, TimeSpan timeout)
        {
            if (task is null)
            {
                return;
            }

            try
            {
                // WhenAny returns whichever task finishes first; if the delay wins, the task is
                // left running and its outcome is never observed.
                if (!ReferenceEquals(Task.WhenAny(task, Task.Delay(timeout)).GetAwaiter().GetResult(), task))
                {
                    return;
                }

                // Rethrows a fault from the finished task. Cancellation and disposal exceptions
                // are swallowed, and any other exception propagates to the caller.
                task.ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// After two seconds the process exits with code 0, unless OnExit has cleared the flag by
        /// then.
        /// </summary>
        internal static void StartForcedExitWatchdog()
        {
            forceProcessExitRequested = true;
            _ = Task.Run(async () =>
            {
                await Task.Delay(ExplicitExitWatchdogDelay);

                if (forceProcessExitRequested)
                {
                    Environment.Exit(0);
                }
            });
        }

        private static void InterAppPipe_MessageReceived(object? sender, InterAppMessageReceivedEventArgs e)
        {
        }

        private static string GetApplicationVersion()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var informationalVersion = assembly
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                .OfType<AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()
                ?.InformationalVersion;

            if (!string.IsNullOrWhiteSpace(informationalVersion))
            {
                // Build metadata is cut off, so "1.2.3+abc" becomes "1.2.3".
                var buildMetadataSeparatorIndex = informationalVersion.IndexOf('+');
                return buildMetadataSeparatorIndex >= 0
                    ? informationalVersion[..buildMetadataSeparatorIndex]
                    : informationalVersion;
            }

            return assembly.GetName().Version?.ToString() ?? "1.0.0.0";
        }
        internal static async Task<bool> TrySendToAgentsAsync(string messageType, object? payload = null)
        {
            // Returns false in design mode or after exit, when no pipe exists.
            if (InterAppPipe is null)
            {
                return false;
            }

            return await InterAppPipe.TrySendAsync(RalmenixAppIds.DalraRa, messageType, payload);
        }

        private static (string DeviceGuid, string ClientUserAgent, string StartupLogMessage) ResolveClientIdentity(
            LocalAppConfigStore localAppConfigStore,
            string clientVersion)
        {
            // The device id is stored under device_uuid, so it stays the same across runs.
            var resolvedDeviceGuid = localAppConfigStore.GetOrCreateUppercaseUuid(DeviceUuidConfigKey);
            var clientUserAgent = ClientUserAgentProvider.Build(DevicePlatform, clientVersion, resolvedDeviceGuid);
            // The user agent is rebuilt and saved on every startup. The returned log message is
            // always empty.
            localAppConfigStore.SaveConfig("user_agent", clientUserAgent);
            return (resolvedDeviceGuid, clientUserAgent, string.Empty);
        }
    }
}
