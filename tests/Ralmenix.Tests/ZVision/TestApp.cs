using Ralmenix.Shared;

namespace ZVision;

/// <summary>
/// Takes the place of the WPF App for the linked ZVision services: the device GUID and the pipe
/// they read from it, and the send to DalraRa as InterAppWpfPipeHost does it.
/// </summary>
internal static class App
{
    public static string LocalDeviceGuid { get; set; } = string.Empty;

    public static InterAppNamedPipeService? InterAppPipe { get; set; }

    public static Task<bool> TrySendToDalraRaAsync(string messageType, object? payload = null)
    {
        return InterAppPipe?.TrySendAsync(RalmenixAppIds.DalraRa, messageType, payload) ?? Task.FromResult(false);
    }
}
