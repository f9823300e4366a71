namespace DalraRa;

/// <summary>
/// Names the help screens. The values follow declaration order, so inserting a member renumbers the
/// ones after it.
/// </summary>
public enum HelpView
{
    // 업데이트 화면입니다.
    Update,
    // 정보 화면입니다.
    About,
    // Zebra 스캐너 화면입니다.
    ScannerZebra
}
