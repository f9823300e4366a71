/*
 * Starts the app only after the design-mode and license checks. It then creates and starts an
 * inter-app pipe host, runs base startup, and sends a startup announcement. The static accessors
 * reach that host through Current and return an empty string, null or false while no host exists,
 * such as in design mode, after a failed license check or after exit.
 */
using System.Threading.Tasks;
using System.Windows;
using Ralmenix.Shared;

namespace ZMessage
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private InterAppWpfPipeHost? interAppPipeHost;

        public static string LocalDeviceGuid =>
            (Current as App)?.interAppPipeHost?.LocalDeviceGuid ?? string.Empty;

        internal static InterAppNamedPipeService? InterAppPipe => (Current as App)?.interAppPipeHost?.Pipe;

        protected override void OnStartup(StartupEventArgs e)
        {
            if (WpfDesignMode.IsDesignMode)
            {
                base.OnStartup(e);
                return;
            }

            // On failure, startup returns early, so no pipe host is created.
            if (!LicenseModuleAccess.EnsureAllowedOrShutdown(this, "zmessage", "ZMessage"))
                return;

            interAppPipeHost = new InterAppWpfPipeHost(this, RalmenixAppIds.ZMessage, "ZMessage");
            interAppPipeHost.Start();
            
            base.OnStartup(e);
            // The announcement is called without awaiting its result.
            interAppPipeHost.SendStartupAnnouncementAsync();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            interAppPipeHost?.Dispose();
            // Clearing the field makes later static calls fall back to their empty results.
            interAppPipeHost = null;
            base.OnExit(e);
        }

        internal static Task<bool> TrySendToDalraRaAsync(string messageType, object? payload = null)
        {
            if (Current is not App app || app.interAppPipeHost == null)
                return Task.FromResult(false);
            return app.interAppPipeHost.TrySendToDalraRaAsync(messageType, payload);
        }

    }
}
