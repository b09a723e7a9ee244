/*
 * Keeps a user-chosen list of Redmine issues under watch by polling each one on a DispatcherTimer
 * and flagging status changes and newly appeared child or related issues. Configuration and the
 * tracked list are read from and written through SettingsService. Network calls go through one
 * RedmineApiClient, which must be configured by LoadFromSettings, StartIfConfiguredAsync or
 * ApplyConfigAsync before polling or most lookups do anything. Each poll compares fresh data with
 * the last-seen values stored on each TrackedIssue, records unseen ids and raises ToastRequested
 * with either one change or a summary. Unseen state is cleared for one issue by AcknowledgeIssue
 * or for all issues by MarkAllSeen.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Services;

public partial class RedmineTrackerService : ObservableObject
{
    private readonly RedmineApiClient _api = new();
    private readonly DispatcherTimer _timer = new();
    /// <summary>
    /// Guards PollNowAsync against overlapping runs, so a timer tick that arrives while an earlier
    /// poll is still awaiting the network returns at once.
    /// </summary>
    private bool _polling;
    public int SelectedIssueId { get; private set; }
    public int CurrentUserId { get; private set; }
    /// <summary>읽지 않은(강조 표시 중) 일감 존재 여부 — 트레이 뱃지용.</summary>
    public Visibility UnseenBadgeVisibility => HasUnseen ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>확인하지 않은 갱신(하위·연결 일감) 총 건수.</summary>
    public int UnseenCount => Issues.Sum(i => i.NewIssueIds.Count);
    /// <summary>
    /// Unknown ids and issues with nothing unseen return without saving; otherwise the list is
    /// saved with the touch flag off.
    /// </summary>
    public void AcknowledgeIssue(int issueId)
    {
        var issue = Issues.FirstOrDefault(i => i.IssueId == issueId);
        if (issue == null || issue.NewIssueIds.Count == 0) return;
        issue.NewIssueIds.Clear();
        issue.RaiseNewCountChanged();
        OnPropertyChanged(nameof(UnseenCount));
        PersistIssues(false);
    }

    public ObservableCollection<TrackedIssue> Issues { get; } = new();
    public bool HasIssues => Issues.Count > 0;
    [ObservableProperty]
    private string _baseUrl = "";
    [ObservableProperty]
    private string _apiKey = "";
    [ObservableProperty]
    private int _pollingMinutes = 5;
    [ObservableProperty]
    private bool _toastEnabled = true;
    [ObservableProperty]
    private bool _isConfigured;
    [ObservableProperty]
    private bool _hasUnseen;
    /// <summary>
    /// Arguments are the tracked issue id, the changed issue id (0 for a multi-change summary), the
    /// toast title and the body text.
    /// </summary>
    public event Action<int, int, string, string>? ToastRequested;
    public RedmineTrackerService()
    {
        // HasIssues and UnseenCount are both derived from Issues, so any add, remove or clear must
        // re-notify them.
        Issues.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasIssues));
            OnPropertyChanged(nameof(UnseenCount));
        };
        _timer.Tick += async (_, _) => await PollNowAsync();
    }

    public string IssueUrl(int id) => _api.IssueUrl(id);
    public Task<bool> PingAsync() => _api.PingAsync();
    public Task<bool> TestConnectionAsync(string url, string key) => _api.TestConnectionAsync(url, key);
    public void LoadFromSettings()
    {
        BaseUrl = SettingsService.LoadRedmineBaseUrl();
        ApiKey = SettingsService.LoadRedmineApiKey();
        PollingMinutes = SettingsService.LoadRedminePollingMinutes();
        ToastEnabled = SettingsService.LoadRedmineToastEnabled();
        SelectedIssueId = SettingsService.LoadRedmineSelectedIssueId();
        Issues.Clear();
        foreach (var t in SettingsService.LoadRedmineTrackedIssues())
        {
            // Saved entries with no StatusText take it from LastStatus.
            if (string.IsNullOrEmpty(t.StatusText)) t.StatusText = t.LastStatus;
            Issues.Add(t);
        }
        // Only configures the client; the timer is started by StartIfConfiguredAsync.
        _api.Configure(BaseUrl, ApiKey);
        IsConfigured = _api.IsConfigured;
    }
    public async Task StartIfConfiguredAsync()
    {
        _api.Configure(BaseUrl, ApiKey);
        IsConfigured = _api.IsConfigured;
        if (IsConfigured)
        {
            RestartTimer();
            await PollNowAsync();
            // Fire-and-forget; CurrentUserId keeps its previous value unless a positive id comes
            // back.
            _ = FetchCurrentUserAsync();
        }
    }
    public async Task ApplyConfigAsync(string baseUrl, string apiKey, int pollingMinutes, bool toastEnabled)
    {
        // Saves first and then reloads, so the properties hold what SettingsService returns rather
        // than the raw arguments.
        SettingsService.SaveRedmineConfig(baseUrl, apiKey, pollingMinutes, toastEnabled);
        BaseUrl = SettingsService.LoadRedmineBaseUrl();
        ApiKey = SettingsService.LoadRedmineApiKey();
        PollingMinutes = SettingsService.LoadRedminePollingMinutes();
        ToastEnabled = SettingsService.LoadRedmineToastEnabled();
        _api.Configure(BaseUrl, ApiKey);
        IsConfigured = _api.IsConfigured;
        if (IsConfigured)
        {
            RestartTimer();
            await PollNowAsync();
            _ = FetchCurrentUserAsync();
        }
        else _timer.Stop();
    }

    private async Task FetchCurrentUserAsync()
    {
        var id = await _api.GetCurrentUserIdAsync();
        if (id > 0) CurrentUserId = id;
    }
    private void RestartTimer()
    {
        _timer.Stop();
        // The interval is never under one minute; PollingMinutes of 0 or -3 gives 1 minute.
        _timer.Interval = TimeSpan.FromMinutes(Math.Max(1, PollingMinutes));
        _timer.Start();
    }
    public void Stop() => _timer.Stop();
    public async Task<bool> AddByNumberAsync(int id)
    {
        // Non-positive ids and issues already tracked return false, as do a missing configuration,
        // a thrown fetch and a null result.
        if (id <= 0 || Issues.Any(i => i.IssueId == id)) return false;
        if (!_api.IsConfigured) return false;
        RedmineIssueData? data;
        try { data = await _api.GetIssueAsync(id); }
        catch { return false; }
        if (data == null) return false;
        // The new entry's baselines are seeded from the current status, children and relations, so
        // the first poll reports nothing that already existed.
        Issues.Add(new TrackedIssue
        {
            IssueId = id,
            Title = data.Subject,
            ProjectName = data.ProjectName,
            StatusText = data.StatusName,
            LastStatus = data.StatusName,
            LastChildIds = data.ChildIds,
            LastRelationIds = data.RelationIssueIds,
            DotState = "ok",
            AddedAt = DateTime.UtcNow.ToString("o")
        });
        PersistIssues();
        return true;
    }
    public async Task<List<RedmineSearchResult>> SearchAsync(string keyword)
    {
        // These wrappers swallow exceptions and return an empty list or null, so callers see no
        // result rather than an error.
        if (!_api.IsConfigured || string.IsNullOrWhiteSpace(keyword)) return new();
        try { return await _api.SearchAsync(keyword); }
        catch { return new(); }
    }

    public async Task<List<RedmineIssueListItem>> ListIssuesAsync(string keyword)
    {
        if (!_api.IsConfigured) return new();
        try { return await _api.ListIssuesAsync(keyword); }
        catch { return new(); }
    }

    public async Task<RedmineIssueDetail?> GetIssueDetailAsync(int id)
    {
        if (!_api.IsConfigured) return null;
        try { return await _api.GetIssueDetailAsync(id); }
        catch { return null; }
    }

    public async Task<List<RedmineLinkedIssue>> GetLinkedIssuesAsync(List<int> ids)
    {
        if (!_api.IsConfigured) return new();
        try { return await _api.GetLinkedIssuesAsync(ids); }
        catch { return new(); }
    }

    public Task<byte[]?> FetchImageAsync(string url) => _api.FetchBytesAsync(url);
    public void RemoveIssue(TrackedIssue issue)
    {
        Issues.Remove(issue);
        PersistIssues();
    }
    /// <summary>드래그 정렬 등으로 순서가 바뀐 뒤 호출 — 컬렉션 순서를 그대로 저장.</summary>
    public void SaveOrder() => PersistIssues();
    public void SaveSelectedIssue(int id)
    {
        SelectedIssueId = id;
        SettingsService.SaveRedmineSelectedIssueId(id);
    }
    public void MarkAllSeen()
    {
        foreach (var i in Issues)
        {
            // Only "changed" dots go back to "ok"; an "error" dot is left as it is.
            if (i.DotState == "changed") i.DotState = "ok";
            i.NewIssueIds.Clear();
            i.RaiseNewCountChanged();
        }
        HasUnseen = false;
        OnPropertyChanged(nameof(UnseenCount));
        PersistIssues(false);
    }
    public async Task PollNowAsync()
    {
        if (_polling || !_api.IsConfigured) return;
        _polling = true;
        try
        {
            // Snapshot taken so UnseenCount is re-notified only when a poll actually moved it.
            var unseenBefore = UnseenCount;
            var notes = new List<(TrackedIssue Issue, string Text, int ChangedId)>();
            var anyChanged = false;
            // A copy is iterated so that Issues may change during the awaits without breaking the
            // loop.
            foreach (var issue in Issues.ToList())
                anyChanged |= await PollIssueAsync(issue, notes);
            if (anyChanged) PersistIssues(false);
            if (UnseenCount != unseenBefore) OnPropertyChanged(nameof(UnseenCount));
            if (ToastEnabled && notes.Count > 0)
            {
                // One note toasts "#id title" with the change text and the changed id. With
                // several, e.g. three notes across two issues, the title reports 2 issues and 3
                // changes and the body names the first note plus "외 2건".
                if (notes.Count == 1)
                {
                    var (issue, text, id) = notes[0];
                    ToastRequested?.Invoke(issue.IssueId, id, $"#{issue.IssueId} {issue.Title}", text);
                }
                else
                {
                    var issueCount = notes.Select(n => n.Issue.IssueId).Distinct().Count();
                    ToastRequested?.Invoke(notes[0].Issue.IssueId, 0, $"일감 {issueCount}건에 변경 {notes.Count}건",
                        $"#{notes[0].Issue.IssueId} {notes[0].Text} 외 {notes.Count - 1}건");
                }
            }
        }
        catch
        {
        }
        finally
        {
            _polling = false;
        }
    }
    private async Task<bool> PollIssueAsync(TrackedIssue issue, List<(TrackedIssue Issue, string Text, int ChangedId)> notes)
    {
        RedmineIssueData? data;
        try
        {
            data = await _api.GetIssueAsync(issue.IssueId);
        }
        catch
        {
            // A thrown fetch changes nothing, unlike a null result, which counts as a failure.
            return false;
        }
        var any = false;
        if (data == null)
        {
            // 일시 네트워크/서버 장애 — 한두 번은 무시하고, 3회 연속 실패해야 오류로 표시
            if (issue.FailCount < 10) { issue.FailCount++; any = true; }
            if (issue.FailCount >= 3 && issue.DotState != "error")
            {
                issue.DotState = "error";
                any = true;
            }
            return any;
        }
        if (issue.FailCount != 0)
        {
            issue.FailCount = 0;
            any = true;
        }
        if (!string.IsNullOrEmpty(data.Subject) && issue.Title != data.Subject)
        {
            issue.Title = data.Subject;
            any = true;
        } if (!string.IsNullOrEmpty(data.ProjectName) && issue.ProjectName != data.ProjectName)
        {
            issue.ProjectName = data.ProjectName;
            any = true;
        }
        var changes = new List<(string Text, int OtherId)>();
        // A status change is reported only when a previous status exists; an entry with an empty
        // LastStatus just records the new one.
        if (!string.IsNullOrEmpty(issue.LastStatus) && issue.LastStatus != data.StatusName)
            changes.Add(($"상태 변경: {issue.LastStatus} → {data.StatusName}", issue.IssueId));

        var grew = false;
        // Children missing from the last snapshot become changes carrying the child's id and are
        // added once to NewIssueIds.
        foreach (var c in data.ChildIds.Where(c => !issue.LastChildIds.Contains(c)))
        {
            changes.Add(($"하위 일감 추가: #{c}", c));
            if (!issue.NewIssueIds.Contains(c)) { issue.NewIssueIds.Add(c); grew = true; }
        }
        foreach (var r in data.RelationIssueIds.Where(r => !issue.LastRelationIds.Contains(r)))
        {
            changes.Add(($"연결 일감 추가: #{r}", r));
            if (!issue.NewIssueIds.Contains(r)) { issue.NewIssueIds.Add(r); grew = true; }
        }

        // Unseen ids that are no longer children or relations are dropped; this also sets grew so
        // the per-issue count is re-notified.
        if (issue.NewIssueIds.RemoveAll(id => !data.ChildIds.Contains(id) && !data.RelationIssueIds.Contains(id)) > 0)
            grew = true;
        if (grew) { issue.RaiseNewCountChanged(); any = true; }

        if (issue.LastStatus != data.StatusName) { issue.LastStatus = data.StatusName; any = true; }
        if (issue.StatusText != data.StatusName) { issue.StatusText = data.StatusName; any = true; }
        // SequenceEqual is order-sensitive, so a reordered id list is stored and saved even though
        // no note is produced.
        if (!issue.LastChildIds.SequenceEqual(data.ChildIds)) { issue.LastChildIds = data.ChildIds; any = true; }
        if (!issue.LastRelationIds.SequenceEqual(data.RelationIssueIds)) { issue.LastRelationIds = data.RelationIssueIds; any = true; }
        // Any change marks the dot, keeps the first change's text and sets HasUnseen; a successful
        // poll with no changes clears an earlier "error".
        if (changes.Count > 0)
        {
            if (issue.DotState != "changed") { issue.DotState = "changed"; any = true; }
            if (issue.LastChangeText != changes[0].Text) { issue.LastChangeText = changes[0].Text; any = true; }
            HasUnseen = true;
            foreach (var (text, otherId) in changes)
                notes.Add((issue, text, otherId));
        }
        else if (issue.DotState == "error")
        {
            issue.DotState = "ok";
            any = true;
        }
        return any;
    }
    /// <summary>
    /// touch defaults to true for user edits (add, remove, reorder); poll and seen-state updates
    /// pass false.
    /// </summary>
    private void PersistIssues(bool touch = true) => SettingsService.SaveRedmineTrackedIssues(Issues, touch);

    /// <summary>
    /// Keeps the badge Visibility in step with HasUnseen.
    /// </summary>
    partial void OnHasUnseenChanged(bool value)
    {
        OnPropertyChanged(nameof(UnseenBadgeVisibility));
    }
}
