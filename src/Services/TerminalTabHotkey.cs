using System.Runtime.InteropServices;
using System.Windows;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 터미널 단축키 — MOD1(+MOD2)+키 N 으로 열린 탭 중 N번째 터미널(코딩 에이전트) 방을 연다.
/// 키 종류 "F" 는 F1–F9, 그 밖에는 숫자 1–9. 단축키 헬퍼가 붙어 있는 동안(ExternalActive)에는 헬퍼가 처리한다.
/// </summary>
public static class TerminalTabHotkey
{
    private delegate nint HookProc(int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

    private static HookProc? _proc;   // GC 방지
    private static nint _hook;
    private static int[] _mods = [];
    private static bool _functionKeys = true;

    public static bool ExternalActive { get; set; }

    /// <summary>헬퍼 프로세스에서는 방을 열 앱이 없으므로, 눌린 번호를 파이프로 앱에 넘긴다(QuickHotkeyHelper).</summary>
    public static Action<int>? Forward { get; set; }

    /// <summary>
    /// arrowTabEnabled(터미널 창↔선택 목록 화살표/Tab 이동)는 터미널 화면 안의 키 처리라 이 훅과는 무관하다.
    /// </summary>
    public static void Configure(string mod1, string mod2, string keyType, bool arrowTabEnabled, bool enabled)
    {
        if (Application.Current?.Dispatcher is { } d && !d.CheckAccess())
        { d.Invoke(() => Configure(mod1, mod2, keyType, arrowTabEnabled, enabled)); return; }
        _mods = new[] { mod1, mod2 }.Select(ModVk).Where(v => v != 0).ToArray();
        _functionKeys = string.Equals(keyType, "F", StringComparison.OrdinalIgnoreCase);
        // 수식키가 하나도 없으면 F1/1 키만으로 발화하므로 켜지 않는다.
        if (enabled && _mods.Length > 0)
        {
            if (_hook != 0) return;
            _proc = Callback;
            _hook = SetWindowsHookEx(ToolService.WH_KEYBOARD_LL, _proc, ToolService.GetModuleHandle(null), 0);
        }
        else if (_hook != 0)
        {
            ToolService.UnhookWindowsHookEx(_hook);
            _hook = 0;
        }
    }

    private static int ModVk(string name) => name.Trim().ToUpperInvariant() switch
    {
        "HANJA" => ToolService.VK_HANJA,
        "CTRL" => 17,
        "ALT" => 18,
        "SHIFT" => 16,
        "WIN" => 91,
        _ => 0,
    };

    private static nint Callback(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0 && !ExternalActive && (int)wParam is ToolService.WM_KEYDOWN or ToolService.WM_SYSKEYDOWN)
        {
            int vk = Marshal.ReadInt32(lParam);
            int n = _functionKeys ? vk - 0x70 + 1 : vk - '0';   // F1=0x70, '1'=0x31
            if (n is >= 1 and <= 9 && _mods.All(m => (ToolService.GetAsyncKeyState(m) & 0x8000) != 0))
            {
                if (Forward != null) Forward(n);
                else Application.Current?.Dispatcher.BeginInvoke(() => _ = OpenTerminalTabAsync(n));
                return 1; // 원본 키 차단
            }
        }
        return ToolService.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    public static async Task OpenTerminalTabAsync(int n)
    {
        if (Application.Current is not App { MainVm: { } vm } app) return;
        var rooms = vm.OpenThreadTabs.Where(r => SettingsService.IsCodingAgentRoomUsable(r.Id)).ToList();
        if (n > rooms.Count) return;
        if (app.MainWindow is { } w)
        {
            w.Show();
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
            w.Activate();
        }
        await vm.ActivateRoomTabAsync(rooms[n - 1]);
    }
}
