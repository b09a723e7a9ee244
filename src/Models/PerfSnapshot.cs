/*
 * Init-only record of CPU percentage and memory figures, stamped with local capture time.
 */
using System;

namespace TalkRemind_WPF.Models;

public class PerfSnapshot
{
    public float CpuPercent { get; init; }
    public float MemoryUsedMb { get; init; }
    public float MemoryTotalMb { get; init; }
    public DateTime CapturedAt { get; init; } = DateTime.Now;
}
