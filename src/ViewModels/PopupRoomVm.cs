/*
 * Keeps one memo room's state for a separate window, apart from the main view model. It loads the
 * room's newest page, pages older memos in by a timestamp cursor, and applies inserts, updates and
 * deletes that the main view model forwards to it. Sends, retries, splits, moves, merges and check
 * toggles write through SupabaseService and then hand the saved row to the main view model. Edit,
 * delete, favorite and pin-toggle run the main view model's commands and then patch the local
 * list. Every change to MemoMessages is followed by RebuildDisplayList, and LoadAsync must finish
 * before older pages can load.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.Views;

namespace TalkRemind_WPF.ViewModels
{
    /// <summary>
    /// 팝업 룸 VM — 별도 창 In-Thread 의 자기 룸 상태를 자체 관리한다.
    /// 메인 In-Thread 가 공유하는 전역 상태와 격리해두고,
    /// 외부 인터페이스(리모트 INSERT/UPDATE/DELETE 반영)만 유지한다.
    /// </summary>
    public class PopupRoomVm : IRoomVm, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Server access for memo rows, uploads, storage usage and the admin and upload-limit flags
        /// read below.
        /// </summary>
        private readonly SupabaseService _supabase;
        private readonly KeyStoreService _keyStore;
        /// <summary>
        /// Shared main view model: display settings are read from it, and each saved row is pushed
        /// to it so the main list and other popups see it.
        /// </summary>
        internal readonly MainViewModel _mainVm;
        internal MainViewModel MainVm => _mainVm;

        // 로컬 UI 상태(INotifyPropertyChanged) — 이 창에서 이 방을 보고 있는 동안에만 의미 있는 값.
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no argument, name becomes the calling member's name, so a property setter raises
        /// its own name.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        // 값이 바뀔 때만 PropertyChanged 를 올린다(메인 Vm Set<T> 와 동일한 가드).
        private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            // Uses the type's default equality, so assigning an equal string or the same reference
            // raises nothing.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(name);
        }

        // 서브폴더 이동 시 옛 Vm 으로부터 이관되는 상태 묶음. LoadAsync 완료 시점에 ApplyCarryOver 로 주입한다.
        internal RoomVmHelpers.RoomCarryOver PendingCarryOver;

        // 이 Vm 인스턴스가 보고 있는 스레드룸.
        private ThreadRoom _room;
        /// <summary>
        /// The room is fixed for this instance; the constructor assigns the field directly, and the
        /// paging guard compares its id with _pagedRoomId.
        /// </summary>
        public ThreadRoom SelectedThreadRoom
        {
            get => _room;
            private set => Set(ref _room, value);
        }

        // MemoMessages/MemoDisplayList 는 메인 MainViewModel 과 동일한 타입·동일한 이름이다.
        public System.Collections.ObjectModel.ObservableCollection<MemoMessage> MemoMessages { get; } = new();
        /// <summary>
        /// Holds the objects BuildDisplayItems derives from MemoMessages; it is cleared and
        /// refilled as a whole by RebuildDisplayList and never edited item by item.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<object> MemoDisplayList { get; } = new();

        // ── 오래된 메모 더 불러오기(페이징) ────────

        private const int MemoPageSize = 50;
        /// <summary>
        /// True only after a page came back full, meaning older memos may still exist.
        /// </summary>
        private bool _hasMoreOlder;
        /// <summary>
        /// True from the start of an older-page fetch until a failure, an empty result, a room
        /// change or the completion hook clears it; while true, HasMoreOlder reads false so the UI
        /// does not start a second fetch.
        /// </summary>
        private bool _isLoadingOlder;
        // 같은-룸 가드 — 로드 시작 시 대상 방 id. 응답 도착 시점에 아직 이 방이 열려 있는지 확인한다.
        private string _pagedRoomId;

        // 메인 MainViewModel.HasMoreOlder와 동일 평가식(_hasMoreOlder && !_isLoadingOlder).
        public bool HasMoreOlder => _hasMoreOlder && !_isLoadingOlder;

        // 오래된 메모를 앞에 붙이기 전/후에 UI(MainWindow.xaml.cs)가 등록하는 훅.
        public Action OnBeforePrependOlder { get; set; }
        /// <summary>
        /// Invoked after older memos have been inserted at the front; the UI is expected to call
        /// OnAfterPrependOlderCompleted from here, or _isLoadingOlder stays true and HasMoreOlder
        /// stays false.
        /// </summary>
        public Action OnAfterPrependOlder { get; set; }

        // 붙이기 완료 시 UI 가 실행해 로딩 상태를 해제하는 훅.
        public Action OnAfterPrependOlderCompleted { get; set; }

        /// <summary>
        /// The memo pinned for this room; its id is stored per room through SettingsService, and
        /// PinMemo, UnpinMemo, UpdatePinnedMessage and MoveMemosAsync change it.
        /// </summary>
        public MemoMessage PinnedMessage
        {
            get => _pinnedMessage;
            private set => Set(ref _pinnedMessage, value);
        }

        private MemoMessage _pinnedMessage;

        // 팝업은 고정 룸(방향 버튼·다른 룸 탐색 없음)이므로 항상 비움.
        public ThreadRoom PreviousThreadRoom => null;
        public string PreviousRoomTooltip => "";
        public bool ShowGoBackButton => false;

        // 메인 MainViewModel.SelectedProject 를 그대로 노출한다.
        public Project SelectedProject => _mainVm.SelectedProject;

        // 메인 CurrentRoomHasAttachments와 동일 평가식(MemoMessages 변경 시 갱신 통지).
        public bool CurrentRoomHasAttachments => MemoMessages.Any(m => m.IsAttachment);

        /// <summary>
        /// Constant true for every instance of this class.
        /// </summary>
        public bool IsPopup => true;

        private bool _isTopMost;
        /// <summary>
        /// Local flag that only raises PropertyChanged; nothing else in this class reads it.
        /// </summary>
        public bool IsTopMost
        {
            get => _isTopMost;
            set => Set(ref _isTopMost, value);
        }

        private bool _hideChecked;
        /// <summary>
        /// Local flag that only raises PropertyChanged; the memo list built here is not filtered by
        /// it.
        /// </summary>
        public bool HideChecked
        {
            get => _hideChecked;
            set => Set(ref _hideChecked, value);
        }

        // 코드블록 사용 여부는 메인 설정을 따른다.
        public bool UseCodeBlock => _mainVm.UseCodeBlock;

        // 말풍선 정렬·시간·링크 카드 설정도 메인 설정을 따른다. 메인 Vm 의 변경 통지를 같은 이름으로 다시 올린다.
        public bool ChatLeftAlign => _mainVm.ChatLeftAlign;
        /// <summary>
        /// These three read through to the main view model on every get, so no local copy can go
        /// stale.
        /// </summary>
        public bool HideMessageTime => _mainVm.HideMessageTime;
        public bool HideCardPreview => _mainVm.HideCardPreview;
        /// <summary>
        /// Re-raises only the three names above; UseCodeBlock and SelectedProject also read through
        /// to the main view model, but their changes are not forwarded.
        /// </summary>
        private void MainVm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Pattern 'is A or B or C' matches any of the three property names.
            if (e.PropertyName is nameof(ChatLeftAlign) or nameof(HideMessageTime) or nameof(HideCardPreview))
                OnPropertyChanged(e.PropertyName);
        }

        // 선택 모드 — 해제 시 모든 메모의 선택/우클릭 강조를 지운다.
        private bool _isSelectionMode;
        /// <summary>
        /// Turning selection mode off clears IsSelected and IsRightClickHighlighted on every loaded
        /// memo before the change is announced.
        /// </summary>
        public bool IsSelectionMode
        {
            get => _isSelectionMode;
            set
            {
                // An unchanged value returns early, so setting false twice does not walk the list
                // again.
                if (_isSelectionMode == value) return;
                _isSelectionMode = value;
                if (!value)
                {
                    foreach (var m in MemoMessages)
                    {
                        m.IsSelected = false;
                        m.IsRightClickHighlighted = false;
                    }
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts at 14 and belongs to this popup only.
        /// </summary>
        private double _bubbleFontSize = 14;
        public double BubbleFontSize
        {
            get => _bubbleFontSize;
            set => Set(ref _bubbleFontSize, value);
        }

        /// <summary>
        /// Input box text; SendMemoAsync trims it and clears it to an empty string after taking it.
        /// </summary>
        private string _newMemoText = "";
        public string NewMemoText
        {
            get => _newMemoText;
            set => Set(ref _newMemoText, value);
        }

        /// <summary>
        /// Draft tag ids for the next memo, mirrored into the main view model per room id.
        /// </summary>
        private string _newMemoTagIds;
        public string NewMemoTagIds
        {
            get => _newMemoTagIds;
            set
            {
                Set(ref _newMemoTagIds, value);
                // Runs even when Set found the value unchanged, so every assignment, including the
                // null written after a send, reaches the main view model's draft for this room.
                _mainVm.SetRoomTagDraft(_room.Id, value);
            }
        }

        /// <summary>
        /// Local drag flag that only raises PropertyChanged.
        /// </summary>
        private bool _isBubbleDragging;
        public bool IsBubbleDragging
        {
            get => _isBubbleDragging;
            set => Set(ref _isBubbleDragging, value);
        }

        // 첨부 대기 파일. 업로드 권한(관리자)이 없으면 드롭된 파일 중 이미지만 전송한다.
        public System.Collections.ObjectModel.ObservableCollection<PendingFileEntry> PendingFiles { get; } = new();

        /// <summary>
        /// Recomputed on each get; the PendingFiles handler in the constructor announces both this
        /// and HasPendingImages.
        /// </summary>
        public bool HasPendingFile => PendingFiles.Count > 0;
        public bool HasPendingImages => PendingFiles.Any(f => f.IsImage);
        /// <summary>
        /// Read from the service on each get with no change notification; SendDroppedFilesAsync
        /// uses it to keep only images for non-admins.
        /// </summary>
        public bool CanUploadFiles => _supabase.IsAdmin;

        /// <summary>
        /// SendMemoAsync decides between a text save and one file upload per pending file.
        /// </summary>
        public IAsyncRelayCommand SendMemoCommand { get; }
        public IAsyncRelayCommand<(string Id, string Content)> EditMemoCommand { get; }
        public IAsyncRelayCommand<string> DeleteMemoCommand { get; }
        public IAsyncRelayCommand<string> ToggleCheckCommand { get; }
        public IAsyncRelayCommand<string> ToggleFavoriteCommand { get; }
        public IAsyncRelayCommand<string> TogglePinCommand { get; }
        public IRelayCommand<string> PinMemoCommand { get; }
        public IRelayCommand UnpinMemoCommand { get; }
        /// <summary>
        /// GoBack and Close below are wired to actions that do nothing when executed.
        /// </summary>
        public IRelayCommand GoBackCommand { get; }
        public IRelayCommand CloseThreadRoomCommand { get; }
        public IRelayCommand<PendingFileEntry> RemovePendingFileCommand { get; }
        public IAsyncRelayCommand<MemoMessage> RetrySendCommand { get; }

        /// <summary>
        /// The single shared ConnectivityService instance, which every save path reports success or
        /// failure to.
        /// </summary>
        public ConnectivityService Connectivity => ConnectivityService.Instance;

        /// <summary>
        /// Only stores references and builds commands; the room's memos appear only after
        /// LoadAsync.
        /// </summary>
        public PopupRoomVm(ThreadRoom room, SupabaseService supabase, KeyStoreService keyStore, MainViewModel mainVm)
        {
            _room = room;
            _supabase = supabase;
            _keyStore = keyStore;
            _mainVm = mainVm;
            // This subscription makes the main view model hold a reference to this instance until
            // Dispose removes it.
            _mainVm.PropertyChanged += MainVm_PropertyChanged;
            SendMemoCommand = new AsyncRelayCommand(SendMemoAsync);
            // The command argument is a tuple, unpacked into id and new content.
            EditMemoCommand = new AsyncRelayCommand<(string Id, string Content)>(args => EditMemoAsync(args.Id, args.Content));
            DeleteMemoCommand = new AsyncRelayCommand<string>(DeleteMemoAsync);
            ToggleCheckCommand = new AsyncRelayCommand<string>(ToggleCheckAsync);
            ToggleFavoriteCommand = new AsyncRelayCommand<string>(ToggleFavoriteAsync);
            TogglePinCommand = new AsyncRelayCommand<string>(TogglePinAsync);

            PinMemoCommand = new RelayCommand<string>(PinMemo);
            UnpinMemoCommand = new RelayCommand(UnpinMemo);

            GoBackCommand = new RelayCommand(() => { });
            CloseThreadRoomCommand = new RelayCommand(() => { });
            RemovePendingFileCommand = new RelayCommand<PendingFileEntry>(f =>
            {
                if (f != null) PendingFiles.Remove(f);
            });
            RetrySendCommand = new AsyncRelayCommand<MemoMessage>(RetrySendAsync);

            // 컬렉션 변화마다 파생 속성 갱신 통지 — 메인 창과 동일 원리(CollectionChanged→HasPendingFile).
            PendingFiles.CollectionChanged += (_, _) =>
            {
                // HasPendingImages is announced with HasPendingFile because any add or remove can
                // change whether an image is still waiting.
                OnPropertyChanged(nameof(HasPendingFile));
                OnPropertyChanged(nameof(HasPendingImages));
            };
            // CurrentRoomHasAttachments scans MemoMessages on every get, so any collection change
            // re-announces it.
            MemoMessages.CollectionChanged += (_, _) => OnPropertyChanged(nameof(CurrentRoomHasAttachments));
        }

        // 이 팝업의 자기 룸을 로드한다 — DB 첫 페이지 조회 → MemoMessages/MemoDisplayList 구성.
        public async Task LoadAsync()
        {
            // With no key nothing happens at all: the list is not cleared and paging flags keep
            // their values.
            var key = _keyStore.GetKey();
            if (key == null) return;

            // 이전 룸 목록이 잠깐 남아 보이지 않도록 로드 전에 비우고 시작한다.
            MemoMessages.Clear();
            // Paging is switched off until the first page arrives, so LoadOlderMessagesAsync
            // returns early during the load.
            _pagedRoomId = null; _hasMoreOlder = false; _isLoadingOlder = false;

            try
            {
                // No cursor is passed for the first request; MemoPageSize caps it at 50 rows.
                var page = await _supabase.LoadMemoRowsPagedAsync(_room.Id, null, MemoPageSize);
                // A null page leaves the emptied list and paging off.
                if (page == null) return;

                // Rows are turned into memos with the key before entering the dispatcher, so the
                // UI block only adds items.
                var msgs = MainViewModel.BuildMemosFromRows(page, key);

                // UI 스레드에서 한 번에 반영한다.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Invoke is synchronous, so LoadAsync does not complete until this block has
                    // run.
                    foreach (var m in msgs) MemoMessages.Add(m);
                    // 페이지가 가득 찼으면 더 오래된 메모가 있을 수 있다.
                    _pagedRoomId = _room.Id;
                    // Example: 50 rows returned means older memos may exist; 49 rows means this
                    // was the whole room.
                    _hasMoreOlder = page.Count == MemoPageSize;
                    OnPropertyChanged(nameof(HasMoreOlder));
                    // The display list is rebuilt before the pin lookup, and UpdatePinnedMessage
                    // needs MemoMessages already filled to find the stored id.
                    RebuildDisplayList();
                    UpdatePinnedMessage();

                    // 서브폴더 이동이 넘겨둔 편집 상태를 이 Vm 에 주입.
                    RoomVmHelpers.ApplyCarryOver(this, PendingCarryOver);
                    // Cleared after use so the carried state is applied once only.
                    PendingCarryOver = null;
                });
            }
            catch { /* ignore */ }
        }

        // ── Load older messages (커서 페이징) ────────────────────
        // 가장 오래된 CreatedAt 을 커서로 이전 페이지를 조회해 목록 앞에 붙인다.
        public async Task LoadOlderMessagesAsync()
        {
            // Returns when there is nothing older, a fetch is already running, or LoadAsync has
            // not set _pagedRoomId.
            if (!_hasMoreOlder || _isLoadingOlder) return;
            if (_pagedRoomId == null || SelectedThreadRoom?.Id != _pagedRoomId) return;
            var key = _keyStore.GetKey();
            if (key == null) return;

            // Takes the smallest CreatedAt string as the cursor; for ISO timestamps in the same
            // format, text order equals time order.
            var oldestTs = MemoMessages
                .Where(m => !string.IsNullOrEmpty(m.CreatedAt))
                .Select(m => m.CreatedAt).OrderBy(t => t).FirstOrDefault();
            // With no timestamp to page from, paging is turned off for good.
            if (oldestTs == null) { _hasMoreOlder = false; OnPropertyChanged(nameof(HasMoreOlder)); return; }

            // The flag is set and announced before the await, so HasMoreOlder reads false during
            // the fetch.
            _isLoadingOlder = true;
            OnPropertyChanged(nameof(HasMoreOlder));
            List<MemoMessageRow> page = null;
            try
            {
                // Uses _pagedRoomId rather than _room.Id so the request matches the room the guard
                // checks later.
                page = await _supabase.LoadMemoRowsPagedAsync(_pagedRoomId, oldestTs, MemoPageSize);
            }
            catch
            {
                // A failed fetch clears only the loading flag; _hasMoreOlder stays true so the
                // user can try again.
                _isLoadingOlder = false;
                OnPropertyChanged(nameof(HasMoreOlder));
                return;
            }

            // 디스패처 지연 동안 다른 방 갔으면 스킵(같은-룸 가드).
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The room-change exit clears the loading flag without announcing HasMoreOlder.
                if (SelectedThreadRoom?.Id != _pagedRoomId) { _isLoadingOlder = false; return; }

                // Rows sharing the cursor timestamp can come back again, so ids already in the
                // list are dropped.
                var existing = new HashSet<string>(MemoMessages.Select(m => m.Id));
                var newMsgs = MainViewModel.BuildMemosFromRows(page, key).Where(m => !existing.Contains(m.Id)).ToList();

                // A full page (50 rows, or more with rows tied to the cursor) means older memos may
                // still exist. A shorter page, such as 37 rows, ends paging.
                _hasMoreOlder = page.Count >= MemoPageSize;
                // Example: 50 rows that are all already loaded give no new memos; paging stops,
                // because the same cursor would bring back the same rows again.
                if (newMsgs.Count == 0) { _hasMoreOlder = false; _isLoadingOlder = false; OnPropertyChanged(nameof(HasMoreOlder)); return; }

                OnBeforePrependOlder?.Invoke();
                // Inserting from the last item to the first at index 0 keeps newMsgs order at the
                // front: [a, b, c] is inserted c, b, a and the list then starts a, b, c.
                for (int i = newMsgs.Count - 1; i >= 0; i--) MemoMessages.Insert(0, newMsgs[i]);
                RebuildDisplayList();

                // 붙이기 실행 전에 완료 핸들러를 예약하고, UI 의 OnAfterPrependOlder 완료 경로에서 실행한다.
                OnAfterPrependOlderCompleted = () =>
                {
                    _isLoadingOlder = false;
                    OnPropertyChanged(nameof(HasMoreOlder));
                };
                // The completion hook is assigned before this call, so the UI finds it set whether
                // it calls it at once or later; _isLoadingOlder is cleared only there on this
                // path.
                OnAfterPrependOlder?.Invoke();
            });
        }

        /// <summary>
        /// Rebuilds all display items from scratch on the caller's thread; every change to
        /// MemoMessages in this class is followed by a call here.
        /// </summary>
        private void RebuildDisplayList()
        {
            var items = MainViewModel.BuildDisplayItems(MemoMessages);
            MemoDisplayList.Clear();
            foreach (var item in items) MemoDisplayList.Add(item);
        }

        // 메인이 이 팝업 룸의 INSERT 를 전달한다. 동일 id 가 이미 있으면 무시.
        public void ApplyRemoteInsert(MemoMessageRow row)
        {
            // Without a key the forwarded row is dropped.
            var key = _keyStore.GetKey();
            if (key == null) return;

            // The collection expression wraps the single row in a list so the shared builder can
            // be reused.
            var msgs = MainViewModel.BuildMemosFromRows([row], key);
            if (msgs.Count == 0) return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                // The id check runs on the UI thread, so a row already present, such as a file
                // memo SendFileToOwnRoomAsync has swapped in under its saved id, is not added
                // twice.
                if (MemoMessages.Any(m => m.Id == msgs[0].Id)) return;
                // The new memo is appended at the end of the list, not placed by CreatedAt.
                MemoMessages.Add(msgs[0]);
                RebuildDisplayList();
            });
        }

        /// <summary>
        /// Applies only to memos already loaded; an id not in MemoMessages is ignored, and a match
        /// is replaced by a newly built object at the same index.
        /// </summary>
        public void ApplyRemoteUpdate(MemoMessageRow row)
        {
            var key = _keyStore.GetKey();
            if (key == null) return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                var existing = MemoMessages.FirstOrDefault(m => m.Id == row.Id);
                if (existing == null) return;
                var msgs = MainViewModel.BuildMemosFromRows([row], key);
                if (msgs.Count == 0) return;
                var idx = MemoMessages.IndexOf(existing);
                MemoMessages[idx] = msgs[0];
                RebuildDisplayList();
            });
        }

        /// <summary>
        /// Removes only the memo with this id; replies stay, unlike DeleteMemoAsync, which also
        /// removes descendants.
        /// </summary>
        public void ApplyRemoteDelete(string id)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var existing = MemoMessages.FirstOrDefault(m => m.Id == id);
                if (existing != null) { MemoMessages.Remove(existing); RebuildDisplayList(); }
            });
        }

        // ── 입력 영역 — 텍스트/파일 ──

        private async Task SendMemoAsync()
        {
            // A null input counts as empty.
            var text = NewMemoText?.Trim() ?? "";

            // Empty text with no files does nothing and leaves the draft tags alone.
            if (string.IsNullOrEmpty(text) && PendingFiles.Count == 0)
                return;

            if (PendingFiles.Count == 0)
            {
                // Text and tags are captured and the inputs cleared before the await, so the box
                // empties at once; writing null to NewMemoTagIds also clears the main view model's
                // draft.
                var tagIdsText = NewMemoTagIds;
                NewMemoText = "";
                NewMemoTagIds = null;
                await SaveTextToOwnRoomAsync(text, tagIdsText);
            }
            else
            {
                var key = _keyStore.GetKey();
                // Without a key this returns before clearing anything, so text, tags and pending
                // files all stay.
                if (key == null) return;

                var pendingTagIds = NewMemoTagIds;
                var pendingText = text;
                NewMemoText = "";
                NewMemoTagIds = null;

                // 입력 텍스트는 각 파일의 캡션으로 함께 전송한다.
                var files = PendingFiles.ToList();
                // The snapshot is taken before clearing; files are then sent one at a time, each
                // with the same caption and tags, so three files with text "hi" make three memos
                // captioned "hi".
                PendingFiles.Clear();
                foreach (var f in files)
                    await SendFileToOwnRoomAsync(f, pendingText, pendingTagIds);
            }
        }

        // 이 팝업의 자기 룸에 텍스트를 추가한다 — DB 추가 + touch_thread_room + 메인 반영 + 미리보기 갱신.
        // 실패 시 전송 실패 표시가 붙은 임시 메모를 남긴다.
        public async Task SaveTextToOwnRoomAsync(string text, string tagIds = null, string parentId = null)
        {
            // Trimmed again because the public entry points call this directly.
            text = (text ?? "").Trim();
            if (text.Length == 0) return;
            var key = _keyStore.GetKey();
            if (key == null) return;

            MemoMessageRow row;
            try
            {
                // Positional arguments: unchecked, not an attachment, size 0, matching the
                // Checked, IsAttachment and size values other AddMemoAsync calls in this class
                // pass in these places.
                row = await _supabase.AddMemoAsync(
                    _room.Id,
                    CryptoService.Encrypt(key, text),
                    false,
                    false,
                    0,
                    tagIds, parentId);
                if (string.IsNullOrEmpty(row.CreatedAt))
                    row.CreatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
                ConnectivityService.Instance.ReportSuccess();
                // A failed touch is ignored because the memo itself is already saved.
                try { await _supabase.TouchThreadRoomAsync(_room.Id); } catch { }
            }
            catch (Exception ex)
            {
                // On failure a local-only memo with a new GUID and IsSendFailed is shown with
                // plain text content; RetrySendAsync can save it later.
                ConnectivityService.Instance.ReportFailure(ex);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MemoMessages.Add(new MemoMessage
                    {
                        Id = Guid.NewGuid().ToString(),
                        ThreadRoomId = _room.Id,
                        Content = text,
                        TagIds = tagIds,
                        ParentId = parentId,
                        IsSendFailed = true,
                        CreatedAt = DateTime.UtcNow.ToString("o")
                    });
                    RebuildDisplayList();
                });
                // The main view model is not told about a failed send.
                return;
            }

            // 메인 UI 및 다른 팝업 반영.
            _mainVm.ApplyInsertToOpenPopups(row);
            _mainVm.HandleRemoteInsert(row);
            var updatedRoom = _mainVm.ThreadRooms.FirstOrDefault(r => r.Id == _room.Id);
            // The room preview refreshes only if the main view model's ThreadRooms contains this
            // room.
            if (updatedRoom != null) await _mainVm.RefreshExternalRoomPreviewAsync(updatedRoom);
            // 빠른 메모룸이면 메인에 변경 신호.
            if (_room.IsQuickNotes) _mainVm.RaiseQuickNotesMaybeChanged();
        }

        /// <summary>
        /// Same as SaveTextToOwnRoomAsync with no parent, so quick notes also trigger
        /// RaiseQuickNotesMaybeChanged when this is the quick notes room.
        /// </summary>
        public Task SaveQuickNoteAsync(string text, string tagIds = null)
            => SaveTextToOwnRoomAsync(text, tagIds);

        // 메인 SendPlainMessageAsync 대응 — 이 Vm 의 자기 방에 직접 저장한다.
        public async Task SendPlainMessageAsync(string text, bool useDraftTags = false)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0) return;
            string tagIds = null;
            // Draft tags are used only when asked for, and are then consumed and cleared.
            if (useDraftTags) { tagIds = NewMemoTagIds; NewMemoTagIds = null; }
            await SaveTextToOwnRoomAsync(text, tagIds);
        }

        // 메인 AddReplyAsync 대응 — 이 Vm 이 보고 있는 룸에 답글을 추가한다.
        public async Task AddReplyAsync(string parentId, string text)
        {
            text = (text ?? "").Trim();
            // A reply needs both text and a parent id and is saved with no tags.
            if (text.Length == 0 || string.IsNullOrEmpty(parentId)) return;
            await SaveTextToOwnRoomAsync(text, null, parentId);
        }

        // 드롭된 파일을 자기 룸으로 전송한다 — 업로드 권한이 없으면 이미지만 전송.
        public async Task SendDroppedFilesAsync(System.Collections.Generic.IList<PendingFileEntry> files)
        {
            // Null or empty input returns at once.
            if (files == null || files.Count == 0) return;
            // Without upload rights, non-image files are dropped without notice.
            var toUpload = CanUploadFiles ? files.ToList() : files.Where(f => f.IsImage).ToList();
            foreach (var f in toUpload)
                await SendFileToOwnRoomAsync(f, "", null);
        }

        /// <summary>
        /// Checks size and quota, shows a temporary uploading memo, uploads the file, saves the
        /// memo row, then swaps the temporary memo for the saved one.
        /// </summary>
        private async Task SendFileToOwnRoomAsync(PendingFileEntry f, string caption, string tagIds)
        {
            var filePath = f.FilePath;
            if (string.IsNullOrEmpty(filePath)) return;
            var key = _keyStore.GetKey();
            if (key == null) return;

            var fileName = f.FileName;
            var mime = f.Mime;
            // Image status comes from the MIME prefix, case-insensitive; a null MIME counts as not
            // an image.
            var isImage = mime?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true;
            var size = new System.IO.FileInfo(filePath).Length;

            // 52_428_800 bytes is 50 × 1024 × 1024; a 60 MB file shows "60.0 MB" and is not sent
            // unless the account is exempt.
            if (!_supabase.IsUploadLimitExempt && size > 52_428_800)
            {
                Application.Current.Dispatcher.Invoke(() =>
                    ConfirmDialog.Alert("업로드 불가", $"파일 크기가 최대 업로드 용량(50 MB)을 초과합니다.\n현재 파일: {size / 1024.0 / 1024.0:F1} MB", "확인", "IconPaperclip"));
                return;
            }

            long usedBytes = 0;
            // If usage cannot be read it counts as zero, so only the per-file check applies.
            try { usedBytes = await _supabase.GetMyStorageBytesAsync(); } catch { }
            // 209_715_200 bytes is 200 × 1024 × 1024; with 190 MB used, a 15 MB file makes 205 MB
            // and is refused.
            if (!_supabase.IsUploadLimitExempt && usedBytes + size > 209_715_200)
            {
                Application.Current.Dispatcher.Invoke(() =>
                    ConfirmDialog.Alert("스토리지 한도 초과", $"스토리지 한도(200 MB)를 초과합니다.\n현재 사용량: {usedBytes / 1024.0 / 1024.0:F1} MB / 200 MB", "확인", "IconDatabase"));
                return;
            }

            // 업로드 중 임시 표시(이미지는 로컬 파일로 미리보기).
            var temp = new MemoMessage
            {
                Id = Guid.NewGuid().ToString(),
                ThreadRoomId = _room.Id,
                Content = AttachmentInfo.Format("", fileName, mime, size, caption),
                TagIds = tagIds,
                IsUploading = true,
                UploadLocalPath = isImage ? filePath : "",
                CreatedAt = DateTime.UtcNow.ToString("o")
            };
            // Added before the upload so the user sees progress; the content has an empty URL, and
            // images preview from the local path.
            MemoMessages.Add(temp);
            RebuildDisplayList();

            string url;
            try
            {
                // The returned URL is written into the memo content below.
                url = await R2UploadService.UploadAsync(filePath, _room.Id, mime);
            }
            catch (StorageQuotaExceededException)
            {
                // Quota and other upload errors both remove the temporary memo and show a dialog;
                // nothing is saved to the database.
                MemoMessages.Remove(temp);
                RebuildDisplayList();
                Application.Current.Dispatcher.Invoke(() =>
                    ConfirmDialog.Alert("스토리지 한도 초과", "스토리지 한도(200 MB)를 초과했습니다.", "확인", "IconDatabase"));
                return;
            }
            catch (Exception ex)
            {
                MemoMessages.Remove(temp);
                RebuildDisplayList();
                Application.Current.Dispatcher.Invoke(() =>
                    ConfirmDialog.Alert("업로드 오류", "파일 업로드에 실패했습니다.\n" + ex.Message, "확인", "IconPaperclip"));
                return;
            }

            // The final content uses the same fields as the temporary one, with the uploaded URL
            // filled in.
            var content = AttachmentInfo.Format(url, fileName, mime, size, caption);

            MemoMessageRow row;
            try
            {
                // Saved as an attachment with the file size.
                row = await _supabase.AddMemoAsync(
                    _room.Id,
                    CryptoService.Encrypt(key, content),
                    false,
                    true,
                    size,
                    tagIds);
                if (string.IsNullOrEmpty(row.CreatedAt))
                    row.CreatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
                ConnectivityService.Instance.ReportSuccess();
                try { await _supabase.TouchThreadRoomAsync(_room.Id); } catch { }
            }
            catch (Exception ex)
            {
                ConnectivityService.Instance.ReportFailure(ex);
                // After a database failure the memo stays with the final content and IsSendFailed,
                // so RetrySendAsync saves that content again without uploading the file a second
                // time.
                temp.IsUploading = false;
                temp.Content = content;
                temp.IsSendFailed = true;
                RebuildDisplayList();
                return;
            }

            // The temporary memo is replaced at its own index; if it is gone, nothing is swapped
            // in.
            var tempIdx = MemoMessages.IndexOf(temp);
            if (tempIdx >= 0)
            {
                MemoMessages[tempIdx] = new MemoMessage
                {
                    Id = row.Id,
                    ThreadRoomId = row.ThreadRoomId,
                    Content = content,
                    Checked = false,
                    SortOrder = row.SortOrder,
                    CreatedAt = row.CreatedAt,
                    TagIds = row.TagIds ?? row.TagId
                };
                RebuildDisplayList();
            }

            // The main view model and other popups get the saved row; ApplyRemoteInsert skips it
            // here because the id is already present.
            _mainVm.ApplyInsertToOpenPopups(row);
            _mainVm.HandleRemoteInsert(row);
            var updatedRoom = _mainVm.ThreadRooms.FirstOrDefault(r => r.Id == _room.Id);
            if (updatedRoom != null) await _mainVm.RefreshExternalRoomPreviewAsync(updatedRoom);
        }

        // ── 재전송 — 전송 실패 표시가 붙은 메모를 다시 저장한다.
        public async Task RetrySendAsync(MemoMessage m)
        {
            // Skips a null memo, one already retrying, or one not marked failed.
            if (m == null || m.IsRetrying || !m.IsSendFailed) return;
            var key = _keyStore.GetKey();
            if (key == null) return; // 실패 표시는 그대로 유지.

            // IsRetrying guards against a second run until finally clears it.
            m.IsRetrying = true;
            m.IsSendFailed = false; // 시도 중에는 오류 배지를 잠깐 거둔다.
            try
            {
                // Resends the stored content, attachment flag, size, tags and parent, so a failed
                // file memo is saved with its existing URL.
                var row = await _supabase.AddMemoAsync(
                    _room.Id,
                    CryptoService.Encrypt(key, m.Content),
                    false,
                    m.IsAttachment,
                    m.Attachment?.Size ?? 0,
                    m.TagIds,
                    m.ParentId);
                if (string.IsNullOrEmpty(row.CreatedAt))
                    row.CreatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
                ConnectivityService.Instance.ReportSuccess();
                try { await _supabase.TouchThreadRoomAsync(_room.Id); } catch { }

                // 임시 항목을 실제 저장된 행으로 교체한다.
                var idx = MemoMessages.IndexOf(m);
                // If the memo was removed meanwhile, no replacement is made, but the row is still
                // pushed to the main view model below.
                if (idx >= 0)
                {
                    MemoMessages[idx] = new MemoMessage
                    {
                        Id = row.Id,
                        ThreadRoomId = row.ThreadRoomId,
                        Content = m.Content,
                        Checked = false,
                        SortOrder = row.SortOrder,
                        CreatedAt = row.CreatedAt,
                        TagIds = row.TagIds ?? row.TagId,
                        ParentId = row.ParentId
                    };
                    RebuildDisplayList();
                }
                _mainVm.ApplyInsertToOpenPopups(row);
                _mainVm.HandleRemoteInsert(row);
                var updatedRoom = _mainVm.ThreadRooms.FirstOrDefault(r => r.Id == _room.Id);
                if (updatedRoom != null) await _mainVm.RefreshExternalRoomPreviewAsync(updatedRoom);
            }
            catch (Exception ex)
            {
                // Only the failure badge is restored; the memo keeps its position and temporary
                // id.
                ConnectivityService.Instance.ReportFailure(ex);
                // 같은 자리에 실패 배지로 되돌린다.
                m.IsSendFailed = true;
            }
            finally
            {
                m.IsRetrying = false;
            }
        }

        // 태그 수정 — 메인 경로를 재사용한다.
        public async Task UpdateMemoTagsAsync(string id, string tagIds)
        {
            // This popup's own memo instance, or null when it is not loaded, is passed along.
            await _mainVm.UpdateMemoTagsForMessageAsync(id, tagIds,
                MemoMessages.FirstOrDefault(m => m.Id == id));
        }

        // ── 메모 편집/삭제 — 메인 명령 경로를 그대로 재사용 ────────────────────

        private async Task EditMemoAsync(string id, string content)
        {
            // After the main edit command, the local copy is trimmed at the end, so "abc\n \t"
            // becomes "abc".
            await _mainVm.EditMemoCommand.ExecuteAsync((id, content));
            // 메인의 편집 명령은 이 Vm 의 캐시를 갱신하지 않으므로 자기 행을 직접 보정한다.
            var msg = MemoMessages.FirstOrDefault(x => x.Id == id);
            if (msg != null)
            {
                msg.Content = content.TrimEnd('\r', '\n', ' ', '\t');
                RebuildDisplayList();
            }
        }

        /// <summary>
        /// Removes the memo and all replies below it from this popup after the main delete command
        /// runs.
        /// </summary>
        private async Task DeleteMemoAsync(string id)
        {
            var msg = MemoMessages.FirstOrDefault(x => x.Id == id);

            // 자손 메모(답글의 답글 포함) 수집 — 명령 호출 전에 삭제 대상을 확정한다.
            var descendants = new List<MemoMessage>();
            // Breadth-first walk of ParentId links: if A has reply B and B has reply C, deleting A
            // collects [B, C].
            var q = new Queue<string>();
            q.Enqueue(id);
            while (q.Count > 0)
            {
                var pid = q.Dequeue();
                foreach (var c in MemoMessages.Where(x => x.ParentId == pid).ToList())
                {
                    descendants.Add(c);
                    q.Enqueue(c.Id);
                }
            }

            await _mainVm.DeleteMemoCommand.ExecuteAsync(id);
            // 팝업 캐시에서 대상과 자손을 제거한다.
            if (msg != null) MemoMessages.Remove(msg);
            // Each descendant is removed locally whether or not it was found by the walk's id
            // match elsewhere.
            foreach (var c in descendants) MemoMessages.Remove(c);
            // The display list is rebuilt only when something was removed.
            if (msg != null || descendants.Count > 0)
                RebuildDisplayList();
        }

        // ── 체크/즐겨찾기/고정 ──

        private async Task ToggleCheckAsync(string id)
        {
            var msg = MemoMessages.FirstOrDefault(x => x.Id == id);
            if (msg == null) return;
            // The flip is shown before the server call; on failure it is flipped back, so a memo
            // checked locally returns to unchecked.
            msg.Checked = !msg.Checked;
            RebuildDisplayList();
            try { await _supabase.SetMemoCheckedAsync(id, msg.Checked); }
            catch { msg.Checked = !msg.Checked; RebuildDisplayList(); return; } // 동기화 실패 → 롤백
            // The preview refreshes only after a successful save.
            var room = _mainVm.ThreadRooms.FirstOrDefault(r => r.Id == _room.Id);
            if (room != null) await _mainVm.RefreshExternalRoomPreviewAsync(room);
        }
        /// <summary>
        /// Favorite and pin toggles run the main view model's commands; this popup's list is not
        /// patched here.
        /// </summary>
        private async Task ToggleFavoriteAsync(string id) => await _mainVm.ToggleFavoriteCommand.ExecuteAsync(id);
        private async Task TogglePinAsync(string id) => await _mainVm.TogglePinCommand.ExecuteAsync(id);

        /// <summary>
        /// One pinned memo per room, stored through SettingsService by room id; pinning the pinned
        /// memo again unpins it.
        /// </summary>
        private void PinMemo(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            var msg = MemoMessages.FirstOrDefault(m => m.Id == id);
            if (msg == null) return;
            // The old pin's flag is cleared first so two memos never show as pinned.
            if (_pinnedMessage != null) _pinnedMessage.IsPinned = false;
            // Example: A pinned, pin A again leaves nothing pinned; A pinned, pin B leaves B
            // pinned and A unflagged.
            if (_pinnedMessage?.Id == id)
            {
                // 동일 메모 재고정 — 해제(토글).
                SettingsService.SavePinnedMessageId(_room.Id, null);
                PinnedMessage = null;
            }
            else
            {
                SettingsService.SavePinnedMessageId(_room.Id, id);
                msg.IsPinned = true;
                PinnedMessage = msg;
            }
            // 설정 변경을 DB에 반영해 새로고침 후에도 유지되도록 한다.
            _mainVm.SyncSettingsToDb();
        }

        /// <summary>
        /// Clears the flag, the stored id and the property, then syncs settings, even when nothing
        /// was pinned.
        /// </summary>
        private void UnpinMemo()
        {
            if (_pinnedMessage != null) _pinnedMessage.IsPinned = false;
            SettingsService.SavePinnedMessageId(_room.Id, null);
            PinnedMessage = null;
            // 설정 변경을 DB에 반영한다.
            _mainVm.SyncSettingsToDb();
        }

        /// <summary>
        /// Restores the pin from settings after a load; when the stored id is not among loaded
        /// memos, the setting is cleared and PinnedMessage becomes null.
        /// </summary>
        private void UpdatePinnedMessage()
        {
            var msgId = SettingsService.LoadPinnedMessageId(_room.Id);
            if (msgId != null)
            {
                var msg = MemoMessages.FirstOrDefault(m => m.Id == msgId);
                if (msg == null)
                    SettingsService.SavePinnedMessageId(_room.Id, null); // 메모가 삭제됨
                else
                    msg.IsPinned = true;
                PinnedMessage = msg;
            }
            else
            {
                PinnedMessage = null;
            }
        }

        // ── 다중 메모 조작 ──

        // 서버 Delete + 자기 캐시 Remove.
        public async Task BulkDeleteMemosAsync(IEnumerable<string> ids)
        {
            // Ids are deduplicated; each server delete is tried, errors are ignored per id, and
            // the loaded targets are removed locally in every case.
            var idSet = ids.ToHashSet();
            var targets = MemoMessages.Where(m => idSet.Contains(m.Id)).ToList();
            foreach (var id in idSet)
            {
                try { await _supabase.DeleteMemoAsync(id); } catch { }
            }
            foreach (var m in targets) MemoMessages.Remove(m);
            RebuildDisplayList();
        }

        // 메인 경로는 메인 목록에 없는 메모를 저장하지 않으므로 이 Vm 의 체크 경로를 쓴다.
        public Task BulkSetCheckedAsync(List<MemoMessage> msgs, bool value)
            => Task.WhenAll(msgs.Where(m => m.Checked != value).Select(m => ToggleCheckAsync(m.Id)).ToList());

        // ── 한 줄씩 분할 — 첫 줄은 원본에 남기고 나머지 줄을 새 메모로 추가한다 ──
        public async Task SplitMemoByLinesAsync(string messageId)
        {
            // Returns without change if the memo is missing, cannot be split, no key exists, or it
            // has fewer than two lines.
            var msg = MemoMessages.FirstOrDefault(x => x.Id == messageId);
            if (msg == null) return;
            if (!MainViewModel.CanSplitMemo(msg)) return;
            var key = _keyStore.GetKey();
            if (key == null) return;
            var roomId = _room.Id;
            var lines = MainViewModel.SplitIntoLines(msg.Content);
            if (lines.Count < 2) return;

            // IsSplitting is reset in finally on every exit path, including early returns.
            msg.IsSplitting = true;
            try
            {
                // 원본 시각 바로 뒤의 고유 시각을 지정해 정렬 순서를 유지한다.
                if (!DateTimeOffset.TryParse(msg.CreatedAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var baseUtc))
                    baseUtc = DateTimeOffset.UtcNow;

                var created = new List<MemoMessage>();
                // The first line always stays in the original; lines whose save fails are appended
                // here too.
                var keep = new List<string> { lines[0] };
                for (int i = 1; i < lines.Count; i++)
                {
                    try
                    {
                        // Each new memo takes the original's Checked value.
                        var row = await _supabase.AddMemoAsync(
                            roomId, CryptoService.Encrypt(key, lines[i]), msg.Checked, false, 0);
                        // Ten ticks is one microsecond, so line i gets the original time plus i
                        // µs: 12:00:00.000000 becomes .000001, .000002 and so on, keeping the
                        // split lines in order after the original.
                        var ts = ToDbTimestamp(baseUtc.AddTicks(i * 10));
                        try { await _supabase.UpdateMemoCreatedAtAsync(row.Id, ts); }
                        catch { ts = row.CreatedAt ?? ToDbTimestamp(baseUtc.AddTicks(i * 10)); }
                        created.Add(new MemoMessage
                        {
                            Id = row.Id,
                            ThreadRoomId = roomId,
                            Content = lines[i],
                            Checked = msg.Checked,
                            CreatedAt = ts
                        });
                    }
                    catch { keep.Add(lines[i]); }
                }
                // When no line was saved, the original memo is left untouched.
                if (created.Count == 0) return;

                // 원본 메모를 첫 줄과 저장되지 않은 줄만 남기도록 갱신.
                var remaining = string.Join("\n", keep);
                // If this update fails, the method returns before changing the local list.
                try { await _supabase.UpdateMemoContentAsync(msg.Id, CryptoService.Encrypt(key, remaining), false); }
                catch { return; }
                msg.Content = remaining;
                foreach (var nm in created)
                    if (!MemoMessages.Any(x => x.Id == nm.Id)) MemoMessages.Add(nm);
                // New memos are added only if a forwarded insert has not already put them in.
                RebuildDisplayList();
            }
            finally
            {
                msg.IsSplitting = false;
            }
        }

        // 선택된 메모(IsSelected)의 id 를 모으고 선택 모드를 해제한다.
        public List<string> TakeSelectedMemoIdsAndExitSelectionMode()
        {
            // Blank ids are skipped; ids are taken before leaving selection mode, because that
            // clears every IsSelected flag.
            var ids = MemoMessages.Where(m => m.IsSelected)
                .Select(m => m.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToList();
            IsSelectionMode = false;
            return ids;
        }

        // 선택된 메모들을 target 룸으로 이동 — 대상 룸에 INSERT 후 원본을 DELETE 한다.
        public async Task MoveMemosAsync(string targetRoomId, IReadOnlyList<string> memoIds)
        {
            // Nothing happens without a key, with no ids, or when none of the ids are loaded.
            var key = _keyStore.GetKey(); if (key == null) return;
            var movingIds = new HashSet<string>(memoIds);
            if (movingIds.Count == 0) return;

            var selected = MemoMessages.Where(m => movingIds.Contains(m.Id)).ToList();
            if (selected.Count == 0) return;

            // UI 에서는 먼저 제거한다.
            for (int i = MemoMessages.Count - 1; i >= 0; i--)
                if (movingIds.Contains(MemoMessages[i].Id)) MemoMessages.RemoveAt(i);
            // Memos are removed locally before any server call, and a moving pinned memo is
            // unpinned in the view.
            RebuildDisplayList();
            if (_pinnedMessage != null && movingIds.Contains(_pinnedMessage.Id))
            {
                _pinnedMessage.IsPinned = false;
                PinnedMessage = null;
            }

            // 내용이 빈 메모는 옮기지 않고 삭제만 한다.
            var failed = new List<MemoMessage>();
            foreach (var m in selected)
            {
                // An empty memo is deleted rather than copied.
                if (string.IsNullOrEmpty(m.Content))
                {
                    try { await _supabase.DeleteMemoAsync(m.Id); }
                    catch { failed.Add(m); }
                    continue;
                }
                try
                {
                    var encrypted = CryptoService.Encrypt(key, m.Content);
                    // The copy keeps content, check state and tags but gets a new id and timestamp
                    // in the target room.
                    var newRow = await _supabase.AddMemoAsync(targetRoomId, encrypted, m.Checked, false, 0, m.TagIds);
                    if (string.IsNullOrEmpty(newRow.CreatedAt))
                        newRow.CreatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");

                    // 대상 룸의 로컬 캐시는 메인 Vm 이 소유 — 그 캐시에 반영.
                    _mainVm.HandleRemoteInsert(newRow);

                    try { await _supabase.DeleteMemoAsync(m.Id); }
                    catch
                    {
                        // 원본 삭제 실패 → 대상 룸에 들어간 사본 제거 후 원본 복귀.
                        try { await _supabase.DeleteMemoAsync(newRow.Id); } catch { }
                        // When the original cannot be deleted, the copy is removed and the memo
                        // counts as failed.
                        failed.Add(m);
                    }
                }
                catch { failed.Add(m); }
            }

            // 이동 실패분은 목록에 되돌린다.
            if (failed.Count > 0)
            {
                // Failed memos return at the end of the list, not at their old positions.
                foreach (var m in failed) MemoMessages.Add(m);
                RebuildDisplayList();
            }

            try { await _supabase.TouchThreadRoomAsync(targetRoomId); } catch { }

            // 목적지/원본 룸 미리보기 갱신.
            var tasks = new List<Task>();
            var targetRoom = _mainVm.ThreadRooms.FirstOrDefault(r => r.Id == targetRoomId);
            if (targetRoom != null)
                tasks.Add(_mainVm.RefreshExternalRoomPreviewAsync(targetRoom));
            // The source preview refreshes only if at least one memo left: 3 selected with 1
            // failed refreshes it, 2 of 2 failed does not.
            if (selected.Count > failed.Count)
                tasks.Add(_mainVm.RefreshExternalRoomPreviewAsync(_room));
            if (tasks.Count > 0)
                await Task.WhenAll(tasks);
        }

        // 선택한 메모(sourceIds)의 내용과 태그를 dest 메모에 합치고 sources 를 삭제한다.
        public async Task MergeMemosAsync(string destId, IReadOnlyList<string> sourceIds)
        {
            // Needs a key and a loaded destination; missing sources and the destination itself are
            // skipped.
            var key = _keyStore.GetKey(); if (key == null) return;
            var dest = MemoMessages.FirstOrDefault(m => m.Id == destId);
            if (dest == null) return;
            var sources = sourceIds.Select(id => MemoMessages.FirstOrDefault(m => m.Id == id))
                .Where(m => m != null && m.Id != destId).Cast<MemoMessage>().ToList();
            if (sources.Count == 0) return;

            var originalContent = dest.Content;
            var merged = MainViewModel.BuildMergedContent(originalContent, sources.Select(s => s.Content));
            var originalTagIds = dest.TagIds;
            var mergedTagIds = MainViewModel.BuildMergedTagIds(originalTagIds, sources.Select(s => s.TagIds));
            // String != compares values, so equal tag lists in new strings count as unchanged.
            bool tagsChanged = mergedTagIds != originalTagIds;
            // Nothing changes when neither content nor tags would differ.
            if (merged == originalContent && !tagsChanged) return;

            // Positions are recorded before removal and sorted ascending, so reinserting in that
            // order puts each memo back: sources at 2 and 5 go back to 2 then 5.
            var positions = sources
                .Select(s => (Idx: MemoMessages.IndexOf(s), Msg: s))
                .Where(p => p.Idx >= 0)
                .OrderBy(p => p.Idx)
                .ToList();

            // The merge is shown before saving and is reverted if the destination update fails.
            dest.Content = merged;
            if (tagsChanged)
                dest.TagIds = mergedTagIds;
            var sourceIdSet = new HashSet<string>(sources.Select(s => s.Id));
            for (int i = MemoMessages.Count - 1; i >= 0; i--)
                if (sourceIdSet.Contains(MemoMessages[i].Id)) MemoMessages.RemoveAt(i);
            RebuildDisplayList();

            try
            {
                // Content is saved before tags; a tag failure also restores the old content
                // locally.
                await _supabase.UpdateMemoContentAsync(destId, CryptoService.Encrypt(key, merged), false);
                if (tagsChanged) await _supabase.UpdateMemoTagsAsync(destId, mergedTagIds);
            }
            catch
            {
                dest.Content = originalContent;
                if (tagsChanged) dest.TagIds = originalTagIds;
                foreach (var (idx, msg) in positions)
                    MemoMessages.Insert(Math.Min(idx, MemoMessages.Count), msg);
                RebuildDisplayList();
                return;
            }

            var deleteFailed = new List<(int Idx, MemoMessage Msg)>();
            // Sources are deleted only after the destination saved; a source whose delete fails is
            // put back at its old position, while the destination keeps the merged text.
            foreach (var (idx, m) in positions)
            {
                try { await _supabase.DeleteMemoAsync(m.Id); }
                catch { deleteFailed.Add((idx, m)); }
            }

            if (deleteFailed.Count > 0)
            {
                foreach (var (idx, msg) in deleteFailed.OrderBy(p => p.Idx))
                    MemoMessages.Insert(Math.Min(idx, MemoMessages.Count), msg);
                RebuildDisplayList();
            }
        }

        /// <summary>
        /// Releases the main view model's PropertyChanged handler wired in the constructor; the
        /// other handlers are on this instance's own collections.
        /// </summary>
        public void Dispose() => _mainVm.PropertyChanged -= MainVm_PropertyChanged;

        /// <summary>
        /// Converts to UTC and writes six fraction digits with a literal +00:00; a time of 03:00:00
        /// at +09:00 becomes 18:00:00.000000+00:00 on the previous day.
        /// </summary>
        internal static string ToDbTimestamp(DateTimeOffset t)
            => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'+00:00'", CultureInfo.InvariantCulture);
    }
}
