/*
 * Converts between a timer fenced block and a TimeSpan. TryParse accepts exactly one
 * hours:minutes:seconds line inside the fence, Format writes the block back in that shape, and
 * DisplayText gives the short label.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TalkRemind_WPF.Behaviors;

/// <summary>
/// ```timer 펜스 블록 ↔ 지속시간. 본문은 "HH:MM:SS" 한 줄. 예: "```timer\n00:05:00\n```".
/// </summary>
public static class TimerBlockParser
{
    public const string Lang = "timer";

    /// <summary>
    /// The whole content must be the block. Hours take any number of digits, minutes and seconds
    /// take one or two, and either CRLF or LF line ends are accepted.
    /// </summary>
    private static readonly Regex _fencedRegex = new(
        @"^```timer\r?\n(?<h>\d+):(?<m>\d{1,2}):(?<s>\d{1,2})\r?\n?```\s*$",
        RegexOptions.Compiled);

    public readonly record struct ParseResult(bool IsTimer, TimeSpan Duration)
    {
        public static readonly ParseResult None = new(false, TimeSpan.Zero);
    }

    public static ParseResult TryParse(string? content)
    {
        if (string.IsNullOrEmpty(content)) return ParseResult.None;
        var m = _fencedRegex.Match(content);
        if (!m.Success) return ParseResult.None;
        int Part(string g) => int.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
        // TimeSpan carries over out-of-range parts, so a body of 0:75:00 parses as 1 hour 15
        // minutes.
        return new ParseResult(true, new TimeSpan(Part("h"), Part("m"), Part("s")));
    }

    /// <summary>
    /// Days fold into the hour field, so 25 hours formats as 25:00:00 and 90 minutes as 01:30:00;
    /// fractions of a second are dropped.
    /// </summary>
    public static string Format(TimeSpan duration)
        => $"```{Lang}\n{(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}\n```";

    /// <summary>표시용: 한 시간 이상이면 "1:05:00", 아니면 "05:00".</summary>
    public static string DisplayText(TimeSpan duration)
        => duration.TotalHours >= 1
            ? $"{(int)duration.TotalHours}:{duration.Minutes:00}:{duration.Seconds:00}"
            : $"{duration.Minutes:00}:{duration.Seconds:00}";
}
