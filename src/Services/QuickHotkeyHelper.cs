namespace TalkRemind_WPF.Services;

/// <summary>
/// 관리자 권한 단축키 헬퍼(예약 작업으로 뜨는 "--hotkey-helper" 프로세스)와 앱이 주고받는 이름 있는 파이프.
/// </summary>
public static class QuickHotkeyHelper
{
    public const string PipeName = "Devez_QuickHotkey_Pipe";
}
