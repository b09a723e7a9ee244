/*
 * Keeps the main view model's per-tag counts of unchecked memos, the tag monitor list and bar, the
 * open room tab strip and the retry of failed sends. It also declares the collections,
 * settings-backed flags and caches the rest of the class shares. Counts live in
 * _tagUncheckedCounts. RefreshTagMonitorCountsAsync reloads them from the server and
 * RebuildTagMonitor projects them into TagMonitorEntries and TagMonitorBarItems, while
 * ApplyTagCountDelta and ApplyTagCountRetag adjust them locally and copy the new numbers into
 * existing entries. Handlers wired in the constructor save the tab layout locally at once and sync
 * it to the database after an 800 ms quiet period, and they rebuild the monitor whenever the tag
 * list changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Supabase.Realtime.Interfaces;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.Views;

namespace TalkRemind_WPF.ViewModels
{
    public partial class MainViewModel : ObservableObject, IRoomVm
    {
        /// <summary>
        /// Splits a comma-separated id string, trimming each part and dropping empty ones, so " a,
        /// ,b" gives ["a","b"]; null or whitespace input gives an empty list rather than null.
        /// </summary>
        private static List<string> SplitTagIds(string? tagIds)
        {
            if (string.IsNullOrWhiteSpace(tagIds)) return new List<string>();
            return tagIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        /// <summary>
        /// Adds sign (+1 or -1) to the count of every tag on the memo, then copies the new totals
        /// into the matching monitor entries. Memos whose content is "--", memos with no tags, and
        /// any call while the monitor bar setting is off all leave the counts untouched.
        /// </summary>
        private void ApplyTagCountDelta(MemoMessage? m, int sign)
        {
            if (m == null || m.Content == "--") return;
            if (!SettingsService.LoadShowTagMonitorBar()) return;
            var tagIds = SplitTagIds(m.TagIds);
            if (tagIds.Count == 0) return;
            foreach (var tagId in tagIds)
                _tagUncheckedCounts[tagId] = Math.Max(0, _tagUncheckedCounts.GetValueOrDefault(tagId) + sign);
            foreach (var entry in TagMonitorEntries)
            {
                if (tagIds.Contains(entry.Id))
                    entry.Count = _tagUncheckedCounts.GetValueOrDefault(entry.Id);
            }
        }

        /// <summary>
        /// Moves a memo's contribution when its tags change. Tags only in the old set lose one and
        /// tags only in the new set gain one. For example, old "a,b" and new "b,c" decrement a,
        /// increment c and leave b alone. Checked memos and "--" memos change nothing.
        /// </summary>
        private void ApplyTagCountRetag(MemoMessage? m, string? oldTagIds, string? newTagIds)
        {
            if (m == null || m.Checked || m.Content == "--") return;
            if (!SettingsService.LoadShowTagMonitorBar()) return;
            var oldIds = SplitTagIds(oldTagIds);
            var newIds = SplitTagIds(newTagIds);
            foreach (var removed in oldIds.Except(newIds))
                _tagUncheckedCounts[removed] = Math.Max(0, _tagUncheckedCounts.GetValueOrDefault(removed) - 1);
            foreach (var added in newIds.Except(oldIds))
                _tagUncheckedCounts[added] = _tagUncheckedCounts.GetValueOrDefault(added) + 1;
            // Both removed and added tags need their entries refreshed, so the union is used; tags
            // present in both sets are refreshed too, but their value has not moved.
            var affected = oldIds.Union(newIds).ToHashSet();
            foreach (var entry in TagMonitorEntries)
            {
                if (affected.Contains(entry.Id))
                    entry.Count = _tagUncheckedCounts.GetValueOrDefault(entry.Id);
            }
        }

        /// <summary>
        /// Replaces the whole map with the server's counts. On any exception it returns before
        /// rebuilding, so the previous map and entries stay as they were.
        /// </summary>
        public async Task RefreshTagMonitorCountsAsync()
        {
            try
            {
                _tagUncheckedCounts = await _supabase.LoadUncheckedTagCountsAsync();
            }
            catch
            {
                return;
            }
            RebuildTagMonitor();
        }

        /// <summary>
        /// Creates one new entry per tag in TagService.Items order, taking each count from the map
        /// and each monitored flag from the saved id list. Because the entries are new objects,
        /// anything still holding an old entry no longer sees updates. Both visibility properties
        /// are then re-raised so the bar or placeholder can switch.
        /// </summary>
        public void RebuildTagMonitor()
        {
            var monitored = SettingsService.LoadMonitorTagIds();
            TagMonitorEntries.Clear();
            foreach (var tag in TagService.Items)
            {
                TagMonitorEntries.Add(new TagMonitorEntry
                {
                    Id = tag.Id,
                    Name = tag.Name,
                    Color = tag.Color,
                    Count = _tagUncheckedCounts.GetValueOrDefault(tag.Id),
                    IsMonitored = monitored.Contains(tag.Id)
                });
            }
            RebuildBarItems(monitored);
            OnPropertyChanged(nameof(TagMonitorBarVisibility));
            OnPropertyChanged(nameof(TagMonitorPlaceholderVisibility));
        }

        /// <summary>
        /// The bar follows the order of the saved monitored list, not tag order, and skips ids with
        /// no matching entry. ShowBarSeparator is false for the first item and true for every later
        /// one, so three monitored tags give false, true, true.
        /// </summary>
        private void RebuildBarItems(List<string> monitored)
        {
            TagMonitorBarItems.Clear();
            foreach (var id in monitored)
            {
                var entry = TagMonitorEntries.FirstOrDefault(x => x.Id == id);
                if (entry == null) continue;
                entry.ShowBarSeparator = TagMonitorBarItems.Count > 0;
                TagMonitorBarItems.Add(entry);
            }
        }

        /// <summary>
        /// Remove returns false when the id is absent, and then the id is added instead, so one
        /// call flips membership. The list is saved before the UI changes, and only this tag's
        /// entry flag is updated rather than rebuilding every entry.
        /// </summary>
        public void ToggleMonitorTag(string tagId)
        {
            if (string.IsNullOrEmpty(tagId)) return;
            var monitored = SettingsService.LoadMonitorTagIds();
            if (!monitored.Remove(tagId)) monitored.Add(tagId);
            SettingsService.SaveMonitorTagIds(monitored);
            var entry = TagMonitorEntries.FirstOrDefault(x => x.Id == tagId);
            if (entry != null) entry.IsMonitored = monitored.Contains(tagId);
            RebuildBarItems(monitored);
            OnPropertyChanged(nameof(TagMonitorBarVisibility));
            OnPropertyChanged(nameof(TagMonitorPlaceholderVisibility));
        }

        public ObservableCollection<Project> Projects { get; } = new();
        public ObservableCollection<Project> ArchivedProjects { get; } = new();
        public ObservableCollection<Folder> Folders { get; } = new();
        public ObservableCollection<ThreadRoom> ThreadRooms { get; } = new();
        public ObservableCollection<UrlShortcut> UrlShortcuts { get; } = new();
        public ObservableCollection<MemoMessage> MemoMessages { get; } = new();
        public ObservableCollection<object> MemoDisplayList { get; } = new();
        public ObservableCollection<ThreadRoom> OpenThreadTabs { get; } = new();
        /// <summary>
        /// The settings-backed flags below take their starting values from SettingsService once,
        /// when the view model is constructed.
        /// </summary>
        [ObservableProperty] private string _newMemoText = "";
        [ObservableProperty] private string _searchKeyword = "";
        [ObservableProperty] private double _bubbleFontSize = 14;
        [ObservableProperty] private bool _chatLeftAlign = SettingsService.LoadChatLeftAlign();
        [ObservableProperty] private bool _hideMessageTime = SettingsService.LoadHideMessageTime();
        [ObservableProperty] private bool _useCodeBlock = SettingsService.LoadUseCodeBlock();
        [ObservableProperty] private bool _hideCardPreview = SettingsService.LoadHideCardPreview();
        [ObservableProperty] private bool _railFavoritesVisible = SettingsService.LoadRailMenuVisible("favorites");
        [ObservableProperty] private bool _railShellVisible = SettingsService.LoadRailMenuVisible("shell");
        [ObservableProperty] private bool _railFolderVisible = SettingsService.LoadRailMenuVisible("folder");
        [ObservableProperty] private bool _railShortcutVisible = SettingsService.LoadRailMenuVisible("shortcut");
        [ObservableProperty] private bool _railUrlShortcutVisible = SettingsService.LoadRailMenuVisible("urlshortcut");
        [ObservableProperty] private bool _railDbIpVisible = SettingsService.LoadRailMenuVisible("dbip");
        [ObservableProperty] private bool _railCalendarVisible = SettingsService.LoadRailMenuVisible("calendar");
        [ObservableProperty] private bool _railParserVisible = SettingsService.LoadRailMenuVisible("parser");
        [ObservableProperty] private bool _railTrashVisible = SettingsService.LoadRailMenuVisible("trash");
        [ObservableProperty] private bool _railRedmineVisible = SettingsService.LoadRailMenuVisible("redmine");
        [ObservableProperty] private bool _railStorageVisible = SettingsService.LoadRailMenuVisible("storage");
        [ObservableProperty] private bool _railLockVisible = SettingsService.LoadRailMenuVisible("lock");
        [ObservableProperty] private bool _railDevRequestVisible = SettingsService.LoadRailMenuVisible("devrequest");
        [ObservableProperty] private bool _railProjectArchiveVisible = SettingsService.LoadRailMenuVisible("projectarchive");
        [ObservableProperty] private bool _railStickyNoteVisible = SettingsService.LoadRailMenuVisible("stickynote");
        [ObservableProperty] private bool _railTimerPanelVisible = SettingsService.LoadRailMenuVisible("timerpanel");
        [ObservableProperty] private bool _railToolboxVisible = SettingsService.LoadRailMenuVisible("toolbox");
        [ObservableProperty] private bool _railMarkdownVisible = SettingsService.LoadRailMenuVisible("markdown");
        [ObservableProperty] private bool _showUnreadBadge = SettingsService.LoadShowUnreadBadge();
        [ObservableProperty] private bool _useRoomTab = SettingsService.LoadUseRoomTab();
        [ObservableProperty] private bool _showThreadTabLocation = SettingsService.LoadShowThreadTabLocation();
        [ObservableProperty] private string _trashSearchKeyword = "";
        [ObservableProperty] private string _trashFilterType = "전체";
        [ObservableProperty] private string _newVersion = "";
        [ObservableProperty] private string _updateNotes = "";
        [ObservableProperty] private List<string> _updateNoteLines = new();
        public bool CanUploadFiles => _supabase.IsAdmin;
        /// <summary>
        /// Re-evaluated on every read. It is true only for a user with one particular invite code
        /// or an admin, and only when both a Redmine base URL and an API key are saved; an empty
        /// value for either gives false.
        /// </summary>
        public bool IsRedmineEnabled
        {
            get
            {
                if (_supabase.GetInviteCode() != "zentatra" && !_supabase.IsAdmin) return false;
                var baseUrl = SettingsService.LoadRedmineBaseUrl();
                if (string.IsNullOrEmpty(baseUrl)) return false;
                var apiKey = SettingsService.LoadRedmineApiKey();
                if (string.IsNullOrEmpty(apiKey)) return false;
                return true;
            }
        }
        public ObservableCollection<PendingFileEntry> PendingFiles { get; } = new();
        private readonly Dictionary<string, CancellationTokenSource> _checkDebounce = new();
        private readonly ConcurrentDictionary<string, List<MemoMessage>> _memoCache = new();
        private readonly Dictionary<string, List<MemoMessage>> _pendingUploads = new();
        private readonly Dictionary<string, string> _roomDrafts = new();
        private readonly Dictionary<string, string> _roomTagDrafts = new();
        private readonly ConcurrentDictionary<string, byte> _recentlyMovedAwayIds = new();
        // 디바운스 체크 쓰기 중 _memoCache가 예전 값으로 되돌아가는 경쟁을
        // ContentVersion 락 없이 막기 위한 메모리 상의 최신값 오버레이.
        private readonly ConcurrentDictionary<string, string> _pendingContentWrites = new();
        private readonly ConcurrentDictionary<string, bool> _pendingCheckedWrites = new();
        // roomId → 열려 있는 팝업창.
        private readonly Dictionary<string, RoomPopupWindow> _popupWindows = new();
        public ObservableCollection<TrashItem> TrashItems { get; } = new();
        public ObservableCollection<TrashItem> FilteredTrashItems { get; } = new();
        private readonly List<IRealtimeChannel> _realtimeChannels = new();
        private Dictionary<string, int> _favoriteOrder = new();
        private List<Event> _lastTodayEvents = new();
        private string _todayScheduleText = "";
        private Visibility _todayScheduleBarVisibility = Visibility.Collapsed;
        public ObservableCollection<TagMonitorEntry> TagMonitorEntries { get; } = new();
        public ObservableCollection<TagMonitorEntry> TagMonitorBarItems { get; } = new();
        /// <summary>
        /// Maps tag id to the number of unchecked memos. RefreshTagMonitorCountsAsync replaces it
        /// wholesale, and the delta and retag methods adjust it in place.
        /// </summary>
        private Dictionary<string, int> _tagUncheckedCounts = new();

        /// <summary>
        /// The collection handlers registered here tie derived properties to their sources. Tab
        /// changes persist the layout, memo adds and removes move the Memo_SelectionChanged
        /// subscription, and any change to the tag list rebuilds the tag monitor.
        /// </summary>
        public MainViewModel(SupabaseService supabase, KeyStoreService keyStore)
        {
            _supabase = supabase;
            _keyStore = keyStore;
            IsTester = supabase.IsTester;
            RedmineTracker = new RedmineTrackerService();
            Weather = new WeatherService();
            GlobalSearch = new GlobalSearchViewModel(this, supabase);
            PendingFiles.CollectionChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(HasPendingFile));
                OnPropertyChanged(nameof(HasPendingImages));
            };
            ThreadRooms.CollectionChanged += (_, _) => OnPropertyChanged(nameof(FolderThreadRoomCount));

            OpenThreadTabs.CollectionChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(HasOpenThreadTabs));
                ScheduleThreadTabLayoutSync();
            };
            MemoMessages.CollectionChanged += (_, e) =>
            {
                // Unsubscribing outgoing memos before subscribing incoming ones means a memo
                // replaced by index, as in RetrySend, is detached while its replacement is
                // attached.
                if (e.OldItems != null)
                    foreach (MemoMessage m in e.OldItems) m.PropertyChanged -= Memo_SelectionChanged;
                if (e.NewItems != null)
                    foreach (MemoMessage m in e.NewItems) m.PropertyChanged += Memo_SelectionChanged;
                OnPropertyChanged(nameof(CurrentRoomHasAttachments));
            };
            TagService.Items.CollectionChanged += (_, _) => RebuildTagMonitor();
        }

        public ConnectivityService Connectivity => ConnectivityService.Instance;

        [RelayCommand]
        private async Task RetrySend(MemoMessage? m)
        {
            // Runs only for a memo marked failed that is not already retrying, so repeated clicks
            // during the await are ignored. Without an encryption key it returns and leaves the
            // memo marked failed.
            if (m == null || m.IsRetrying || !m.IsSendFailed) return;
            var key = _keyStore.GetKey();
            if (key == null) return;

            // The flags are set before the first await so the UI leaves the failed state at once.
            // The finally block always clears IsRetrying, and the catch block restores
            // IsSendFailed.
            m.IsRetrying = true;
            m.IsSendFailed = false;
            try
            {
                var encrypted = CryptoService.Encrypt(key, m.Content);
                var row = await _supabase.AddMemoAsync(m.ThreadRoomId, encrypted, false, m.IsAttachment, m.Attachment?.Size ?? 0, m.TagIds, m.ParentId);
                ConnectivityService.Instance.ReportSuccess();
                // A failed room touch is ignored so that it cannot mark as failed a memo the
                // server has already stored.
                try { await _supabase.TouchThreadRoomAsync(m.ThreadRoomId); } catch { }
                // Counting happens only after AddMemoAsync succeeds, so a failed retry never
                // raises the tag counts.
                ApplyTagCountDelta(m, +1);

                var idx = MemoMessages.IndexOf(m);
                if (idx >= 0)
                {
                    // 실시간 중복 방지 가드가 이미 별도로 추가해둔 항목이 있으면 교체 대신 실패 항목만 제거
                    if (MemoMessages.Any(x => x.Id == row.Id && !ReferenceEquals(x, m)))
                    {
                        MemoMessages.RemoveAt(idx);
                    }
                    else
                    {
                        // The replacement takes the server's id, sort order, tags and parent,
                        // keeps the local plaintext content, and falls back to the local creation
                        // time when the server returns none.
                        MemoMessages[idx] = new MemoMessage
                        {
                            Id = row.Id,
                            ThreadRoomId = row.ThreadRoomId,
                            Content = m.Content,
                            Checked = false,
                            SortOrder = row.SortOrder,
                            CreatedAt = string.IsNullOrEmpty(row.CreatedAt) ? m.CreatedAt : row.CreatedAt,
                            TagIds = row.TagIds ?? row.TagId,
                            ParentId = row.ParentId
                        };
                    }
                    RebuildDisplayList();
                }

                // The room's preview is refreshed only when the retried memo belongs to the
                // currently selected room.
                if (SelectedThreadRoom?.Id == m.ThreadRoomId)
                {
                    var currentRoom = ThreadRooms.FirstOrDefault(r => r.Id == m.ThreadRoomId);
                    if (currentRoom != null) RefreshRoomPreviewFromMemos(currentRoom);
                }
            }
            catch (Exception ex)
            {
                ConnectivityService.Instance.ReportFailure(ex);
                m.IsSendFailed = true;
            }
            finally
            {
                m.IsRetrying = false;
            }
        }

        public bool CurrentRoomHasAttachments => MemoMessages.Any(m => m.IsAttachment && !string.IsNullOrEmpty(m.Attachment?.Url));
        public bool HasOpenThreadTabs => OpenThreadTabs.Count > 0;
        /// <summary>
        /// Returns the selected room's id if it is among the open tabs, otherwise the id of the
        /// last open tab, or null when no tabs are open.
        /// </summary>
        private string? GetPersistedSelectedThreadTabId()
        {
            var selectedId = SelectedThreadRoom?.Id;
            if (!string.IsNullOrWhiteSpace(selectedId) && OpenThreadTabs.Any(t => t.Id == selectedId))
                return selectedId;

            return OpenThreadTabs.LastOrDefault()?.Id;
        }

        private void SaveThreadTabLayoutLocal()
        {
            SettingsService.SaveThreadTabLayout(
                OpenThreadTabs.Select(t => t.Id),
                GetPersistedSelectedThreadTabId());
        }

        /// <summary>
        /// Every tab change saves the layout locally at once and restarts an 800 ms timer, so the
        /// database sync runs only after 800 ms with no further change. For example, three quick
        /// tab closes produce one sync. The timer is created on the first call, and as a
        /// DispatcherTimer it ticks on the UI thread.
        /// </summary>
        private void ScheduleThreadTabLayoutSync()
        {
            SaveThreadTabLayoutLocal();
            if (_threadTabLayoutSaveDebounce == null)
            {
                _threadTabLayoutSaveDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
                _threadTabLayoutSaveDebounce.Tick += (_, _) =>
                {
                    _threadTabLayoutSaveDebounce.Stop();
                    SyncSettingsToDb();
                };
            }
            _threadTabLayoutSaveDebounce.Stop();
            _threadTabLayoutSaveDebounce.Start();
        }

        /// <summary>
        /// A synchronous version of the layout save. Task.Run runs the async save away from the
        /// caller's synchronization context while GetResult blocks until it finishes. Any error is
        /// swallowed because the local copy has already been written.
        /// </summary>
        internal void PersistThreadTabLayoutNow()
        {
            SaveThreadTabLayoutLocal();
            try
            {
                Task.Run(() => _supabase.SaveUserSettingsAsync(SettingsService.ToDbRow(SettingsService.Current.Theme))).GetAwaiter().GetResult();
            }
            catch { }
        }
        /// <summary>
        /// A tab is added only when room tabs are enabled. The folder badge is applied first so the
        /// tab shows the room's current folder and project.
        /// </summary>
        private void EnsureOpenThreadTab(ThreadRoom room)
        {
            // 별도 팝업창(RoomPopupWindow)으로 이미 열려 있는 방은 메인 창 탭으로 끌어오지 않는다.
            if (IsRoomOpenAsPopup(room.Id)) return;
            if (!SettingsService.LoadUseRoomTab()) return;
            ApplyFolderBadge(room);
            RoomVmHelpers.EnsureOpenRoomTab(OpenThreadTabs, room);
        }

        private void ApplyFolderBadge(ThreadRoom room)
        {
            var folder = Folders.FirstOrDefault(f => f.Id == room.FolderId);
            // A missing folder, or a blank icon or color, falls back to "IconFolder" and a fixed
            // grey; missing folder or project names become empty strings.
            room.FolderIcon = string.IsNullOrWhiteSpace(folder?.Icon) ? "IconFolder" : folder!.Icon!;
            room.FolderColor = string.IsNullOrWhiteSpace(folder?.Color) ? "#94a3b8" : folder!.Color!;
            room.FolderName = folder?.Name ?? "";
            room.ProjectName = Projects.FirstOrDefault(p => p.Id == room.ProjectId)?.Name ?? "";
        }

        /// <summary>
        /// Closes the tabs for the given ids, ignoring null, empty and duplicate ids. If the
        /// selected room is among them, it selects the last remaining tab asynchronously. With no
        /// tab left, it clears the selection and memos and unsubscribes from memo changes.
        /// </summary>
        private void CloseThreadTabs(IEnumerable<string> roomIds)
        {
            var closingIds = roomIds.Where(id => !string.IsNullOrEmpty(id)).ToHashSet();
            if (closingIds.Count == 0) return;
            var closingSelected = SelectedThreadRoom != null && closingIds.Contains(SelectedThreadRoom.Id);
            // 닫으려는 탭을 빼기 전에 닫은 뒤 선택할 탭을 먼저 계산해둔다.
            var selectAfterClose = closingSelected
                ? OpenThreadTabs.LastOrDefault(t => !closingIds.Contains(t.Id))
                : null;
            // Walking backwards keeps RemoveAt from shifting items that are not yet checked. Each
            // removal raises CollectionChanged, which reschedules the layout sync.
            for (var i = OpenThreadTabs.Count - 1; i >= 0; i--)
                if (closingIds.Contains(OpenThreadTabs[i].Id))
                    OpenThreadTabs.RemoveAt(i);
            if (SelectedThreadRoom == null || !closingIds.Contains(SelectedThreadRoom.Id)) return;
            if (selectAfterClose != null)
            {
                FireAndForget(SelectThreadRoomAsync(selectAfterClose), nameof(CloseThreadTabs));
                return;
            }
            SelectedThreadRoom = null;
            MemoMessages.Clear();
            RebuildDisplayList();
            FireAndForget(_supabase.UnsubscribeMemoChangesAsync(), nameof(CloseThreadTabs));
        }
    }
}
