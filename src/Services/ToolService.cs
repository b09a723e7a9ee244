/*
 * Gathers Win32 constants and P/Invoke declarations for window styles, focus, clipboard change
 * notification, low-level keyboard hooks, DWM attributes and monitor lookup. Nothing here holds
 * state: every member is a constant or a direct call into user32, kernel32 or dwmapi, so callers
 * pass window handles as nint and interpret the results themselves.
 */
using System.Runtime.InteropServices;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 창 핸들 단위 Win32 호출 모음 — 메인 창·토스트 창·단축키 훅이 함께 쓴다.
/// MainWindow 조각들은 <c>using static</c> 으로 가져다 쓴다. MainWindow 의 private 구조체/대리자를
/// 인자로 받는 두 호출(GetMonitorInfo, SetWindowsHookEx)만 MainWindow.State 조각에 있다.
/// </summary>
public static class ToolService
{
    /// <summary>
    /// Indexes for GetWindowLongW32 and SetWindowLongW32 that select the style word and the
    /// extended style word.
    /// </summary>
    public const int GWL_STYLE_HINT = -16;
    public const int GWL_EXSTYLE_HINT = -20;
    /// <summary>
    /// A style bit to test or change in the word read through GWL_STYLE_HINT.
    /// </summary>
    public const int WS_CAPTION_HINT = 0x00C00000;
    public const int WS_EX_LAYERED_HINT = 0x00080000;
    /// <summary>
    /// Flag for MonitorFromWindow: a window lying off every monitor maps to the nearest one.
    /// </summary>
    public const int MONITOR_DEFAULTTONEAREST = 2;
    public const int SM_CXPADDEDBORDER = 92;
    public const int VK_HANJA = 0x19;
    /// <summary>
    /// Hook type for a low-level keyboard hook; the four messages below are the wParam values such
    /// a hook receives, the SYS ones while Alt is held or for F10.
    /// </summary>
    public const int WH_KEYBOARD_LL = 13;
    public const int WM_KEYDOWN = 0x0100;
    public const int WM_KEYUP = 0x0101;
    public const int WM_SYSKEYDOWN = 0x0104;
    public const int WM_SYSKEYUP = 0x0105;
    public const int WM_GETMINMAXINFO = 0x0024;
    public const int WM_IME_SETCONTEXT = 0x0281;
    /// <summary>
    /// Sent to a window registered with AddClipboardFormatListener whenever the clipboard contents
    /// change.
    /// </summary>
    public const int WM_CLIPBOARDUPDATE = 0x031D;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool AddClipboardFormatListener(nint hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RemoveClipboardFormatListener(nint hwnd);

    /// <summary>
    /// The 32-bit Long entry points suffice for the style and extended style, which are 32-bit
    /// values.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    public static extern int GetWindowLongW32(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    public static extern int SetWindowLongW32(nint hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll")]
    public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

    [DllImport("user32.dll")]
    public static extern bool BringWindowToTop(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);

    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();

    /// <summary>
    /// Passes the event on to the next hook in the chain; a hook procedure returns its result
    /// unless it swallows the key.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandle(string? lpModuleName);

    /// <summary>
    /// The high bit of the result is set while the key is down.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    public static extern nint DefWindowProc(nint hWnd, int msg, nint wParam, nint lParam);

    /// <summary>
    /// Returns an HRESULT; the value is passed by reference together with its size in bytes.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromWindow(nint hwnd, int dwFlags);
}
