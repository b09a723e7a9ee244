/*
 * Tab management, settings refresh and the startup data load for the main view model. Thread tabs
 * live in OpenThreadTabs, and closing or activating a tab may change SelectedThreadRoom, which in
 * turn drives MemoMessages and the display list. RefreshSettings re-reads stored preferences and
 * raises change notifications for properties it does not set directly. LoadAllDataAsync fetches
 * from the database first and then fills every UI collection in one dispatcher call, before
 * starting background services.
 */
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.Views;

namespace TalkRemind_WPF.ViewModels;

public partial class MainViewModel : ObservableObject, IRoomVm
{
    public void CloseOtherThreadTabs(string roomId)
    {
        // The ids are copied into a list before closing, so OpenThreadTabs is not changed while
        // this query still enumerates it.
        var idsToClose = OpenThreadTabs
            .Where(t => t.Id != roomId)
            .Select(t => t.Id)
            .ToList();
        CloseThreadTabs(idsToClose);
    }

    public void CloseAllThreadTabs()
    {
        var idsToClose = OpenThreadTabs.Select(t => t.Id).ToList();
        CloseThreadTabs(idsToClose);
    }

    /// <summary>
    /// A room shown in a popup window is brought back up without reloading. A room that is already
    /// selected is left alone. Any other room goes through the full selection and memo load.
    /// </summary>
    public Task ActivateRoomTabAsync(ThreadRoom room)
    {
        // 전용 창으로 열린 방: 재조회 없이 창만 다시 띄움
        if (IsRoomOpenAsPopup(room.Id))
        {
            SelectedThreadRoom = room;
            OpenAsPopup(room);
            return Task.CompletedTask;
        }
        // 이미 선택된 방이면 메모를 다시 로드하지 않음
        if (SelectedThreadRoom?.Id == room.Id)
            return Task.CompletedTask;
        return SelectThreadRoomAsync(room);
    }

    public void MoveThreadTab(int from, int to)
    {
        var count = OpenThreadTabs.Count;
        from = RoomVmHelpers.ClampTabIndex(from, count);
        to = RoomVmHelpers.ClampTabIndex(to, count);
        // After clamping, a negative index or identical positions leave the tab order unchanged.
        if (from < 0 || to < 0 || from == to) return;
        OpenThreadTabs.Move(from, to);
    }

    public void CloseRoomTab(string roomId)
    {
        if (string.IsNullOrEmpty(roomId)) return;

        // 탭을 닫기 전에 이동할 다음 탭을 결정한다.
        var nextTab = RoomVmHelpers.SelectNextRoomTabAfterClose(OpenThreadTabs, roomId);
        // Both the next tab and the selection state are captured before removal, because the
        // closing tab's position and identity are no longer available afterwards.
        var closingWasSelected = SelectedThreadRoom?.Id == roomId;

        // Only the last tab with this id is removed, because the loop breaks after the first
        // match.
        for (int i = OpenThreadTabs.Count - 1; i >= 0; i--)
        {
            if (OpenThreadTabs[i].Id == roomId)
            {
                OpenThreadTabs.RemoveAt(i);
                break;
            }
        }

        // Closing a tab that is not selected keeps the current room and its memos.
        if (!closingWasSelected) return;

        if (nextTab != null)
        {
            FireAndForget(SelectThreadRoomAsync(nextTab), "CloseRoomTab");
        }
        else
        {
            // With no tab left to switch to, the view is emptied and the memo change subscription
            // for the closed room is dropped.
            SelectedThreadRoom = null;
            MemoMessages.Clear();
            RebuildDisplayList();
            FireAndForget(_supabase.UnsubscribeMemoChangesAsync(), "CloseRoomTab");
        }
    }

    private void Memo_SelectionChanged(object? sender, PropertyChangedEventArgs e) { }

