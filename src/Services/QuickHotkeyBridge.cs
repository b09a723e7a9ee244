/*
 * Runs a named-pipe server for a hotkey helper process that is launched through a per-user
 * scheduled task at the highest run level. The helper connects, receives the current settings, and
 * sends TRIGGER, ACTIVATE or TAB n lines, which are raised as events on a pool thread. Update
 * methods store each setting and forward it, so a reconnecting helper gets the latest values.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TalkRemind_WPF.Services;

public sealed class QuickHotkeyBridge : IDisposable
{
    public event Action? Triggered;
    public event Action? Activated;
    /// <summary>헬퍼가 받은 터미널 단축키의 번호(TAB n).</summary>
    public event Action<int>? TerminalTab;
    public event Action? Connected;
    public event Action? Disconnected;

    private NamedPipeServerStream? _server;
    private StreamWriter? _writer;
    private CancellationTokenSource? _cts;
    private string _hotkey = "";
    private bool _activationEnabled;
    private string _terminalCfg = "0||||0";
    private bool _imeBlock;
    private volatile bool _connected;

    public bool IsConnected => _connected;

    /// schtasks 쿼리가 느려 등록 여부는 프로세스당 1회 캐시
    private static bool? _taskRegisteredCache;
    private static string TaskName
    {
        get
        {
            try
            {
                // A backslash in the account name becomes an underscore, giving one task per
                // Windows user; the fixed name is used if the identity lookup throws.
                return "Devez_QuickHotkey_" + WindowsIdentity.GetCurrent().Name.Replace('\\', '_');
            }
            catch
            {
                return "Devez_QuickHotkey";
            }
        }
    }

    public static bool IsTaskRegistered()
    {
        if (_taskRegisteredCache.HasValue) return _taskRegisteredCache.Value;
        // A zero exit code from the query counts as registered. Any other code, including -1 from
        // a failed launch, is cached as false until RegisterTask or UnregisterTask changes it.
        var result = RunSchtasks($"/query /tn \"{TaskName}\"", elevated: false, out _) == 0;
        _taskRegisteredCache = result;
        return result;
    }

    /// /rl highest로 등록(헬퍼를 관리자 권한으로 기동)
    public static bool RegisterTask()
    {
        var myExe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Devez.exe");
        // The task runs this same executable with --hotkey-helper, /f replaces any task with the
        // same name, and Start launches it on demand with /run.
        var rc = RunSchtasks(
            $"/create /tn \"{TaskName}\" /tr \"\\\"{myExe}\\\" --hotkey-helper\" " +
            "/sc once /st 00:00 /rl highest /f",
            elevated: true, out _);
        var ok = rc == 0;
        if (ok) _taskRegisteredCache = true;
        return ok;
    }

    public static void UnregisterTask()
    {
        RunSchtasks($"/delete /tn \"{TaskName}\" /f", elevated: true, out _);
        _taskRegisteredCache = false;
    }

    /// 파이프 서버 먼저 띄운 뒤 스케줄 태스크로 헬퍼 기동(헬퍼는 파이프에 접속)
    public bool Start(string hotkey, bool activationEnabled, string terminalCfg, bool imeBlock)
    {
        // Returns false without starting anything when no task is registered.
        if (!IsTaskRegistered()) return false;
        _hotkey = hotkey;
        _activationEnabled = activationEnabled;
        _terminalCfg = terminalCfg;
        _imeBlock = imeBlock;
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => ServerLoopAsync(_cts.Token));
        _ = Task.Run(() => RunSchtasks($"/run /tn \"{TaskName}\"", elevated: false, out _));
        return true;
    }

    public void UpdateHotkey(string hotkey)
    {
        _hotkey = hotkey;
        // TrySend does nothing while no helper is connected; the stored value is sent on the next
        // connection instead.
        TrySend("CFG " + hotkey);
    }

    public void UpdateActivation(bool enabled)
    {
        _activationEnabled = enabled;
        TrySend("ACT " + (enabled ? "1" : "0"));
    }

    public void UpdateTerminal(string cfg)
    {
        _terminalCfg = cfg;
        TrySend("TT " + cfg);
    }

    public void UpdateImeBlock(bool enabled)
    {
        _imeBlock = enabled;
        TrySend("IME " + (enabled ? "1" : "0"));
    }

    public void Stop()
    {
        try { TrySend("BYE"); } catch { }
        // Cancellation ends a pending WaitForConnectionAsync or ReadLineAsync with
        // OperationCanceledException, which breaks the server loop.
        _cts?.Cancel();
        _ = Task.Run(() => RunSchtasks($"/end /tn \"{TaskName}\"", elevated: false, out _));
        CleanupPipe();
    }

    private async Task ServerLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Each pass disposes the previous pipe and creates a fresh single-instance server,
                // so only one helper is connected at a time.
                CleanupPipe();
                // 파이프 DACL — 현재 사용자만 허용
                var sid = WindowsIdentity.GetCurrent().User!;
                var pipeSec = new PipeSecurity();
                pipeSec.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
                _server = NamedPipeServerStreamAcl.Create(
                    QuickHotkeyHelper.PipeName,
                    PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                    0, 0, pipeSec);
                await _server.WaitForConnectionAsync(ct);
                var reader = new StreamReader(_server);
                _writer = new StreamWriter(_server) { AutoFlush = true };
                // The full current state is pushed on every connection in this order, and PID
                // gives the helper this process's id.
                _writer.WriteLine("CFG " + _hotkey);
                _writer.WriteLine("PID " + Environment.ProcessId);
                _writer.WriteLine("ACT " + (_activationEnabled ? "1" : "0"));
                _writer.WriteLine("TT " + _terminalCfg);
                _writer.WriteLine("IME " + (_imeBlock ? "1" : "0"));
                _connected = true;
                Connected?.Invoke();

                string? line;
                // A null line means the helper closed its end; lines other than TRIGGER,
                // ACTIVATE and TAB n are ignored.
                while (!ct.IsCancellationRequested && (line = await reader.ReadLineAsync(ct)) != null)
                {
                    if (line == "TRIGGER") Triggered?.Invoke();
                    else if (line == "ACTIVATE") Activated?.Invoke();
                    else if (line.StartsWith("TAB ") && int.TryParse(line[4..], out var n)) TerminalTab?.Invoke(n);
                }
            }
            catch (OperationCanceledException) { break; }
            catch { /* 헬퍼 비정상 종료 — 재대기 */ }
            finally
            {
                // Disconnected fires only if Connected fired during this pass.
                if (_connected) { _connected = false; Disconnected?.Invoke(); }
            }

            if (!ct.IsCancellationRequested)
            {
                // Waits one second before listening again; cancellation during the wait exits the
                // loop.
                try { await Task.Delay(1000, ct); }
                catch { break; }
            }
        }
        CleanupPipe();
    }

    private void TrySend(string msg)
    {
        try { _writer?.WriteLine(msg); } catch { }
    }

    private void CleanupPipe()
    {
        try
        {
            // Clearing _writer turns later TrySend calls into no-ops instead of writes to a
            // disposed stream.
            _writer = null;
            _server?.Dispose();
            _server = null;
        }
        catch { }
    }

    public void Dispose() => Stop();

    private static int RunSchtasks(string args, bool elevated, out string output)
    {
        output = "";
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "schtasks.exe",
                Arguments = args,
                CreateNoWindow = true,
            };
            // Elevated runs need shell execute with the runas verb, which asks the user for
            // consent and cannot redirect output, so output stays empty for them.
            if (elevated)
            {
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
            }
            else
            {
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
            }
            using var p = Process.Start(psi);
            if (p == null) return -1;
            // Output is read to its end before waiting, so the child cannot block on a full pipe
            // buffer.
            if (!elevated) output = p.StandardOutput.ReadToEnd();
            // If the wait times out, reading ExitCode throws, and the catch returns -1.
            p.WaitForExit(elevated ? 60000 : 10000);
            return p.ExitCode;
        }
        catch
        {
            return -1;
        }
    }
}
