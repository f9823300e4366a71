namespace Ralmenix.Shared;

// 앱 간 메시지 타입 목록입니다.
internal static class InterAppMessageTypes
{
    /// <summary>
    /// These strings are the message type on the wire. Every app must use the same text, so
    /// renaming one breaks apps that still send the old name.
    /// </summary>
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
    /// Device input types share the "app." prefix with the lifecycle types.
    /// </summary>
    public const string ScannerInput = "app.scanner.input"; // 바코드 입력
    public const string NfcInput = "app.nfc.input"; // NFC 입력
    public const string LaserInput = "app.laser.input"; // 레이저 입력
    public const string VisionGroupResult = "app.vision.group.result"; // 비전 그룹 결과
}
