namespace Ralmenix.Shared;

// Windows 강제 업데이트의 실패 종류입니다.
internal enum WindowsForceUpdateFailureKind
{
    /// <summary>
    /// The values are set explicitly, so reordering members keeps the numbers. Zero means success.
    /// </summary>
    None = 0, // 실패가 없는 정상 종료입니다.
    ServerUnavailable = 1, // 서버 또는 네트워크 연결이 실패한 상태입니다.
    PolicyCheckFailed = 2, // 정책 확인이 실패한 상태입니다.
}
