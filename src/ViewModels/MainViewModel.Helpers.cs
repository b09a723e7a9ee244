/*
 * Two helpers for the main view model: one merges comma-separated tokens into an ordered list
 * without duplicates, the other formats timestamps as UTC text.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalkRemind_WPF.Behaviors;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.ViewModels;

public partial class MainViewModel : ObservableObject, IRoomVm
{
    // CSV 문자열(예: ["a","b"])의 항목을 순서를 유지하며 중복 없이 수집
    private static void AddCsvTokens(string csv, HashSet<string> seen, List<string> ordered)
    {
        if (string.IsNullOrWhiteSpace(csv)) return;

        foreach (var token in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Brackets and quotes are stripped from both ends, so ["a" becomes a.
            var value = token.Trim('[', ']', '"').Trim();
            // seen.Add returns false for repeats, so only first occurrences are kept.
            if (value.Length > 0 && seen.Add(value))
                ordered.Add(value);
        }
    }

    // DB 타임스탬프 형식(UTC, 마이크로초 정밀도)
    internal static string ToDbTimestamp(DateTimeOffset t)
    {
        // Converting to UTC first makes the literal +00:00 offset true.
        return t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'+00:00'", CultureInfo.InvariantCulture);
    }
}
