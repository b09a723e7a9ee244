/*
 * Declares the exception and the immutable result records for schedule parsing. Dates and times
 * are carried as strings; Dates and Repeat may be null.
 */
using System;
using System.Text.Json;
using TalkRemind_WPF;

namespace TalkRemind_WPF.Services
{
    public sealed class ScheduleParseException : Exception
    {
        public ScheduleParseException(string msg)
            : base(msg) { }
    }

    /// <summary>
    /// Records compare by value, but the array members compare by reference.
    /// </summary>
    public sealed record ScheduleParseResult(
        string              Title,
        string              Date,
        string[]?           Dates,
        string              Time,
        bool                HasTime,
        int                 DurationMinutes,
        ScheduleRepeatInfo? Repeat,
        string              Confidence);

    public sealed record ScheduleRepeatInfo(
        string Type,
        int[]? Days,
        int?   DayOfMonth);
}
