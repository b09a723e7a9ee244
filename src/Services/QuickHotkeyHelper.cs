using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Windows;
using TalkRemind_WPF.Views;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 관리자 권한 단축키 헬퍼(예약 작업으로 뜨는 "--hotkey-helper" 프로세스)와 앱이 주고받는 이름 있는 파이프.
/// 헬퍼 모드에서는 창 없이 앱(QuickHotkeyBridge)의 파이프에 붙어, 받은 줄대로 앱과 같은 훅을 켜고 끈다.
/// 관리자 권한으로 떠 있으므로 관리자 권한 창이 앞에 있어도 키를 받는다.
/// </summary>
public static class QuickHotkeyHelper
{
    public const string PipeName = "Devez_QuickHotkey_Pipe";

    private delegate nint HookProc(int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

    private static StreamWriter? _writer;
    private static readonly object _writeLock = new();
    private static HookProc? _proc;   // GC 방지
    private static nint _hook;
    private static int[] _mods = [];
    private static int _trigger;
    private static bool _triggerDown;

    /// <summary>
    /// App.OnStartup 이 "--hotkey-helper" 로 불렸을 때. 파이프는 백그라운드에서 읽고, 훅은 메시지 루프가 도는
    /// UI 스레드에서 건다. BYE, 파이프 끊김, PID 프로세스 종료 중 하나로 끝난다.
    /// </summary>
    public static void Run(Application app)
    {
        var d = app.Dispatcher;
        void Quit() => d.BeginInvoke(() => app.Shutdown());
        // 이 프로세스에는 열 방이 없으므로 터미널 단축키의 번호는 앱에 넘긴다.
        TerminalTabHotkey.Forward = n => Send("TAB " + n);
        _ = Task.Run(async () =>
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(10000);
                _writer = new StreamWriter(pipe) { AutoFlush = true };
                using var reader = new StreamReader(pipe);
                string? line;
                while ((line = await reader.ReadLineAsync()) != null && line != "BYE")
                {
                    var l = line;
                    d.Invoke(() => Apply(l, Quit));
                }
            }
            catch { /* 접속 실패·파이프 끊김 */ }
            Quit();
        });
    }

    private static void Apply(string line, Action quit)
    {
        int sp = line.IndexOf(' ');
        var cmd = sp < 0 ? line : line[..sp];
        var arg = sp < 0 ? "" : line[(sp + 1)..];
        switch (cmd)
        {
            case "CFG":
                // 빠른 채팅 단축키 — 꺼져 있으면 빈 문자열로 온다.
                (_mods, _trigger) = MainWindow.ParseQuickNoteHotkey(arg);
                SetQuickHook(_trigger != 0);
                break;
            case "PID":
                try
                {
                    var p = Process.GetProcessById(int.Parse(arg));
                    _ = p.WaitForExitAsync().ContinueWith(_ => quit());
                }
                catch { quit(); }   // 이미 끝난 프로세스
                break;
            case "ACT":
                if (arg == "1") AppActivationHotkey.Install(() => Send("ACTIVATE"));
                else AppActivationHotkey.Uninstall();
                break;
            case "TT":
                // "enabled|mod1|mod2|keyType|arrowTab" (MainWindow.BuildTerminalCfgLine)
                var f = arg.Split('|');
                if (f.Length >= 5) TerminalTabHotkey.Configure(f[1], f[2], f[3], f[4] == "1", f[0] == "1");
                break;
            case "IME":
                if (arg == "1") ImeFullShapeBlocker.Install();
                else ImeFullShapeBlocker.Uninstall();
                break;
        }
    }

    private static void Send(string msg)
    {
        lock (_writeLock)
        {
            try { _writer?.WriteLine(msg); } catch { }
        }
    }

    private static void SetQuickHook(bool on)
    {
        if (on && _hook == 0)
        {
            _proc = QuickHookCallback;
            _hook = SetWindowsHookEx(ToolService.WH_KEYBOARD_LL, _proc, ToolService.GetModuleHandle(null), 0);
        }
        else if (!on && _hook != 0)
        {
            ToolService.UnhookWindowsHookEx(_hook);
            _hook = 0;
        }
    }

    /// <summary>MainWindow.KeyboardHookCallback 와 같은 판정: 수식키가 눌린 채 트리거 키가 눌리면 TRIGGER 를 보내고 키를 막는다.</summary>
    private static nint QuickHookCallback(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0 && _trigger != 0 && Marshal.ReadInt32(lParam) == _trigger)
        {
            int msg = (int)wParam;
            if (msg is ToolService.WM_KEYUP or ToolService.WM_SYSKEYUP)
                _triggerDown = false;
            else if (msg is ToolService.WM_KEYDOWN or ToolService.WM_SYSKEYDOWN
                     && _mods.All(m => (ToolService.GetAsyncKeyState(m) & 0x8000) != 0))
            {
                // 누르고 있는 동안의 반복 입력은 한 번만 보낸다.
                if (!_triggerDown) { _triggerDown = true; Send("TRIGGER"); }
                return 1; // 원본 키 이벤트 차단
            }
        }
        return ToolService.CallNextHookEx(_hook, nCode, wParam, lParam);
    }
}
