/*
 * Holds fixed dotted string keys naming message kinds, all sharing the "app." prefix; prepare and
 * bridge each have a request key paired with a result key.
 */
namespace Ralmenix.Shared;

internal static class InterAppMessageTypes
{
    public const string AppStartup = "app.startup";
    public const string AppFocusRequest = "app.focus.request";
    public const string AppPrepareRequest = "app.prepare.request";
    public const string AppPrepareResult = "app.prepare.result";
    public const string AppShutdownRequest = "app.shutdown.request";
    public const string AppBridgeCall = "app.bridge.call";
    public const string AppBridgeResult = "app.bridge.result";
    public const string AppConsoleLog = "app.console.log";
    public const string AppEnvironmentReloaded = "app.environment.reloaded";
    /// <summary>
    /// These constant names drop the App prefix, but their values still begin with "app.", like
    /// every other key here.
    /// </summary>
    public const string ScannerInput = "app.scanner.input";
    public const string NfcInput = "app.nfc.input";
    public const string LaserInput = "app.laser.input";
    public const string VisionGroupResult = "app.vision.group.result";
}
