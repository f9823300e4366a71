using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralmenix.Shared;

/// <summary>Shared DTO names for InterAppMessage.Type so clients and hosts do not drift.</summary>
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
    public const string ScannerInput = "app.scanner.input";
    public const string NfcInput = "app.nfc.input";
    public const string LaserInput = "app.laser.input";
    /// <summary>
    /// Type string sent by ZVisionGroupRelayDispatcher; changing it breaks receivers that match on
    /// this value.
    /// </summary>
    public const string VisionGroupResult = "app.vision.group.result";
}