    public void RefreshSettings()
    {
        ShowUnreadBadge = SettingsService.LoadShowUnreadBadge();
        // The old value is kept so the current room gets a tab only when tabs are switched from
        // off to on, for example false before and true after.
        var wasUseRoomTab = UseRoomTab;
        UseRoomTab = SettingsService.LoadUseRoomTab();
        if (!UseRoomTab)
            OpenThreadTabs.Clear();
        else if (!wasUseRoomTab && SelectedThreadRoom != null)
        {
            ApplyFolderBadge(SelectedThreadRoom);
            RoomVmHelpers.EnsureOpenRoomTab(OpenThreadTabs, SelectedThreadRoom);
        }
        ShowThreadTabLocation = SettingsService.LoadShowThreadTabLocation();
        ChatLeftAlign = SettingsService.LoadChatLeftAlign();
        HideMessageTime = SettingsService.LoadHideMessageTime();
        UseCodeBlock = SettingsService.LoadUseCodeBlock();
        HideCardPreview = SettingsService.LoadHideCardPreview();
        ApplyRailMenuSettings();
        // The time-related settings just loaded can change how existing messages and rooms format
        // their times, so each one re-renders.
        foreach (var msg in MemoMessages) msg.RefreshTimeDisplay();
        foreach (var room in ThreadRooms) room.RefreshTimeDisplay();
        RebuildDisplayList();
        // These properties have no setter called here, so bindings are told to re-read them
        // explicitly.
        OnPropertyChanged(nameof(IsRedmineEnabled));
        OnPropertyChanged(nameof(RailRedmineActualVisible));
        OnPropertyChanged(nameof(RailStorageActualVisible));
        OnPropertyChanged(nameof(IsZentatraUser));
        OnPropertyChanged(nameof(RailDbIpActualVisible));
        OnPropertyChanged(nameof(RailParserActualVisible));
        OnPropertyChanged(nameof(CanUploadFiles));
        RefreshZentatraIp();
        RefreshTodayScheduleVisibility();
        OnPropertyChanged(nameof(TagMonitorBarVisibility));
        FireAndForget(RefreshTagMonitorCountsAsync(), "RefreshSettings");
        FireAndForget(Weather.RestartAsync(), "RefreshSettings");
    }

    public async Task LoadUserSettingsFromDbAsync()
    {
        // Stored settings must be pulled from the database before the Load calls below read them.
        await SettingsService.ApplyFromDbAsync(_supabase);
        ShowUnreadBadge = SettingsService.LoadShowUnreadBadge();
        ApplyRailMenuSettings();
    }

    public async Task LoadAllDataAsync()
    {
        // DB load (no UI property changes)
        var projects = await _supabase.LoadProjectsAsync();
        // Local colors are migrated using the freshly loaded projects, before any project is
        // shown.
        await MigrateLocalColorsAsync(projects);
        var folders = await _supabase.LoadFoldersAsync();
        var threads = await _supabase.LoadThreadRoomsAsync();
        var uncheckedCounts = await _supabase.LoadUncheckedCountsAsync();
        var urlShortcuts = await _supabase.LoadUrlShortcutsAsync();

        // Single Dispatcher batch: assign all UI ObservableCollections
        Application.Current.Dispatcher.Invoke(() =>
        {
            Projects.Clear();
            ArchivedProjects.Clear();
            foreach (var p in projects)
            {
                // A project with this exact name is kept out of both the active and the archived
                // lists.
                if (p.Name == "__tellator_storage__") continue;
                if (p.ArchivedAt != null) ArchivedProjects.Add(p);
                else Projects.Add(p);
            }
            Folders.Clear();
            foreach (var f in folders) Folders.Add(f);
            ThreadRooms.Clear();
            foreach (var room in threads)
            {
                // Rooms missing from the count map keep whatever UncheckedCount they already had.
                if (uncheckedCounts.TryGetValue(room.Id, out var cnt))
                    room.UncheckedCount = cnt;
                ThreadRooms.Add(room);
            }
            UrlShortcuts.Clear();
            foreach (var s in urlShortcuts) UrlShortcuts.Add(s);
            // Set last in the batch, so anything reacting to readiness sees all collections
            // already filled.
            IsAppReady = true;
        });

        // Fire-and-forget subsystems immediately after IsAppReady
        FireAndForget(CheckForUpdateAsync(), "LoadAllDataAsync");
        FireAndForget(SnippetService.RefreshFromDbAsync(), "LoadAllDataAsync");
        FireAndForget(TagService.RefreshFromDbAsync(), "LoadAllDataAsync");
        FireAndForget(ClipboardHistoryService.RefreshFromDbAsync(), "LoadAllDataAsync");
        FireAndForget(MultiTimerService.RefreshFromDbAsync(), "LoadAllDataAsync");

        // Realtime is awaited before prefetch and weather start.
        await StartRealtimeAsync();

        // Background favorites memo prefetch
        _prefetchCts ??= new CancellationTokenSource();
        // An existing token source is reused, so a repeated load shares the same cancellation as
        // earlier prefetches.
        FireAndForget(PrefetchFavoritesMemosAsync(_prefetchCts.Token), "LoadAllDataAsync");

        // Redmine tracker: load saved settings. Polling starts in MainWindow once it listens for toasts,
        // so the first poll's changes (made while the app was closed) are shown.
        RedmineTracker.LoadFromSettings();

        // 날씨: 저장된 설정으로 시작
        Weather.LoadFromSettings();
        // Weather starts only after LoadFromSettings, so it can use the saved configuration.
        FireAndForget(Weather.StartIfConfiguredAsync(), "LoadAllDataAsync");
    }
}
