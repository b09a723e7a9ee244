using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Services;

/// <summary>
/// Test double for the tracker settings of src/Services/SettingsService.cs (which touches WPF and cannot be
/// linked here): kept in memory, the members RedmineTrackerService calls.
/// </summary>
public static partial class SettingsService
{
    private static string _redmineUrl = "", _redmineKey = "";
    private static int _redminePolling = 5, _redmineSelected;
    private static bool _redmineToast = true;
    private static List<TrackedIssue> _redmineIssues = new();

    public static string LoadRedmineBaseUrl() => _redmineUrl;
    public static string LoadRedmineApiKey() => _redmineKey;
    public static int LoadRedminePollingMinutes() => _redminePolling;
    public static bool LoadRedmineToastEnabled() => _redmineToast;
    public static int LoadRedmineSelectedIssueId() => _redmineSelected;
    public static List<TrackedIssue> LoadRedmineTrackedIssues() => _redmineIssues;
    public static void SaveRedmineConfig(string url, string key, int minutes, bool toast)
        => (_redmineUrl, _redmineKey, _redminePolling, _redmineToast) = (url, key, minutes, toast);
    public static void SaveRedmineSelectedIssueId(int id) => _redmineSelected = id;
    public static void SaveRedmineTrackedIssues(IEnumerable<TrackedIssue> issues, bool touch = true) => _redmineIssues = issues.ToList();
}
