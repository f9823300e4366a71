namespace Ralmenix.Shared;

// 클라이언트와 서버 API 통신에 사용하는 경로 목록입니다.
internal static class ApiRouteCatalog
{
    // 관리자 계약 API 묶음의 루트 경로입니다.
    public const string AdminRoot = "/api/admin";

    // 인증과 세션 계약 API 세트를 구분하는 루트 경로입니다.
    public const string AuthRoot = "/api/auth";

    // 클라이언트 계약 API 묶음의 루트 경로입니다.
    public const string ClientRoot = "/api/client";

    // 메시지 처리 계약 API 묶음의 루트 경로입니다.
    public const string MessageRoot = "/api/message";

    // 릴레이 계약 API 묶음의 루트 경로입니다.
    public const string RelayRoot = "/api/relay";

    // 클라이언트 릴레이 채널의 루트 경로입니다.
    public const string ClientRelayRoot = "/relay/client";

    // 릴레이 연결 정보를 해석하는 경로입니다.
    public const string RelayConnectResolvePath = "/api/relay/connect-resolve/";

    // 릴레이 송신 경로입니다.
    public const string RelaySendPath = "/api/relay/send/";

    // 레이저 마킹 완료와 스캔된 시리얼을 전달하는 릴레이 경로입니다.
    public const string RelayLaserMarkedPath = "/api/relay/laser-marked/"; // 레이저 마킹 완료 경로
    /// <summary>
    /// Like every relay path here, it starts with RelayRoot and ends with a slash, while the roots
    /// have no trailing slash.
    /// </summary>
    public const string RelayScannedSerialPath = "/api/relay/scanned-serial/"; // 스캔된 시리얼 경로

    // 릴레이 클라이언트 세션을 조회하는 경로입니다.
    public const string RelayClientSessionsPath = "/api/relay/client-sessions/";

    // 프로그램이 켜진 클라이언트가 자신을 등록하는 경로입니다.
    public const string ClientRegisterPath = "/api/client/register/";

    // 클라이언트가 초기 정보를 받는 경로입니다.
    public const string ClientBootstrapPath = "/api/client/bootstrap/";

    // 클라이언트가 운영 설정을 받는 경로입니다.
    public const string ClientSettingsPath = "/api/client/settings/";

    // 사이트에서 사용하는 값 목록을 받는 경로입니다.
    public const string ClientSiteValuesPath = "/api/client/site-values/";

    // 클라이언트가 HID 장치 규칙을 받는 경로입니다.
    public const string ClientHidDeviceRulesPath = "/api/client/hid-device-rules/";

    // 클라이언트가 살아 있음을 알리는 경로입니다.
    public const string ClientHeartbeatPath = "/api/client/heartbeat/";

    // 클라이언트 로그 경로입니다.
    public const string ClientLogsPath = "/api/client/client-logs/";

    // 클라이언트가 업데이트 이력을 저장하거나 조회하는 경로입니다.
    public const string ClientUpdateHistoryPath = "/api/client/update-history/";

    // 클라이언트 환경 설정 경로입니다.
    public const string ClientEnvironmentSettingsPath = "/api/client/environment-settings/";

    // mes 매핑 생성 경로입니다.
    public const string ClientMesMappingGeneratePath = "/api/client/mes-mappings/generate/";

    // mes 매핑 저장 경로입니다.
    public const string ClientMesMappingSavePath = "/api/client/mes-mappings/save/";

    // mes 매핑 삭제 경로입니다.
    public const string ClientMesMappingDeletePath = "/api/client/mes-mappings/delete/";

    // 클라이언트 기능 설정의 루트 경로입니다.
    public const string ClientFeatureSettingsRoot = "/api/client/feature-settings";

    // 라벨 프린터 화면 설정을 동기화하는 경로입니다.
    public const string LabelPrinterFeatureSyncPath = "/api/client/feature-settings/label-printer/";

    // TCP 클라이언트 화면 설정을 동기화하는 경로입니다.
    public const string TcpClientFeatureSyncPath = "/api/client/feature-settings/tcp-client/";

    // MODBUS 클라이언트 화면 설정을 동기화하는 경로입니다.
    public const string ModbusClientFeatureSyncPath = "/api/client/feature-settings/modbus-tcp-client/";

    // 시리얼 화면 설정을 동기화하는 경로입니다.
    public const string SerialFeatureSyncPath = "/api/client/feature-settings/serial/";

    // WebSocket 클라이언트 화면 설정을 동기화하는 경로입니다.
    public const string WebSocketFeatureSyncPath = "/api/client/feature-settings/websocket-client/";

    // 앱 간 호출 라우팅 화면 설정을 동기화하는 경로입니다.
    public const string AppCallRouteFeatureSyncPath = "/api/client/feature-settings/app-call-routes/";

    // 서비스 자동 실행 화면 설정을 동기화하는 경로입니다.
    public const string ServiceAutoStartFeatureSyncPath = "/api/client/feature-settings/service-auto-start/";
}
