using ZVision;
using Xunit;

namespace Ralmenix.Tests.ZVision;

public class ZVisionCameraOptionsTests
{
    [Fact]
    public void Discovered_gigelink_cameras_come_before_the_saved_undiscovered_one_and_ip_comes_last()
    {
        // Each subfolder of the directory in GIGELINK_STANDIN_DIR is discovered as a camera; here
        // only cam-A.
        var root = Directory.CreateTempSubdirectory("gigelink-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "cam-A"));
        Environment.SetEnvironmentVariable("GIGELINK_STANDIN_DIR", root);
        try
        {
            var discovery = ZVisionCameraSettingsService.GetGigelinkDiscovery(true);
            // cam-B is saved but not discovered, so it is listed after the discovered cameras,
            // under its saved name "Line cam".
            var saved = new CameraConnectionSettings("gigelink", "cam-B", "Line cam", "", "", "", "", "");

            var result = ZVisionCameraSettingsService.BuildCameraOptions(false, saved, discovery);

            Assert.Equal(
                ["Gigelink · cam-A", "Gigelink · Line cam (저장됨, 현재 미검색)", "IP 카메라 직접 입력"],
                result.Options.Select(option => option.DisplayName));
            Assert.Equal(discovery.StatusMessage, result.GigelinkStatus);
            Assert.True(ZVisionCameraSettingsService.IsSavedCameraOption(result.Options[1], saved));
            Assert.False(ZVisionCameraSettingsService.IsSavedCameraOption(result.Options[0], saved));
        }
        finally
        {
            // The variable is process-wide; clearing it keeps other tests from discovering this
            // folder.
            Environment.SetEnvironmentVariable("GIGELINK_STANDIN_DIR", null);
            Directory.Delete(root, true);
        }
    }
}
