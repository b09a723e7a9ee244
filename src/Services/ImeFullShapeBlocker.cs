using System.Runtime.InteropServices;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 전각 문자 차단 — 한글 IME 의 전각/반각 전환(Shift+Space)을 감시해, 전환된 직후
/// 전경 창의 IME 변환 모드에서 전각(FULLSHAPE) 비트를 지워 반각으로 되돌린다.
/// 단축키 헬퍼(외부 프로세스)가 붙어 있는 동안(ExternalActive)에는 헬퍼가 같은 일을 한다.
/// </summary>
public static class ImeFullShapeBlocker
{
    private const int VK_SPACE = 0x20, VK_SHIFT = 0x10;
    private const int WM_IME_CONTROL = 0x0283, IMC_GETCONVERSIONMODE = 1, IMC_SETCONVERSIONMODE = 2;
    private const int IME_CMODE_FULLSHAPE = 0x0008;

    private delegate nint HookProc(int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("imm32.dll")]
    private static extern nint ImmGetDefaultIMEWnd(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    private static HookProc? _proc;   // GC 방지
    private static nint _hook;

    public static bool ExternalActive { get; set; }

    public static void Install()
    {
        // 훅은 메시지 루프가 도는 UI 스레드에 걸어야 콜백을 받는다.
        if (System.Windows.Application.Current?.Dispatcher is { } d && !d.CheckAccess()) { d.Invoke(Install); return; }
        if (_hook != 0) return;
        _proc = Callback;
        _hook = SetWindowsHookEx(ToolService.WH_KEYBOARD_LL, _proc, ToolService.GetModuleHandle(null), 0);
    }

    public static void Uninstall()
    {
        if (System.Windows.Application.Current?.Dispatcher is { } d && !d.CheckAccess()) { d.Invoke(Uninstall); return; }
        if (_hook == 0) return;
        ToolService.UnhookWindowsHookEx(_hook);
        _hook = 0;
    }

    private static nint Callback(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0 && !ExternalActive && (int)wParam is ToolService.WM_KEYDOWN or ToolService.WM_SYSKEYDOWN
            && Marshal.ReadInt32(lParam) == VK_SPACE && (ToolService.GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0)
        {
            var fg = ToolService.GetForegroundWindow();
            // IME 가 전환을 마친 뒤에 모드를 읽어야 하므로 조금 늦춰 훅 밖에서 처리한다.
            _ = Task.Delay(60).ContinueWith(_ => ForceHalfShape(fg));
        }
        return ToolService.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private static void ForceHalfShape(nint hwnd)
    {
        var ime = ImmGetDefaultIMEWnd(hwnd);
        if (ime == 0) return;
        var mode = (int)SendMessage(ime, WM_IME_CONTROL, IMC_GETCONVERSIONMODE, 0);
        if ((mode & IME_CMODE_FULLSHAPE) != 0)
            SendMessage(ime, WM_IME_CONTROL, IMC_SETCONVERSIONMODE, mode & ~IME_CMODE_FULLSHAPE);
    }
}
