/*
 * Derives the main window's status and rail state: CPU and memory readings become text and
 * threshold brushes, rail menu flags come from saved settings or a preview map, and an
 * urgent-update banner can be dismissed for one minute at a time. It also builds the
 * today-schedule bar from the last event snapshot it was given. Fields marked ObservableProperty
 * get notifying properties from the CommunityToolkit source generator. The computed properties
 * here have no backing notification of their own, so they only update in the view when a Refresh
 * method or a NotifyPropertyChangedFor attribute raises their names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.ViewModels;

public partial class MainViewModel : ObservableObject, IRoomVm
{
    /// <summary>
    /// Each view model creates its own service instance; its user email, tester flag and invite
    /// code feed the account, tester and rail properties below.
    /// </summary>
    private readonly SupabaseService _supabase    = new();
    private readonly KeyStoreService _keyStore    = KeyStoreService.Shared;
    internal Action? RequestSessionSave;
    private DispatcherTimer _fontSizeSaveDebounce;
    private DispatcherTimer _threadTabLayoutSaveDebounce;

    [ObservableProperty] private Project?      selectedProject;
    [ObservableProperty] private Folder?       selectedFolder;
    [ObservableProperty] private ThreadRoom?  selectedThreadRoom;
    [ObservableProperty] private ThreadRoom?  _previousThreadRoom;
    [ObservableProperty] private string        newMemoTagIds = "";
    [ObservableProperty] private bool          isLoading;
    [ObservableProperty] private bool          hideChecked = true;
    [ObservableProperty] private bool          isRailExpanded;
    [ObservableProperty] private bool          isBubbleDragging;
    [ObservableProperty] private bool          isAppReady = true;
    [ObservableProperty] private bool          isRoomSelectionMode; // Room 선택 모드
    /// <summary>
    /// The memory and brush properties are computed on read, so these attributes raise their change
    /// notifications whenever a reading is assigned.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor("MemoryText"), NotifyPropertyChangedFor("CpuUsageBrush")] private float cpuPercent;
    [ObservableProperty, NotifyPropertyChangedFor("MemoryText"), NotifyPropertyChangedFor("MemUsageBrush")] private float memoryUsedMb;
    [ObservableProperty, NotifyPropertyChangedFor("MemoryText"), NotifyPropertyChangedFor("MemUsageBrush")] private float memoryTotalMb;
    [ObservableProperty] private int           devRequestUncheckedCount;
    [ObservableProperty] private bool          isGlobalSearchOpen;
    [ObservableProperty] private bool          isFavoritesMode;
    [ObservableProperty] private bool          isTrashMode;
    [ObservableProperty] private bool          isSelectionMode;
    [ObservableProperty] private TrashItem?   selectedTrashItem;
    [ObservableProperty] private bool          hasUpdate;
    [ObservableProperty] private bool          showUpdatePopup;
    [ObservableProperty] private bool          isUpdating;
    [ObservableProperty] private bool          isUrgentUpdate;
    [ObservableProperty] private bool          isTester;
    [ObservableProperty] private double        downloadProgress;

    /// <summary>
    /// Adds a thread-pool continuation and returns at once, so the caller never waits on the task
    /// and its result is dropped.
    /// </summary>
    private static void FireAndForget(Task t, [CallerMemberName] string caller = "")
    {
        t.ContinueWith(task => { _ = task.IsFaulted; }, TaskScheduler.Default);
    }

    public RedmineTrackerService RedmineTracker { get; }
    public WeatherService Weather { get; }

    /// <summary>
    /// For the main window these IRoomVm members are fixed: it is never a popup, IsTopMost always
    /// reads false, and assignments to it are ignored.
    /// </summary>
    public bool IsPopup => false;
    public bool IsTopMost { get => false; set { } }

    public string MemoryText
    {
        get
        {
            // A total of zero or less means no reading yet, and this guard also prevents a
            // division by zero. For example, 8300 used of 16384 MB gives "8.1G (50%)", because the
            // int cast truncates 50.66 to 50.
            if (MemoryTotalMb <= 0) return "--";
            var usedGb = MemoryUsedMb / 1024f;
            var pct = (int)(MemoryUsedMb / MemoryTotalMb * 100f);
            return $"{usedGb:F1}G ({pct}%)";
        }
    }

    public Brush CpuUsageBrush => GetPerfBrush(CpuPercent);
    /// <summary>
    /// Uses the same zero-total guard as MemoryText and falls back to the lowest brush.
    /// </summary>
    public Brush MemUsageBrush =>
        MemoryTotalMb <= 0 ? GetPerfBrush(0) : GetPerfBrush(MemoryUsedMb / MemoryTotalMb * 100f);

    /// <summary>
    /// Thresholds are checked from the top down: 80 or more returns DangerBrush, 50 up to below 80
    /// returns TodayBrush, and anything lower returns TextBrush, so 65 gives TodayBrush.
    /// FindResource looks up the key on every call and throws if the resource key is missing.
    /// </summary>
    private static Brush GetPerfBrush(float pct)
    {
        if (pct >= 80) return (Brush)Application.Current.FindResource("DangerBrush");
        if (pct >= 50) return (Brush)Application.Current.FindResource("TodayBrush");
        return (Brush)Application.Current.FindResource("TextBrush");
    }

    /// <summary>
    /// The setting is read on every get; RefreshPerfMonitorBar raises the change so the binding
    /// reads it again.
    /// </summary>
    public Visibility PerfMonitorBarVisibility =>
        SettingsService.LoadShowPerfMonitorBar() ? Visibility.Visible : Visibility.Collapsed;

    public void RefreshPerfMonitorBar() => OnPropertyChanged(nameof(PerfMonitorBarVisibility));

    public GlobalSearchViewModel GlobalSearch { get; private set; }

    /// <summary>
    /// The Redmine item needs both the feature flag and the rail setting to be on; the other Actual
    /// properties only pass their rail flag through.
    /// </summary>
    public bool RailRedmineActualVisible => IsRedmineEnabled && RailRedmineVisible;
    public bool RailStorageActualVisible => RailStorageVisible;
    /// <summary>
    /// Shown only for the "zentatra" invite code and only when the menu setting is on.
    /// </summary>
    public bool RailDbIpActualVisible => IsZentatraUser && RailDbIpVisible;
    public bool RailParserActualVisible => RailParserVisible;
    public bool RailToolboxActualVisible => RailToolboxVisible;
    public bool RailMarkdownActualVisible => RailMarkdownVisible;
    public bool RailStickyNoteActualVisible => RailStickyNoteVisible;

    public void ApplyRailMenuSettings() => SetRailMenuVisibility(SettingsService.LoadRailMenuVisible);

    /// <summary>
    /// Keys found in the map override the saved value, and any key not in the map falls back to the
    /// stored setting, so a partial map changes only the items it names.
    /// </summary>
    public void ApplyRailMenuPreview(IReadOnlyDictionary<string, bool> map) =>
        SetRailMenuVisibility(key => map.TryGetValue(key, out var v) ? v : SettingsService.LoadRailMenuVisible(key));

    /// <summary>
    /// Each rail flag is set from a fixed string key, and these keys must match the ones
    /// SettingsService stores.
    /// </summary>
    private void SetRailMenuVisibility(Func<string, bool> get)
    {
        RailFavoritesVisible      = get("favorites");
        RailShellVisible          = get("shell");
        RailFolderVisible         = get("folder");
        RailShortcutVisible       = get("shortcut");
        RailUrlShortcutVisible    = get("urlshortcut");
        RailStickyNoteVisible     = get("stickynote");
        RailDbIpVisible           = get("dbip");
        RailCalendarVisible       = get("calendar");
        RailParserVisible         = get("parser");
        RailTrashVisible          = get("trash");
        RailRedmineVisible        = get("redmine");
        RailStorageVisible        = get("storage");
        RailLockVisible           = get("lock");
        RailDevRequestVisible     = get("devrequest");
        RailProjectArchiveVisible = get("projectarchive");
        RailToolboxVisible        = get("toolbox");
        RailMarkdownVisible       = get("markdown");
        RailTimerPanelVisible     = get("timerpanel");
    }

    /// <summary>
    /// The banner shows only when an urgent update exists, no update is running, and it has not
    /// been dismissed in the last minute.
    /// </summary>
    public bool ShowUrgentBanner => IsUrgentUpdate && !IsUpdating && !_urgentBannerDismissed;

    // 긴급 공지 배너 닫힘 — 영구가 아닌 임시. 1분 지나면 배너가 다시 뜬다(타이머).
    private bool _urgentBannerDismissed;
    private DispatcherTimer? _urgentBannerTimer;
    [ObservableProperty] private MemoMessage? pinnedMessage;
    /// <summary>
    /// The timer is created once and reused. Stopping and then starting it restarts the full
    /// minute, so a second dismissal pushes back the reappearance. The Tick handler stops the timer
    /// so it fires only once per dismissal.
    /// </summary>
    [RelayCommand] private void DismissUrgentBanner()
    {
        _urgentBannerDismissed = true;
        OnPropertyChanged(nameof(ShowUrgentBanner));
        if (_urgentBannerTimer == null)
        {
            _urgentBannerTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _urgentBannerTimer.Tick += (_, _) =>
            {
                _urgentBannerTimer.Stop();
                _urgentBannerDismissed = false;
                OnPropertyChanged(nameof(ShowUrgentBanner));
            };
        }
        _urgentBannerTimer.Stop();
        _urgentBannerTimer.Start();
    }

    // 페이스트 첨부 파일 — 배지 모델 PendingFileEntry로 승격 (ObservableCollection 재사용)
    public bool HasPendingFile => PendingFiles.Count > 0;
    /// <summary>
    /// Any() returns false on an empty collection, so HasPendingImages is false when nothing is
    /// pending.
    /// </summary>
    public bool HasPendingImages => PendingFiles.Any(f => f.IsImage);

    [RelayCommand] private void RemovePendingFile(PendingFileEntry entry) => PendingFiles.Remove(entry);

    /// <summary>
    /// The storage rail notification is raised here as well, so that item is re-evaluated after the
    /// tester flag is refreshed.
    /// </summary>
    public void RefreshTesterStatus()
    {
        IsTester = _supabase.IsTester;
        OnPropertyChanged(nameof(RailStorageActualVisible));
    }

    public void AttachSearchCache(LocalSearchCache cache) => _searchCache = cache;

    private LocalSearchCache? _searchCache;
    private List<(string roomId, string memoId, string content, string createdAt, string tagIds, bool isChecked)>? _searchPlainCache;
    private CancellationTokenSource? _prefetchCts;
    private string? _loadedRoomId;
    // Room 페이징: 최근 N건만 로드, 위로 스크롤 시 50건씩 추가
    private const int MemoPageSize = 50;
    private bool _hasMoreOlder;
    private bool _isLoadingOlder;
    private string? _pagedRoomId;
    /// <summary>
    /// Reports false while an older page is loading, so a second request for older memos cannot
    /// start during a load.
    /// </summary>
    public bool HasMoreOlder => _hasMoreOlder && !_isLoadingOlder;
    public Action? OnBeforePrependOlder { get; set; }
    public Action? OnAfterPrependOlder { get; set; }
    public Action? OnAfterPrependOlderCompleted { get; set; }
    private UpdateInfo? _pendingUpdate;
    [ObservableProperty] private bool tagMonitorDropdownOpen;
    private bool _updatingSelectionMode;
    private bool _testUpdateMode;
    private Folder? _selectedFolderObserved;
    private const int NameMaxLength = 20;
    private int _sendingMemoDepth;
    private bool _bringingToMain;

    /// <summary>
    /// Remembers the content written locally for eight seconds. The removal passes the id together
    /// with the content, so it removes the entry only if it still holds that same content. For
    /// example, if "a" and then "b" are written within eight seconds, the first timer finds "b",
    /// leaves it, and the "b" entry gets its own full window.
    /// </summary>
    private void MarkLocalContentWrite(string id, string content)
    {
        _pendingContentWrites[id] = content;
        Task.Delay(8000).ContinueWith(_ => { _pendingContentWrites.TryRemove(new KeyValuePair<string, string>(id, content)); });
    }

    /// <summary>
    /// Follows the same eight-second rule as MarkLocalContentWrite, keyed by id and checked value,
    /// so a newer toggle is not cleared by an older timer.
    /// </summary>
    private void MarkLocalCheckedWrite(string id, bool @checked)
    {
        _pendingCheckedWrites[id] = @checked;
        Task.Delay(8000).ContinueWith(_ => { _pendingCheckedWrites.TryRemove(new KeyValuePair<string, bool>(id, @checked)); });
    }

    public string SelectedFolderIconKey => SelectedFolder?.Icon ?? "IconFolder";
    /// <summary>
    /// A null, empty or whitespace folder color falls back to a fixed gray.
    /// </summary>
    public string SelectedFolderIconColor =>
        !string.IsNullOrWhiteSpace(SelectedFolder?.Color) ? SelectedFolder!.Color! : "#94a3b8";

    public int DownloadProgressPercent => (int)(DownloadProgress * 100);

    public string UserEmail => _supabase.UserEmail ?? "";
    public string UserDisplayName
    {
        get
        {
            // The name is the text before the first '@'. If there is no '@', or the '@' is the
            // first character, the whole string is returned unchanged.
            var email = _supabase.UserEmail ?? "";
            var at = email.IndexOf('@');
            return at > 0 ? email[..at] : email;
        }
    }
    public string UserInitial
    {
        // Uses the uppercased first character of the display name, or "?" when the name is empty.
        get { var d = UserDisplayName; return d.Length > 0 ? d[0].ToString().ToUpper() : "?"; }
    }

    public string FolderHeaderText => SelectedFolder?.Name ?? "";

    public int FolderThreadRoomCount =>
        SelectedFolder != null ? ThreadRooms.Count(t => t.FolderId == SelectedFolder.Id) : 0;

    public bool IsAnyViewActive => SelectedFolder != null;

    // ZENTATRA 전용 기능
    public bool IsZentatraUser => _supabase.GetInviteCode() == "zentatra";

    public string ZentatraIpAddress => IsZentatraUser ? DbIpService.GetCurrentIp() : "";

    public string ZentatraIpLabel
    {
        get
        {
            if (!IsZentatraUser) return "";
            var ip = DbIpService.GetCurrentIp();
            if (string.IsNullOrEmpty(ip)) return "";
            // The label adds a bracketed server name only when the current IP exactly matches the
            // Ip of a saved server entry; otherwise it is empty.
            var match = DbIpService.LoadServers().FirstOrDefault(s => s.Ip == ip);
            return match != null ? $" [{match.Name}]" : "";
        }
    }

    /// <summary>
    /// The bar is visible only when all three conditions hold: the invite code matches, the setting
    /// is on, and a current IP exists.
    /// </summary>
    public Visibility ZentatraIpBarVisibility =>
        (IsZentatraUser && SettingsService.LoadShowZentatraIpBar() && !string.IsNullOrEmpty(DbIpService.GetCurrentIp()))
            ? Visibility.Visible : Visibility.Collapsed;

    public void RefreshZentatraIp()
    {
        OnPropertyChanged(nameof(ZentatraIpAddress));
        OnPropertyChanged(nameof(ZentatraIpLabel));
        OnPropertyChanged(nameof(ZentatraIpBarVisibility));
    }

    // 오늘 일정 바 — 현재 폴더 최상단 표시 (폴링마다 스냅샷 갱신, 분 단위는 로컬 필터링)
    public string TodayScheduleText { get => _todayScheduleText; private set { _todayScheduleText = value; OnPropertyChanged(nameof(TodayScheduleText)); } }
    public Visibility TodayScheduleBarVisibility { get => _todayScheduleBarVisibility; private set { _todayScheduleBarVisibility = value; OnPropertyChanged(nameof(TodayScheduleBarVisibility)); } }

    /// <summary>
    /// Stores a copy of the events so RefreshTodayScheduleVisibility can filter them again by the
    /// current time without receiving new events.
    /// </summary>
    public void RefreshTodaySchedule(IEnumerable<Event> todayEvents)
    {
        _lastTodayEvents = todayEvents.ToList();
        RefreshTodayScheduleInternal();
    }

    public void RefreshTodayScheduleVisibility() => RefreshTodayScheduleInternal();

    private void RefreshTodayScheduleInternal()
    {
        var now = DateTime.Now;
        var today = now.Date;
        Event? active = null;
        // Repeating events are always kept. Timed events are kept until their EndAt has passed,
        // and all-day events until their end date is before today. At 14:00, a timed event ending
        // at 13:30 is dropped, while an all-day event ending today stays.
        var alive = _lastTodayEvents
            .Where(e => e.IsRepeating ? true : e.HasTime ? e.EndAt >= now : e.EndAt.Date >= today)
            .OrderBy(e => e.StartAt)
            .ToList();
        // 종료되지 않은 일정 1개를 표시 (시간순 — 지나간 일정은 건너뜀, 종일은 당일 종료 시까지)
        if (alive.Count > 0 && SettingsService.LoadShowTodayScheduleBar())
        {
            // The earliest timed event is preferred, and the first all-day event is used only when
            // no timed one remains. With three alive events and the first timed one at 15:00, the
            // text reads "3개 · 15:00 " followed by its title.
            active = alive.FirstOrDefault(e => e.HasTime) ?? alive[0];
            var timeText = active.HasTime ? $"{active.StartAt:HH:mm} {active.Title}" : active.Title;
            TodayScheduleText = $"{alive.Count}개 · {timeText}";
            TodayScheduleBarVisibility = Visibility.Visible;
        }
        else { TodayScheduleBarVisibility = Visibility.Collapsed; TodayScheduleText = ""; }
    }

    // 태그 모니터 바
    public Visibility TagMonitorBarVisibility =>
        SettingsService.LoadShowTagMonitorBar() ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The placeholder shows only while the monitor has no items.
    /// </summary>
    public Visibility TagMonitorPlaceholderVisibility =>
        TagMonitorBarItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The counts are refreshed only while the bar setting is on, and the refresh runs without
    /// being awaited.
    /// </summary>
    private void RefreshTagMonitorIfShown()
    {
        if (SettingsService.LoadShowTagMonitorBar())
            FireAndForget(RefreshTagMonitorCountsAsync());
    }
}
