/*
 * Runs an inter-app pipe host for the application's lifetime, started after a license check and
 * disposed on exit. The static members reach it through Application.Current and fall back to an
 * empty string, null or false when no host exists, as in design mode, after a refused license or
 * after exit.
 */
using System.Threading.Tasks;
using System.Windows;
using Ralmenix.Shared;

namespace ZView
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private InterAppWpfPipeHost? interAppPipeHost;

        public static string LocalDeviceGuid
        {
            get
            {
                return (Current as App)?.interAppPipeHost?.LocalDeviceGuid ?? string.Empty;
            }
        }

        internal static InterAppNamedPipeService? InterAppPipe
        {
            get
            {
                return (Current as App)?.interAppPipeHost?.Pipe;
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            if (WpfDesignMode.IsDesignMode)
            {
                base.OnStartup(e);
                return;
            }

            // On false, startup ends here, so neither the pipe host nor base.OnStartup runs.
            if (!LicenseModuleAccess.EnsureAllowedOrShutdown(this, "zview", "ZView"))
            {
                return;
            }

            this.interAppPipeHost = new InterAppWpfPipeHost(this, RalmenixAppIds.ZView, "ZView");
            this.interAppPipeHost.Start();
            base.OnStartup(e);
            // The announcement is not awaited, so startup goes on without waiting for its result.
            _ = this.interAppPipeHost.SendStartupAnnouncementAsync();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            this.interAppPipeHost?.Dispose();
            // Clearing the field makes the static accessors return their defaults after exit.
            this.interAppPipeHost = null;
            base.OnExit(e);
        }

        internal static Task<bool> TrySendToDalraRaAsync(string messageType, object? payload = null)
        {
            return (Current as App)?.interAppPipeHost?.TrySendToDalraRaAsync(messageType, payload) ?? Task.FromResult(false);
        }
    }
}
