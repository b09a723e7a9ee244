/*
 * Samples whole-system CPU and memory once a second on a timer thread. Start takes a baseline CPU
 * reading into _lastCpu. Each tick reads the counters again and turns the difference from the
 * previous reading into a busy percentage, while memory is read fresh each time. Start does
 * nothing while already running, and Stop disposes the timer, so a later Start begins with a new
 * baseline.
 */
using System.IO;
using System.Runtime.InteropServices;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 시스템 전체 CPU 사용률과 메모리(사용/전체, MB)를 1초마다 측정해 SnapshotUpdated 로 알린다.
/// Windows 는 GetSystemTimes/GlobalMemoryStatusEx, 그 밖(Linux)은 /proc/stat·/proc/meminfo 를 읽는다.
/// 이벤트는 타이머 스레드에서 발생한다(구독자가 UI 스레드로 넘긴다).
/// </summary>
public class PerfMonitorService
{
    private const int IntervalMs = 1000;
    private Timer? _timer;
    /// <summary>
    /// Cumulative idle and total counters from the previous reading; only the difference between
    /// two readings means anything.
    /// </summary>
    private (ulong idle, ulong total) _lastCpu;

    public event Action<PerfSnapshot>? SnapshotUpdated;

    public void Start()
    {
        if (_timer != null) return;
        _lastCpu = ReadCpuTimes();
        _timer = new Timer(_ => Tick(), null, IntervalMs, IntervalMs);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private void Tick()
    {
        try
        {
            var cpu = ReadCpuTimes();
            // Example: if total grew by 400 and idle by 300 since the last tick, busy time is 100
            // and CPU is 100 × 100 / 400 = 25%.
            ulong idle = cpu.idle - _lastCpu.idle, total = cpu.total - _lastCpu.total;
            _lastCpu = cpu;
            // 유휴가 아닌 시간의 비율. 두 측정 사이 시간이 0이면 0%.
            float cpuPct = total == 0 ? 0 : (float)(100.0 * (total - idle) / total);
            var (usedMb, totalMb) = ReadMemoryMb();
            SnapshotUpdated?.Invoke(new PerfSnapshot
            {
                CpuPercent = Math.Clamp(cpuPct, 0, 100),
                MemoryUsedMb = usedMb,
                MemoryTotalMb = totalMb,
            });
        }
        catch { /* 측정 실패한 주기는 건너뛴다 */ }
    }

    private static (ulong idle, ulong total) ReadCpuTimes()
    {
        if (OperatingSystem.IsWindows())
        {
            // kernel 시간에는 idle 이 포함돼 있다.
            GetSystemTimes(out var idle, out var kernel, out var user);
            // The counters are cumulative since system start, so a single reading is only useful
            // as one end of a difference.
            return (idle, kernel + user);
        }
        // "cpu  user nice system idle iowait irq softirq steal ..."
        var parts = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The eight counters after the cpu label are summed into total, and idle plus iowait
        // (positions 3 and 4) count as not busy.
        var v = parts.Skip(1).Take(8).Select(ulong.Parse).ToArray();
        return (v[3] + v[4], v.Aggregate(0UL, (a, b) => a + b));
    }

    private static (float usedMb, float totalMb) ReadMemoryMb()
    {
        if (OperatingSystem.IsWindows())
        {
            // GlobalMemoryStatusEx requires dwLength to hold the struct size before the call.
            var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            GlobalMemoryStatusEx(ref m);
            // Used memory is total physical minus available, and bytes divided by 1048576 give MB.
            return ((m.ullTotalPhys - m.ullAvailPhys) / 1048576f, m.ullTotalPhys / 1048576f);
        }
        var kb = File.ReadLines("/proc/meminfo")
            .Select(l => l.Split(':'))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => ulong.Parse(p[1].Trim().Split(' ')[0]));
        // The meminfo values are in kB, so dividing by 1024 gives MB; used memory is MemTotal
        // minus MemAvailable.
        return ((kb["MemTotal"] - kb["MemAvailable"]) / 1024f, kb["MemTotal"] / 1024f);
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);

    /// <summary>
    /// Field order and types must match the native structure, since it is marshalled by sequential
    /// layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
}
