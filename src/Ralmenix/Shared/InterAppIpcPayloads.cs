using System.Text.Json;

namespace Ralmenix.Shared
{
    /// <summary>
    /// Ralmenix.Shell -> Ralmenix.Work 종료 요청 페이로드다.
    /// </summary>
    internal sealed record InterAppShutdownRequestPayload(
        string RequestedByAppId,
        string RequestedAtUtc)
    {
        /// <summary>
        /// 현재 시각으로 종료 요청 페이로드를 만든다.
        /// </summary>
        public static InterAppShutdownRequestPayload Create(string requestedByAppId)
        {
            // The stamp comes from KstTime when Create runs, so it marks creation, not delivery.
            return new InterAppShutdownRequestPayload(requestedByAppId, KstTime.NowIsoString());
        }
    }

    /// <summary>
    /// Ralmenix.Work -> Ralmenix.Shell Work bridge 호출 요청 페이로드다.
    /// Work는 일반 web bridge 기본 메서드를 도메인 단위로 빌려 사용하므로 method 이름을 함께 전달한다.
    /// </summary>
    internal sealed record InterAppBridgeCallPayload(
        string SourceAppId,
        string SourceTag,
        string PageAddress,
        string Method,
        string PayloadJson,
        bool IsKnownMethod,
        string RequestedAtUtc)
    {
        /// <summary>
        /// 현재 시각으로 bridge 호출 요청 페이로드를 만든다.
        /// </summary>
        public static InterAppBridgeCallPayload Create(
            string sourceAppId,
            string sourceTag,
            string pageAddress,
            string method,
            string payloadJson,
            bool isKnownMethod)
        {
            // PayloadJson is carried as raw text and is neither parsed nor checked here. Null
            // arguments pass through as null.
            return new InterAppBridgeCallPayload(
                sourceAppId,
                sourceTag,
                pageAddress,
                method,
                payloadJson,
                isKnownMethod,
                KstTime.NowIsoString());
        }
    }

    /// <summary>
    /// Ralmenix.Shell -> Ralmenix.Work Work bridge 응답 페이로드다.
    /// </summary>
    internal sealed record InterAppBridgeResultPayload(
        string Method,
        bool Success,
        string Message,
        string ErrorCode,
        string PayloadJson,
        string RespondedAtUtc)
    {
        /// <summary>
        /// 현재 시각으로 bridge 응답 페이로드를 만든다.
        /// </summary>
        public static InterAppBridgeResultPayload Create(
            string method,
            bool success,
            string message,
            string errorCode,
            string payloadJson)
        {
            // No field is normalized here, so null message, error code or payload reach the
            // receiver as null.
            return new InterAppBridgeResultPayload(
                method,
                success,
                message,
                errorCode,
                payloadJson,
                KstTime.NowIsoString());
        }
    }

    /// <summary>
    /// Ralmenix.Work -> Ralmenix.Shell 공용 콘솔 로그 페이로드다.
    /// Work 창이 닫힌 뒤에도 Shell의 전역 로그 창에서 배포 출력을 이어서 볼 수 있도록 전달한다.
    /// </summary>
    internal sealed record InterAppConsoleLogPayload(
        string SourceAppId,
        string SourceTag,
        string Level,
        string Message,
        string Source,
        int Line,
        string LoggedAtUtc)
    {
        /// <summary>
        /// 현재 시각과 정규화된 로그 정보로 콘솔 로그 페이로드를 만든다.
        /// </summary>
        public static InterAppConsoleLogPayload Create(
            string sourceAppId,
            string sourceTag,
            string level,
            string message,
            string source,
            int line)
        {
            // Level is trimmed and upper-cased with the invariant culture, so " warn " and "Warn"
            // both arrive as "WARN" and match whatever the locale. Null message and source become
            // empty strings. The app id, tag and line number pass through unchanged.
            return new InterAppConsoleLogPayload(
                sourceAppId,
                sourceTag,
                (level ?? string.Empty).Trim().ToUpperInvariant(),
                message ?? string.Empty,
                source ?? string.Empty,
                line,
                KstTime.NowIsoString());
        }
    }

    /// <summary>
    /// 배포 후 HTTP 서버 URL 또는 웹 모드가 바뀌었을 때 실행 중인 앱에 다시 읽도록 알리는 페이로드다.
    /// </summary>
    internal sealed record InterAppEnvironmentReloadedPayload(
        string SourceAppId,
        string Message,
        string SiteServerUrl,
        string WebMode,
        string ReloadedAtUtc)
    {
        /// <summary>
        /// 현재 시각과 정규화된 환경 정보로 다시 읽기 페이로드를 만든다.
        /// </summary>
        public static InterAppEnvironmentReloadedPayload Create(
            string sourceAppId,
            string message,
            string siteServerUrl,
            string webMode)
        {
            // The URL is only trimmed, so its case is kept. The web mode is trimmed and
            // upper-cased, so " dev " arrives as "DEV". A null message becomes empty but is not
            // trimmed. Null URL or mode becomes an empty string, not null.
            return new InterAppEnvironmentReloadedPayload(
                sourceAppId,
                message ?? string.Empty,
                (siteServerUrl ?? string.Empty).Trim(),
                (webMode ?? string.Empty).Trim().ToUpperInvariant(),
                KstTime.NowIsoString());
        }
    }
}
