/*
 * Runs one command-line agent per room inside a Windows pseudo console and relays its input and
 * output. TerminalSessionManager keeps one TerminalSession per room id in a locked dictionary.
 * GetOrStart reuses a live session, or drops a dead one, builds a command line from the room's
 * settings, starts it, and only then records the launch. TerminalSession.Start creates two pipes,
 * the pseudo console, an attribute list and the process, then starts a reader thread that decodes
 * UTF-8 and raises Output. Write sends keystrokes to the input pipe; Dispose stops events at once
 * and frees handles on a worker task.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace TalkRemind_WPF.Services.Terminal;

/// <summary>
/// 코딩 에이전트 방마다 Windows 의사 콘솔(ConPTY) 하나에 CLI 프로세스 하나를 띄워 유지한다.
/// 화면(xterm.js)은 TerminalHostView가 맡고, 여기서는 입출력 바이트만 중계한다.
/// </summary>
public sealed class TerminalSessionManager
{
    public static TerminalSessionManager Instance { get; } = new();

    /// <summary>
    /// Keyed by room id, and every read and change goes through _lock; Start runs while the lock is
    /// held, so a lookup for another room waits for a launch in progress.
    /// </summary>
    private readonly Dictionary<string, TerminalSession> _sessions = new();
    private readonly object _lock = new();

    private TerminalSessionManager() { }

    public TerminalSession? Get(string roomId)
    {
        // Returns the stored session even if its process has ended; only GetOrStart checks
        // IsAlive.
        lock (_lock) return _sessions.TryGetValue(roomId, out var s) ? s : null;
    }

    /// <summary>살아 있는 세션이 있으면 그것을, 없으면 방 설정(Claude Code / OpenCode)대로 새로 띄운다.</summary>
    public TerminalSession GetOrStart(string roomId, int cols, int rows)
    {
        lock (_lock)
        {
            if (_sessions.TryGetValue(roomId, out var existing))
            {
                if (existing.IsAlive) return existing;
                // A session whose process has ended is killed and removed before a replacement
                // starts, so a room never keeps two consoles.
                existing.Dispose(kill: true);
                _sessions.Remove(roomId);
            }

            // If BuildCommand or Start throws, the exception leaves GetOrStart with nothing stored
            // for the room and onStarted not run, so nothing about this attempt is recorded.
            var (exe, args, dir, onStarted) = BuildCommand(roomId);
            var session = TerminalSession.Start(roomId, exe, args, dir, cols, rows);
            onStarted();
            _sessions[roomId] = session;
            return session;
        }
    }

    /// <summary>방의 세션을 닫는다. kill이면 프로세스 트리를 강제 종료, 아니면 콘솔만 닫아 CLI가 스스로 끝나게 한다.</summary>
    public void DisposeRoom(string roomId, bool kill)
    {
        TerminalSession? session;
        lock (_lock)
        {
            // The entry is removed under the lock and disposed outside it, so the lock is never
            // held while a process tree is killed; a room with no session is a no-op.
            if (!_sessions.Remove(roomId, out session)) return;
        }
        session.Dispose(kill);
    }

    private static (string exe, string args, string dir, Action onStarted) BuildCommand(string roomId)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Claude Code is checked first, so a room usable for both starts claude.
        if (SettingsService.IsClaudeCodeRoomUsable(roomId))
        {
            var exe = ClaudeCliDetector.ResolvePath()
                      ?? throw new InvalidOperationException("claude CLI가 설치되어 있지 않습니다.");
            var sessionId = SettingsService.LoadClaudeCodeRoomSession(roomId);
            // A room with no stored id gets a new GUID, which onStarted saves only after the
            // process has started.
            if (string.IsNullOrEmpty(sessionId)) sessionId = Guid.NewGuid().ToString();
            // 한 번 띄운 세션은 --resume으로 이어 간다(같은 ID로 --session-id를 다시 주면 CLI가 거부).
            bool resume = SettingsService.Current.ClaudeCodeRoomLaunched.Contains(roomId);
            // The first launch passes --session-id with the id, and later launches pass --resume
            // with the same id.
            var args = (resume ? "--resume " : "--session-id ") + sessionId;
            return (exe, args, SettingsService.LoadClaudeCodeRoomDir(roomId) ?? home, () =>
            {
                // resume is captured when the command is built, so the room joins the launched set
                // only on its first successful start.
                if (!resume) SettingsService.Current.ClaudeCodeRoomLaunched.Add(roomId);
                SettingsService.SaveClaudeCodeRoomSession(roomId, sessionId);
            });
        }
        if (SettingsService.IsOpenCodeRoomUsable(roomId))
        {
            // Looked up by the name opencode, with the user's .opencode\bin folder and the roaming
            // npm folder passed as extra places to search.
            var exe = ClaudeCliDetector.FindExecutable("opencode",
                          Path.Combine(home, ".opencode", "bin"),
                          Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm"))
                      ?? throw new InvalidOperationException("opencode CLI가 설치되어 있지 않습니다.");
            // 두 번째 실행부터는 마지막 대화를 이어 간다.
            var args = SettingsService.IsOpenCodeRoomLaunched(roomId) ? "--continue" : "";
            // On a first launch args is empty, so the command line is just the quoted executable
            // path followed by a space.
            return (exe, args, SettingsService.LoadOpenCodeRoomDir(roomId) ?? home,
                () => SettingsService.MarkOpenCodeRoomLaunched(roomId));
        }
        // Reached when the room is usable for neither CLI.
        throw new InvalidOperationException("이 PC에서 작업 폴더가 설정되지 않은 코딩 에이전트 방입니다.");
    }
}

/// <summary>의사 콘솔 하나와 그 안에서 실행 중인 프로세스 하나.</summary>
public sealed class TerminalSession
{
    /// <summary>
    /// Both handles are zeroed in Dispose and released only by its worker task.
    /// </summary>
    private IntPtr _hpc;
    private IntPtr _attrList;
    private readonly FileStream _input;
    private readonly FileStream _output;
    private readonly Process? _proc;
    private readonly object _writeLock = new();
    /// <summary>
    /// Volatile because the reader thread, the Exited handler and callers all read it; once it is
    /// true, Output and Exited stop firing and Write and Resize return early.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>리더 스레드에서 발생한다 — UI는 직접 디스패처로 넘길 것.</summary>
    public event Action<string>? Output;
    /// <summary>프로세스가 스스로 끝났을 때(Dispose로 닫은 경우 제외).</summary>
    public event Action? Exited;

    /// <summary>
    /// A null _proc means the process had already ended before it could be opened, so that session
    /// is never alive.
    /// </summary>
    public bool IsAlive => !_disposed && _proc is { HasExited: false };

    private TerminalSession(IntPtr hpc, IntPtr attrList, FileStream input, FileStream output, Process? proc)
    {
        _hpc = hpc;
        _attrList = attrList;
        _input = input;
        _output = output;
        _proc = proc;
    }

    internal static TerminalSession Start(string roomId, string exe, string args, string workingDir, int cols, int rows)
    {
        // Input pipe: this side writes inWrite and the console reads inRead. Output pipe: the
        // console writes outWrite and this side reads outRead.
        if (!CreatePipe(out var inRead, out var inWrite, IntPtr.Zero, 0) ||
            !CreatePipe(out var outRead, out var outWrite, IntPtr.Zero, 0))
            throw new InvalidOperationException("파이프를 만들 수 없습니다.");

        // The size is raised to at least 2 columns by 1 row, the same minimum Resize enforces; a
        // nonzero hr is a failed HRESULT.
        int hr = CreatePseudoConsole(new Coord((short)Math.Max(cols, 2), (short)Math.Max(rows, 1)), inRead, outWrite, 0, out var hpc);
        // 의사 콘솔이 복제해 가졌으므로 이쪽 끝은 바로 닫는다.
        inRead.Dispose();
        // Closing this side's copy of the output write end lets the reader see end of stream once
        // the console closes; otherwise Read would never return 0.
        outWrite.Dispose();
        if (hr != 0)
        {
            inWrite.Dispose(); outRead.Dispose();
            throw new InvalidOperationException($"의사 콘솔을 만들 수 없습니다 (0x{hr:X8}).");
        }

        IntPtr size = IntPtr.Zero;
        // Called with a null list only to learn the buffer size for one attribute, so its false
        // return is expected here.
        InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
        var attrList = Marshal.AllocHGlobal(size);
        // The single attribute carries the pseudo console handle itself, so its size is
        // IntPtr.Size; on failure everything created so far is released before throwing.
        if (!InitializeProcThreadAttributeList(attrList, 1, 0, ref size) ||
            !UpdateProcThreadAttribute(attrList, 0, (IntPtr)PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE, hpc, (IntPtr)IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
        {
            Marshal.FreeHGlobal(attrList);
            ClosePseudoConsole(hpc);
            inWrite.Dispose(); outRead.Dispose();
            throw new InvalidOperationException("프로세스 속성을 설정할 수 없습니다.");
        }

        var si = new StartupInfoEx();
        // cb must be the size of the extended struct, because EXTENDED_STARTUPINFO_PRESENT tells
        // CreateProcessW to read lpAttributeList after it.
        si.StartupInfo.cb = Marshal.SizeOf<StartupInfoEx>();
        si.lpAttributeList = attrList;

        // .cmd/.bat(npm 셔임)은 cmd.exe를 거쳐 실행한다.
        var ext = Path.GetExtension(exe).ToLowerInvariant();
        // Example: C:\tools\opencode.cmd with --continue becomes cmd.exe /d /c
        // ""C:\tools\opencode.cmd" --continue"; cmd strips only the outer quotes, so the quoted
        // path survives, and /d skips AutoRun commands.
        var cmdLine = ext is ".cmd" or ".bat"
            ? $"cmd.exe /d /c \"\"{exe}\" {args}\""
            : $"\"{exe}\" {args}";
        // A missing working folder falls back to the user profile instead of making CreateProcessW
        // fail.
        var dir = Directory.Exists(workingDir) ? workingDir : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // The command line is passed as a writable StringBuilder because CreateProcessW may modify
        // it; no handles are inherited, since the child reaches the console through the attribute
        // list.
        if (!CreateProcessW(null, new StringBuilder(cmdLine), IntPtr.Zero, IntPtr.Zero, false,
                EXTENDED_STARTUPINFO_PRESENT, IntPtr.Zero, dir, ref si, out var pi))
        {
            // Read right after the failed call, before the cleanup calls can overwrite the last
            // error.
            var err = Marshal.GetLastWin32Error();
            DeleteProcThreadAttributeList(attrList);
            Marshal.FreeHGlobal(attrList);
            ClosePseudoConsole(hpc);
            inWrite.Dispose(); outRead.Dispose();
            throw new InvalidOperationException($"프로세스를 시작할 수 없습니다: {exe} (오류 {err})");
        }
        CloseHandle(pi.hThread);

        Process? proc = null;
        // Opening the process by id gives Exited events and Kill; ArgumentException means the id
        // no longer names a running process.
        try { proc = Process.GetProcessById(pi.dwProcessId); proc.EnableRaisingEvents = true; }
        catch (ArgumentException) { } // 이미 끝난 프로세스 — IsAlive가 false가 된다
        CloseHandle(pi.hProcess);

        // The FileStreams take over the two pipe handles, so disposing them closes the pipes.
        var session = new TerminalSession(hpc, attrList,
            new FileStream(inWrite, FileAccess.Write), new FileStream(outRead, FileAccess.Read), proc);
        if (proc != null)
            proc.Exited += (_, _) => { if (!session._disposed) session.Exited?.Invoke(); };
        // A background thread does not keep the application running; the loop ends when Read
        // returns 0 or throws.
        new Thread(session.ReadLoop) { IsBackground = true, Name = "conpty-" + roomId }.Start();
        return session;
    }

    private void ReadLoop()
    {
        var decoder = new UTF8Encoding(false).GetDecoder();
        var buf = new byte[8192];
        // Leaves room for one char per byte plus a few for bytes carried over from the previous
        // read.
        var chars = new char[8192 + 4];
        // Any read error, such as the pipe closing during Dispose, ends the loop silently.
        try
        {
            int n;
            while ((n = _output.Read(buf, 0, buf.Length)) > 0)
            {
                // 다중 바이트 문자가 읽기 경계에서 잘려도 Decoder가 다음 조각과 이어 붙인다.
                int c = decoder.GetChars(buf, 0, n, chars, 0);
                // c is 0 when a read ended in the middle of a character; Output runs on this
                // reader thread, and text arriving after Dispose is dropped.
                if (c > 0 && !_disposed) Output?.Invoke(new string(chars, 0, c));
            }
        }
        catch (Exception) { }
    }

    /// <summary>키 입력(xterm.js onData)을 그대로 콘솔 입력으로 보낸다.</summary>
    public void Write(string data)
    {
        if (_disposed) return;
        // Encoded as UTF-8 to match the decoding on the output side; after Dispose, or when the
        // pipe write fails, the input is dropped.
        var bytes = Encoding.UTF8.GetBytes(data);
        try
        {
            // The lock keeps two concurrent writes from interleaving their bytes, and Flush sends
            // each keystroke at once.
            lock (_writeLock)
            {
                _input.Write(bytes, 0, bytes.Length);
                _input.Flush();
            }
        }
        catch (Exception) { }
    }

    public void Resize(int cols, int rows)
    {
        // Sizes below 2 columns by 1 row are ignored, matching the minimum used in Start.
        if (_disposed || cols < 2 || rows < 1) return;
        ResizePseudoConsole(_hpc, new Coord((short)cols, (short)rows));
    }

    public void Dispose(bool kill)
    {
        // A second call does nothing; _disposed is set first, so Output and Exited stop before any
        // handle closes.
        if (_disposed) return;
        _disposed = true;
        if (kill)
        {
            // The whole tree is killed so that children also end, such as the CLI started under
            // cmd.exe for .cmd files.
            try { if (_proc is { HasExited: false }) _proc.Kill(entireProcessTree: true); }
            catch (Exception) { }
        }
        // The handles are copied for the worker task and the fields zeroed, so each handle is
        // freed exactly once and never used afterwards.
        var hpc = _hpc;
        var attrList = _attrList;
        _hpc = IntPtr.Zero;
        _attrList = IntPtr.Zero;
        // ClosePseudoConsole은 남은 출력을 다 읽을 때까지 막힐 수 있어 UI 스레드 밖에서 닫는다.
        Task.Run(() =>
        {
            // The order matters: the input pipe closes first, the console closes while the reader
            // can still drain its last output, then the output pipe closes, which ends ReadLoop,
            // and the attribute list is freed last.
            try { _input.Dispose(); } catch (Exception) { }
            try { ClosePseudoConsole(hpc); } catch (Exception) { }
            try { _output.Dispose(); } catch (Exception) { }
            try { DeleteProcThreadAttributeList(attrList); Marshal.FreeHGlobal(attrList); } catch (Exception) { }
            try { _proc?.Dispose(); } catch (Exception) { }
        });
    }

    // ── Win32 ConPTY ──

    private const int PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x00020016;
    private const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;

    [StructLayout(LayoutKind.Sequential)]
    private struct Coord
    {
        /// <summary>
        /// X is columns and Y is rows, as passed from Start and Resize.
        /// </summary>
        public short X, Y;
        public Coord(short x, short y) { X = x; Y = y; }
    }

    /// <summary>
    /// Field order and sizes must match the native STARTUPINFOW, since cb is computed from this
    /// layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx
    {
        /// <summary>
        /// The base struct comes first and the attribute list pointer follows it, as CreateProcessW
        /// expects when the extended flag is set.
        /// </summary>
        public StartupInfo StartupInfo;
        public IntPtr lpAttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle hReadPipe, out SafeFileHandle hWritePipe, IntPtr lpPipeAttributes, int nSize);

    /// <summary>
    /// Returns an HRESULT, which is 0 on success.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(Coord size, SafeFileHandle hInput, SafeFileHandle hOutput, uint dwFlags, out IntPtr phPC);

    [DllImport("kernel32.dll")]
    private static extern int ResizePseudoConsole(IntPtr hPC, Coord size);

    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(IntPtr hPC);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(IntPtr lpAttributeList, int dwAttributeCount, int dwFlags, ref IntPtr lpSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr lpAttributeList, uint dwFlags, IntPtr attribute, IntPtr lpValue, IntPtr cbSize, IntPtr lpPreviousValue, IntPtr lpReturnSize);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(IntPtr lpAttributeList);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessW(string? lpApplicationName, StringBuilder lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
        bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref StartupInfoEx lpStartupInfo, out ProcessInformation lpProcessInformation);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr hObject);
}
