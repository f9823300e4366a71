/*
 * Dialog that shows the settings profile's name and MES UUID, lists camera devices, and lets the
 * user save or apply a selection. At construction it loads the saved camera settings and fills the
 * device list without discovery data. Once the window has loaded, it runs Gigelink discovery on a
 * worker thread and rebuilds the list, reselecting the saved camera. Saving persists the selection
 * with the trimmed IP and port text, while applying only raises CameraApplied.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Ralmenix.Shared;

namespace ZVision
{
    public partial class CameraSettingsWindow : Window
    {
        private readonly ZVisionCameraSettingsService cameraSettingsService;
        private readonly ZVisionProfileStore profileStore;
        private readonly ZVisionSettingsProfile settingsProfile;
        /// <summary>
        /// Starts as an empty instance so it is never null, then is replaced by the loaded settings
        /// and used to reselect the saved camera after every list rebuild.
        /// </summary>
        private CameraConnectionSettings loadedCameraSettings = new CameraConnectionSettings();

        internal CameraSettingsWindow(LocalAppConfigStore localConfigStore, ZVisionSettingsProfile settingsProfile)
        {
            InitializeComponent();
            this.settingsProfile = settingsProfile;
            profileStore = new ZVisionProfileStore(localConfigStore);
            Title = $"ZVision 설정 - {profileStore.LoadProfileDisplayName(settingsProfile.Id)}";
            cameraSettingsService = new ZVisionCameraSettingsService(localConfigStore, settingsProfile);
            InitializeProfileInfo();
            // Must run after cameraSettingsService is assigned above, since it loads settings
            // through that service.
            InitializeCameraDeviceOptions();
            Loaded += OnCameraSettingsWindowLoaded;
        }

        /// <summary>
        /// Raised only by the apply button, with a null argument when no option is selected; saving
        /// does not raise it.
        /// </summary>
        internal event EventHandler<CameraSelectionOption> CameraApplied;

        private void OnCameraDeviceSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateCameraInputState();
        }

        private void OnSaveCameraSettingsClick(object sender, RoutedEventArgs e)
        {
            cameraSettingsService.SaveCameraSettings(BuildCurrentSettings());
        }

        private void OnApplyCameraSettingsClick(object sender, RoutedEventArgs e)
        {
            CameraApplied?.Invoke(this, GetSelectedCameraOption());
        }

        private void InitializeCameraDeviceOptions()
        {
            // An empty settings object stands in when nothing was loaded, so the IP and port reads
            // below and the later option matching have a non-null object to work on.
            loadedCameraSettings = cameraSettingsService.TryLoadCameraSettings() ?? new CameraConnectionSettings();
            // A null discovery builds the first list before any discovery results exist; the
            // loaded handler rebuilds it once discovery finishes.
            PopulateCameraDeviceOptions(null);

            CameraIpTextBox.Text = loadedCameraSettings.IpAddress;
            CameraPortTextBox.Text = loadedCameraSettings.Port;
            UpdateCameraInputState();
        }

        private async void OnCameraSettingsWindowLoaded(object sender, RoutedEventArgs e)
        {
            // In the designer, the window skips discovery and keeps the list built at
            // construction.
            if (WpfDesignMode.IsDesignModeFor(this))
            {
                return;
            }

            // Discovery runs off the UI thread, and the await resumes on the UI thread, so the
            // combo box can be repopulated safely afterwards.
            var discovery = await Task.Run(() => ZVisionCameraSettingsService.GetGigelinkDiscovery(true));
            PopulateCameraDeviceOptions(discovery);
        }

        private void PopulateCameraDeviceOptions(ZVisionGigelinkDiscoveryResult discovery)
        {
            CameraDeviceComboBox.Items.Clear();
            // The first argument is false in design mode and true at run time.
            var result = ZVisionCameraSettingsService.BuildCameraOptions(!WpfDesignMode.IsDesignModeFor(this), loadedCameraSettings, discovery);
            foreach (CameraSelectionOption option in result.Options)
            {
                CameraDeviceComboBox.Items.Add(option);
            }

            GigelinkStatusTextBlock.Text = result.GigelinkStatus;
            SelectCameraOption(loadedCameraSettings);
        }

        private void InitializeProfileInfo()
        {
            ProfileNameTextBlock.Text = profileStore.LoadProfileDisplayName(settingsProfile.Id);
            var mesUuid = profileStore.ResolveMesUuidForProfile(settingsProfile);
            MesUuidTextBlock.Text = string.IsNullOrWhiteSpace(mesUuid)
                ? "MES UUID 없음"
                : mesUuid;
        }

        private CameraConnectionSettings BuildCurrentSettings()
        {
            CameraSelectionOption selected = GetSelectedCameraOption();
            // With no selection, this falls back to the IP camera type with empty device fields,
            // and IP and port are always taken from the text boxes, even when those boxes are
            // disabled.
            return new CameraConnectionSettings(
                selected?.CameraType ?? ZVisionCameraSettingsService.IpCameraType,
                selected?.DeviceId ?? string.Empty,
                selected?.DeviceName ?? string.Empty,
                selected?.DeviceSerialNumber ?? string.Empty,
                selected?.DeviceUserId ?? string.Empty,
                selected?.DeviceModelName ?? string.Empty,
                CameraIpTextBox.Text.Trim(),
                CameraPortTextBox.Text.Trim());
        }

        private void UpdateCameraInputState()
        {
            // A null selection compares unequal, so both boxes become disabled.
            bool isIpCamera = string.Equals(GetSelectedCameraOption()?.CameraType, ZVisionCameraSettingsService.IpCameraType, StringComparison.OrdinalIgnoreCase);
            CameraIpTextBox.IsEnabled = isIpCamera;
            CameraPortTextBox.IsEnabled = isIpCamera;
            CameraIpTextBox.Opacity = isIpCamera ? 1 : 0.45;
            CameraPortTextBox.Opacity = isIpCamera ? 1 : 0.45;
        }

        private void SelectCameraOption(CameraConnectionSettings settings)
        {
            foreach (object item in CameraDeviceComboBox.Items)
            {
                if (item is CameraSelectionOption option
                    && ZVisionCameraSettingsService.IsSavedCameraOption(option, settings))
                {
                    CameraDeviceComboBox.SelectedItem = option;
                    return;
                }
            }

            // With no saved match, the first option is selected, or nothing (-1) if the list is
            // empty.
            CameraDeviceComboBox.SelectedIndex = CameraDeviceComboBox.Items.Count > 0 ? 0 : -1;
        }

        private CameraSelectionOption GetSelectedCameraOption()
        {
            return CameraDeviceComboBox.SelectedItem as CameraSelectionOption;
        }
    }
}
