using System;
using System.Runtime.InteropServices;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 전역 저수준 키보드 훅 — Shift를 두 번 연속 눌렀다 떼면(Shift→Shift)
/// 앱을 띄움/활성화 시킨다. 그 사이 다른 키가 한 번이라도 끼면(Shift→K→Shift 등) 무시.
/// </summary>
public static class AppActivationHotkey
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYUP = 0x0105;

    /// <summary>
    /// Either Shift counts, so Left then Right also completes the pair.
    /// </summary>
    private static readonly int[] ShiftVks = { 0xA0 /*LSHIFT*/, 0xA1 /*RSHIFT*/ };
    // 첫 Shift↑ ~ 둘째 Shift↑ 사이 허용 간격(ms)
    private const int DoubleTabMaxMs = 400;

    private delegate nint HookProc(int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    private static extern nint GetModuleHandle(string? lpModuleName);

    private static HookProc? _proc;
    private static nint _hook = nint.Zero;
    private static Action? _onActivate;
    private static long _firstUpTick;
    private static bool _hasFirstUp;
    private static bool _otherKeyDown;

    /// <summary>true인 동안 Shift→Shift 키 관찰 훅이 이벤트 처리 자체를 건너뛴다.</summary>
    public static volatile bool ExternalActive = false;

    public static void Install(Action onActivate)
    {
        // Install works only once. A second call is ignored, including its onActivate.
        if (_hook != nint.Zero) return;
        _onActivate = onActivate;
        // 대리자를 필드에 보관해 GC 방지
        _proc = Callback;
        // Thread id 0 hooks all threads on the desktop. The callback runs on the installing
        // thread, which must pump messages.
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
        ResetState();
    }

    public static void Uninstall()
    {
        if (_hook == nint.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = nint.Zero;
        // The delegate is released only after unhooking, so the hook never calls a collected
        // delegate.
        _proc = null;
        _onActivate = null;
    }

    private static void ResetState()
    {
        _hasFirstUp = false;
        _otherKeyDown = false;
    }

    private static nint Callback(int nCode, nint wParam, nint lParam)
    {
        // 입력은 막지 않고 항상 다음 훅으로 넘김
        if (nCode >= 0 && !ExternalActive)
        {
            // vkCode is the first field of KBDLLHOOKSTRUCT.
            int vk = Marshal.ReadInt32(lParam);
            bool isDown = (int)wParam is WM_KEYDOWN or WM_SYSKEYDOWN;
            bool isUp = (int)wParam is WM_KEYUP or WM_SYSKEYUP;
            bool isShift = Array.IndexOf(ShiftVks, vk) >= 0;

            if (isDown)
            {
                // Shift key-downs, including autorepeat while held, never break the pair.
                if (!isShift) _otherKeyDown = true; // 한 번이라도 끼면 무효
            }
            else if (isUp && isShift)
            {
                long now = Environment.TickCount64;
                if (!_hasFirstUp)
                {
                    _hasFirstUp = true;
                    _firstUpTick = now;
                    // The flag is cleared at the first release, so a key pressed while Shift was
                    // held before it does not spoil the pair.
                    _otherKeyDown = false;
                }
                else if (!_otherKeyDown && now - _firstUpTick <= DoubleTabMaxMs)
                {
                    // Shift→Shift 완성 → 실행
                    ResetState();
                    // Exceptions are swallowed so the callback always reaches CallNextHookEx.
                    try { _onActivate?.Invoke(); } catch { }
                }
                else
                {
                    // 창 초과 또는 사이에 다른 키 — 새 키↑부터 창 재시작
                    _firstUpTick = now;
                    _otherKeyDown = false;
                }
            }
        }
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }
}
