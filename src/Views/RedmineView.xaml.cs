/*
 * Hosts a two-pane Redmine issue tracker: a searchable left list of tracked issues that can be
 * reordered by dragging, and a right pane showing one issue's header, parent, child and related
 * issues. Reload binds the list to the tracker's Issues collection, polls the server, then reopens
 * the issue chosen earlier in the session. LoadDetailAsync paints the right pane; it takes a
 * matching prefetch from StartDetailPrefetch if there is one, and uses a sequence counter so only
 * the newest call writes to the UI. A card press only records a pending drag. Moving past the
 * system drag threshold starts a ReorderDrag with mouse capture, and releasing commits the new
 * order and restores the selection held before the press. The hide-done and hide-other-assignee
 * toggles are persisted and re-filter the child and relation cards through UpdateIssueCards.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;
using TalkRemind_WPF.Converters;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views
{
    public partial class RedmineView : UserControl
    {
        /// <summary>
        /// Raised only by the close button; the host decides what closing the panel means.
        /// </summary>
        public event EventHandler? CloseRequested;
        /// <summary>
        /// Null whenever DataContext is not a MainViewModel; members that use Vm! assume the view
        /// model is already attached.
        /// </summary>
        private MainViewModel? Vm => DataContext as MainViewModel;

        /// <summary>강조 표시할 연결 일감 ID.</summary>
        private List<int> _highlightIds = new();

        /// <summary>
        /// One shared converter serves StatusBrush for both the text colour and the badge
        /// background.
        /// </summary>
        private static readonly RedmineStatusToBrushConverter StatusConv = new();
        /// <summary>
        /// Minimum widths for the splitter: the left list never goes below 180, and it may not grow
        /// so far that less than 320 is left for the rest.
        /// </summary>
        private const double _leftMin = 180;
        private const double _midMin = 320;
        /// <summary>
        /// Default view over the tracker's Issues that SearchBox filters; it stays null until
        /// Reload runs against a configured tracker.
        /// </summary>
        private ICollectionView? _issuesView;
        /// <summary>
        /// Each LoadDetailAsync call increments this and keeps its own copy; after any await, a
        /// call whose copy no longer matches stops without painting.
        /// </summary>
        private int _detailSeq;
        /// <summary>
        /// Issue shown in the right pane, or 0 for none; the header click, the track button and
        /// untracking all read it.
        /// </summary>
        private int _currentIssueId;
        /// <summary>
        /// Keeps Reload from attaching the CollectionChanged handler more than once.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// Unfiltered linked issues of the current detail; UpdateIssueCards filters and sorts them
        /// into display rows every time a toggle changes.
        /// </summary>
        private readonly ObservableCollection<Services.RedmineLinkedIssue>
            _children = new(),
            _relations = new();
        /// <summary>
        /// Set only after a detail has been fully painted; Reload reopens it and
        /// StartDetailPrefetch preloads it.
        /// </summary>
        private int _sessionSelectedId;                // 이번 세션에서 선택한 일감
        private Task<Services.RedmineIssueDetail?>?    _prefetchTask;   // 포그라운드 시점 프리페치
        /// <summary>
        /// A prefetch task is used only when this id equals the id being loaded, and only once.
        /// </summary>
        private int                            _prefetchIssueId;
        private Storyboard? _detailSpinSb;
        private Point _pressOrigin;                    // 카드 누름 지점(드래그 시작 판정용)
        /// <summary>
        /// A pressed card only becomes a drag once the pointer moves far enough; while this is set,
        /// SelectionChanged does not load details.
        /// </summary>
        private TrackedIssue? _pendingDragIssue;       // 드래그 대기 중인 카드
        private TrackedIssue? _preDragSelected;
        /// <summary>
        /// True while FinishDragAsync writes SelectedItem back, so that SelectionChanged ignores
        /// the change.
        /// </summary>
        private bool _restoringSelection;
        /// <summary>
        /// Non-null while a reorder drag is running; the root-level handlers forward moves to it
        /// and end it.
        /// </summary>
        private ReorderDrag<TrackedIssue>? _drag;

        public RedmineView()
        {
            InitializeComponent();
            // These handlers are on the control itself because mouse capture moves to it once a
            // drag starts.
            PreviewMouseMove += Root_PreviewMouseMove;
            PreviewMouseLeftButtonUp += Root_PreviewMouseLeftButtonUp;
            LostMouseCapture += Root_LostMouseCapture;
        }

        // ===== 외부에서 열기 — 진행 중인 가이드 자동 팝업의 버튼에서 호출 =====
        public void OpenIssue(int id)
        {
            // Ids of 0 or below, and a missing view model, are ignored.
            if (id <= 0 || DataContext is not MainViewModel vm) return;
            var tracked = vm.RedmineTracker.Issues.FirstOrDefault(i => i.IssueId == id);
            // Selecting the card lets SelectionChanged load the detail, so nothing is loaded
            // directly here.
            if (tracked != null) IssueListBox.SelectedItem = tracked;
            else _ = LoadDetailAsync(id);    // 추적에 없어도 단건 조회로 우측 패널은 띄움
        }

        /// <summary>포그라운드 전환 직후 호출 — 선택되어 있던 일감의 상세를 미리 조회해 둔다.</summary>
        public void StartDetailPrefetch()
        {
            if (Vm == null || !Vm.RedmineTracker.IsConfigured) return;
            // Prefetches only the issue selected earlier in this session; 0 means there is nothing
            // to prefetch.
            var id = _sessionSelectedId;
            if (id <= 0) return;
            _prefetchIssueId = id;
            // The task is started now and awaited later by LoadDetailAsync if the same id is
            // opened.
            _prefetchTask = Vm.RedmineTracker.GetIssueDetailAsync(id);
        }

        // ======================================================================
        //  데이터 로드
        // ======================================================================

        /// <summary>포그라운드화 — 서버에서 다시 받아 목록을 갱신한다.</summary>
        public void Reload()
        {
            if (Vm is not { } vm) return;
            // Clearing SelectedItem below raises SelectionChanged with a null item, which does
            // nothing.
            ShowDetail(false);
            ResetRightPanel();
            _currentIssueId = 0;
            IssueListBox.SelectedItem = null;

            if (!vm.RedmineTracker.IsConfigured)
            {
                // Without an address and API key, the list is unbound and replaced by a setup
                // hint.
                IssueListBox.ItemsSource = null;
                _issuesView = null;
                CountText.Text = "";
                ShowListStatus("설정 → 레드마인에서 주소와 API 키를 입력하세요.");
                return;
            }

            // The view is created once and kept across reloads, so the filter and sorting stay on
            // the same object.
            if (IssueListBox.ItemsSource == null || _issuesView == null)
            {
                _issuesView = CollectionViewSource.GetDefaultView(vm.RedmineTracker.Issues);
                IssueListBox.ItemsSource = _issuesView;
            }
            if (!_subscribed)
            {
                vm.RedmineTracker.Issues.CollectionChanged += TrackedIssues_CollectionChanged;
                _subscribed = true;
            }
            // Emptying the box raises TextChanged, which removes any filter.
            SearchBox.Text = "";
            UpdateTrackedListUi();
            // Started without awaiting, so the list shows the cached issues at once while the poll
            // runs.
            _ = PollThenMarkSeenAsync();

            // 갱신 여부와 무관하게 — 선택되어 있던 일감의 최신 내용으로 복귀한다.
            if (_sessionSelectedId > 0) OpenIssue(_sessionSelectedId);
        }

        /// <summary>카드가 통째로 갈릴 때(우선순위 적용 등) 목록 화면을 다시 맞춘다.</summary>
        private void TrackedIssues_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
            => UpdateTrackedListUi();

        /// <summary>목록을 서버와 한 번 맞춘 뒤, 열려 있는 일감의 상세를 다시 불러온다.</summary>
        private async Task PollThenMarkSeenAsync()
        {
            // After the poll, reloads the open detail only if it is still visible; a newer
            // LoadDetailAsync call replaces this one through the sequence check.
            await Vm!.RedmineTracker.PollNowAsync();
            // 새 목록 기준으로 열고 있던 일감의 상세를 동기화한다.
            if (DetailRoot.Visibility == Visibility.Visible && _currentIssueId > 0)
                _ = LoadDetailAsync(_currentIssueId);
        }

        private void UpdateTrackedListUi()
        {
            // Called after each change to the collection, so the count and the empty hint follow
            // adds, removes and replacements.
            int n = Vm!.RedmineTracker.Issues.Count;
            CountText.Text = $"{n}건";
            ShowListStatus(n == 0 ? "추적 중인 일감이 없습니다.\n+ 버튼을 눌러 일감을 추가하세요." : null);
        }

        /// <summary>빈 상태 메시지(null이면 목록을 보인다).</summary>
        private void ShowListStatus(string? text)
        {
            // Null shows the list; any text hides the list and shows that text.
            if (text == null)
            {
                ListStatus.Visibility = Visibility.Collapsed;
                IssueListBox.Visibility = Visibility.Visible;
                return;
            }
            ListStatus.Text = text;
            ListStatus.Visibility = Visibility.Visible;
            IssueListBox.Visibility = Visibility.Collapsed;
        }

        // ======================================================================
        //  검색 / 필터
        // ======================================================================

        private void SearchBox_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (_issuesView == null) return;
            // Strips spaces and a leading #, so "  #12 " becomes "12".
            var q = SearchBox.Text.Trim().TrimStart('#').Trim();
            if (q == "") { _issuesView.Filter = null; return; }
            // Matches by id prefix or by a case-insensitive title substring; "12" matches issues
            // 12, 123 and 1200.
            _issuesView.Filter = o =>
                o is TrackedIssue i &&
                (i.IssueId.ToString().StartsWith(q)
                 || (i.Title?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        private void HideOtherToggle_Changed(object? sender, RoutedEventArgs e)
        {
            // Saves the toggle locally first; the remote settings save runs without waiting, and a
            // synchronous throw from it is ignored.
            SettingsService.SaveRedmineHideOtherAssignee(HideOtherToggle.IsChecked == true);
            try { _ = ((App)Application.Current).Supabase.SaveUserSettingsAsync(SettingsService.ToDbRow(SettingsService.Current.Theme)); } catch { }
            // Only the child and relation cards depend on the toggles, so the tracked list is left
            // untouched.
            UpdateIssueCards();
        }

        private void HideDoneToggle_Changed(object? sender, RoutedEventArgs e)
        {
            SettingsService.SaveRedmineHideDone(HideDoneToggle.IsChecked == true);
            try { _ = ((App)Application.Current).Supabase.SaveUserSettingsAsync(SettingsService.ToDbRow(SettingsService.Current.Theme)); } catch { }
            UpdateIssueCards();
        }

        private static bool IsDoneStatus(string? s)
        {
            // Lower-cases the status and checks for Korean and English words meaning resolved,
            // done or closed; "Closed" and "해결됨" both count as done.
            var t = (s ?? "").ToLowerInvariant();
            return t.Contains("해결") || t.Contains("완료") || t.Contains("종료")
                || t.Contains("resolved") || t.Contains("closed") || t.Contains("done");
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
            => CloseRequested?.Invoke(this, EventArgs.Empty);

        // ======================================================================
        //  추적 등록 / 해지
        // ======================================================================

        private async void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!Vm!.RedmineTracker.IsConfigured) return;
            var win = Window.GetWindow(this);
            // A result of 0 or below means the dialog was cancelled or had no valid number.
            var id = RedmineAddIssueDialog.Show(Vm.RedmineTracker, win);
            if (id <= 0) return;

            // The tracker may add the issue to Issues; the returned flag says whether it was
            // registered.
            var registered = await Vm.RedmineTracker.AddByNumberAsync(id);
            UpdateTrackedListUi();

            // 목록에 들어왔으면 선택하고, 아니면 등록된 경우에 한해 단건 조회로 상세를 띄운다.
            var added = Vm.RedmineTracker.Issues.FirstOrDefault(i => i.IssueId == id);
            // Selecting the added card loads its detail through SelectionChanged.
            if (added != null) IssueListBox.SelectedItem = added;
            else if (registered) _ = LoadDetailAsync(id);
        }

        private async void IssueListBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // 드래그 대기(클릭/드래그 판별) 중이 아닐 때만 선택 → 상세 로드(드래그 중 엉킴 방지)
            if (_pendingDragIssue != null || _restoringSelection) return;
            if (IssueListBox.SelectedItem is not TrackedIssue issue) return;
            await LoadDetailAsync(issue.IssueId);
        }

        private void UntrackMenu_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi || mi.Tag is not TrackedIssue issue) return;
            // Read before removal, because RemoveIssue changes the list the card came from.
            bool wasSelected = issue.IssueId == _currentIssueId;
            Vm!.RedmineTracker.RemoveIssue(issue);
            if (wasSelected)
            {
                ShowDetail(false);
                ResetRightPanel();
                _currentIssueId = 0;
                _sessionSelectedId = 0;
                // Also clears the saved selection so it is not reopened next time.
                Vm.RedmineTracker.SaveSelectedIssue(0);
            }
        }

        // ======================================================================
        //  일감 상세 로드
        // ======================================================================

        private async Task LoadDetailAsync(int id)
        {
            // 더블클릭·연타로 호출이 겹쳐도 마지막(가장 나중 호출) 것만 반영 — 시퀀스 토큰으로 판별(재진입 가드는 예외 발생 시 플래그 잔존 우려 있음)
            int seq = ++_detailSeq;
            // Set before any await, so the header link and track button point at the requested
            // issue even while it is loading.
            _currentIssueId = id;

            // 프리페치가 있으면 소비한다.
            Task<Services.RedmineIssueDetail?> t;
            // Uses the prefetched task only if it was started for this same id, then drops it.
            if (_prefetchTask != null && _prefetchIssueId == id)
            {
                t = _prefetchTask;
                _prefetchTask = null;
            }
            else
            {
                t = Vm!.RedmineTracker.GetIssueDetailAsync(id);
            }
            // 이미 끝난 작업은 스피너를 띄우지 않는다.
            if (!t.IsCompleted) ShowDetailSpinner(true);
            var d = await t;
            // A newer call has started; it owns the pane, so this one only hides the spinner.
            if (seq != _detailSeq) { ShowDetailSpinner(false); return; }
            // A failed or missing detail leaves the empty placeholder showing.
            if (d == null) { ShowDetailSpinner(false); ShowDetail(false); return; }

            HeaderIssueId.Text    = $"#{d.Id}";
            HeaderIssueTitle.Text = d.Subject;
            HeaderProject.Text    = d.ProjectName;
            HeaderProject.Visibility = string.IsNullOrWhiteSpace(d.ProjectName)
                ? Visibility.Collapsed : Visibility.Visible;

            bool hasStatus = !string.IsNullOrWhiteSpace(d.StatusName);
            DetailStatusText.Text       = d.StatusName;
            DetailStatusText.Foreground = StatusBrush(d.StatusName, fg: true);
            HeaderStatusBadge.Background = StatusBrush(d.StatusName, fg: false);
            HeaderStatusBadge.Visibility = hasStatus ? Visibility.Visible : Visibility.Collapsed;

            // 관계/하위/부모 일감 번호로 제목·상태를 모아온다
            var ids = d.Children.Select(c => c.Id).Concat(d.RelationIds).Distinct().ToList();
            if (d.ParentId > 0 && !ids.Contains(d.ParentId)) ids.Add(d.ParentId);

            var detailMap = new Dictionary<int, RedmineLinkedIssue>();
            if (ids.Count > 0)
            {
                // One request fetches every linked issue; the stale check follows it because
                // another load may have started during the wait.
                var list = await Vm!.RedmineTracker.GetLinkedIssuesAsync(ids);
                if (seq != _detailSeq) { ShowDetailSpinner(false); return; }
                foreach (var item in list)
                    detailMap[item.Id] = item;
            }

            // 부모
            if (d.ParentId > 0)
            {
                // If the parent did not come back in the batch, a row with only its number is
                // shown.
                RedmineLinkedIssue parentDetail = detailMap.TryGetValue(d.ParentId, out var p)
                    ? p : new RedmineLinkedIssue(d.ParentId, "", "", 0, 0);
                ParentList.ItemsSource = new[] { new LinkedIssueRow(parentDetail.Id, parentDetail.Subject, parentDetail.StatusName, parentDetail.DoneRatio, false) };
                ParentCard.Visibility  = Visibility.Visible;
            }
            else
            {
                ParentList.ItemsSource = null;
                ParentCard.Visibility  = Visibility.Collapsed;
            }

            // 하위 일감
            _children.Clear();
            foreach (var c in d.Children)
                _children.Add(detailMap.TryGetValue(c.Id, out var cd) ? cd : c);

            // 관계 일감
            _relations.Clear();
            foreach (var rid in d.RelationIds)
                _relations.Add(detailMap.TryGetValue(rid, out var rd) ? rd : new RedmineLinkedIssue(rid, "", "", 0, 0));

            // 추적 중인 일감이면 새로 연결된 번호를 강조한다
            _highlightIds = Vm!.RedmineTracker.Issues.FirstOrDefault(i => i.IssueId == id)
                                    ?.NewIssueIds.ToList() ?? new();
            UpdateIssueCards();

            // Recorded only after a successful paint, so a failed load does not replace the
            // remembered selection.
            _sessionSelectedId = id;
            UpdateTrackButton();
            ShowDetailSpinner(false);
            ShowDetail(true);
            Vm.RedmineTracker.SaveSelectedIssue(id);
            // Saves the selection and acknowledges the issue only after it has been shown.
            Vm.RedmineTracker.AcknowledgeIssue(id);
        }

        /// <summary>표시 조건(완료/타인 숨김)에 맞춰 관계·하위 카드를 다시 그린다.</summary>
        private void UpdateIssueCards()
        {
            bool hideDone  = HideDoneToggle.IsChecked == true;
            bool hideOther = HideOtherToggle.IsChecked == true;
            int  myId      = Vm?.RedmineTracker.CurrentUserId ?? 0;

            IEnumerable<RedmineLinkedIssue> rels = _relations;
            if (hideDone)  rels = rels.Where(r => !IsDoneStatus(r.StatusName));
            // The assignee filter needs a known user id; unassigned issues (id 0) are always kept.
            if (hideOther && myId > 0) rels = rels.Where(r => r.AssigneeId == 0 || r.AssigneeId == myId);

            IEnumerable<RedmineLinkedIssue> kids = _children;
            if (hideDone)  kids = kids.Where(c => !IsDoneStatus(c.StatusName));
            if (hideOther && myId > 0) kids = kids.Where(c => c.AssigneeId == 0 || c.AssigneeId == myId);

            // Newest issues first, by descending id; a row is highlighted when its id is in
            // _highlightIds.
            var relList = rels.OrderByDescending(r => r.Id)
                              .Select(r => new LinkedIssueRow(r.Id, r.Subject, r.StatusName, r.DoneRatio, _highlightIds.Contains(r.Id)))
                              .ToList();
            var kidList = kids.OrderByDescending(c => c.Id)
                              .Select(c => new LinkedIssueRow(c.Id, c.Subject, c.StatusName, c.DoneRatio, _highlightIds.Contains(c.Id)))
                              .ToList();

            RelationList.ItemsSource  = relList;
            RelationCount.Text        = relList.Count.ToString();
            RelationCountBadge.Visibility = relList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            RelationEmpty.Visibility  = relList.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The separator line under the header is drawn only when there are rows beneath it.
            RelationSep.BorderThickness = new Thickness(0, 0, 0, relList.Count > 0 ? 1 : 0);

            ChildrenList.ItemsSource  = kidList;
            ChildrenCount.Text        = kidList.Count.ToString();
            ChildrenCountBadge.Visibility = kidList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ChildrenEmpty.Visibility  = kidList.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ChildrenSep.BorderThickness = new Thickness(0, 0, 0, kidList.Count > 0 ? 1 : 0);
        }

        // ======================================================================
        //  드래그로 순서 변경 (포그라운드 창 한정, 드롭 시 저장)
        // ======================================================================

        private void Card_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not TrackedIssue issue) return;
            // Position relative to the window; the move handler compares against it to decide when
            // a drag starts.
            _pressOrigin      = e.GetPosition(null);
            _pendingDragIssue = issue;
            // Remembered so a committed drag can restore this selection even if the press changed
            // it.
            _preDragSelected  = IssueListBox.SelectedItem as TrackedIssue;
        }

        private void Card_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_drag != null) return; // 이미 드래그 중 — 창이 받아서 처리
            if (e.LeftButton != MouseButtonState.Pressed || _pendingDragIssue == null) return;

            var d = _pressOrigin - e.GetPosition(null);
            // Moves within the system drag threshold on both axes stay a possible click.
            if (Math.Abs(d.X) <= SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(d.Y) <= SystemParameters.MinimumVerticalDragDistance) return;

            // 일감 ID 검색 중엔 필터링된 보기라 순서 변경 의미가 없음
            if (!string.IsNullOrEmpty(SearchBox.Text)) { _pendingDragIssue = null; return; }

            // Without a generated row for the card there is nothing to drag.
            if (IssueListBox.ItemContainerGenerator.ContainerFromItem(_pendingDragIssue) is not ListBoxItem sourceItem)
            { _pendingDragIssue = null; return; }

            if (TryStartDrag(sourceItem, _pendingDragIssue))
            {
                _drag?.Update(e);
                e.Handled = true;
            }
            // Cleared whether or not the drag started; if it did not start, the release will not
            // reload the detail.
            _pendingDragIssue = null;
        }

        private void Root_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_drag != null) { _drag.Update(e); e.Handled = true; }
        }

        private async void Root_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing during a drag commits it and skips the click path.
            if (_drag != null) { e.Handled = true; await FinishDragAsync(true); return; }
            if (_pendingDragIssue != null)
            {
                _pendingDragIssue = null; _preDragSelected = null;
                // A plain click: SelectionChanged was held back during the press, so the detail
                // loads here instead.
                if (IssueListBox.SelectedItem is TrackedIssue issue) await LoadDetailAsync(issue.IssueId);
            }
        }

        private void Root_LostMouseCapture(object? sender, MouseEventArgs e)
        {
            // Starting a drag captures the mouse to this control, which raises this event; that
            // case is not a cancel.
            if (Mouse.Captured == this) return; // 드래그 시작 시 캡처 이동 — 무시
            if (_drag != null) _ = FinishDragAsync(false);
        }

        private async Task FinishDragAsync(bool commit)
        {
            // State is copied and cleared before any await, so events raised during the finish do
            // not see a drag still running.
            var drag = _drag;
            var preDrag = _preDragSelected;
            _drag = null; _pendingDragIssue = null; _preDragSelected = null;
            if (Mouse.Captured == this) Mouse.Capture(null);
            if (drag != null) await drag.FinishAsync(commit);
            // The order is saved only on a committed drop; a cancelled drag saves nothing.
            if (commit) Vm!.RedmineTracker.SaveOrder();

            // 드래그 판별 과정에서 선택이 바뀌었더라도 드래그 시작 전 선택으로 완전 복원
            if (commit)
            {
                _restoringSelection = true;
                // Written under the flag so SelectionChanged does not reload a detail that is
                // already shown.
                IssueListBox.SelectedItem = preDrag;
                _restoringSelection = false;
            }
        }

        private bool TryStartDrag(ListBoxItem sourceItem, TrackedIssue source)
        {
            try
            {
                _drag = ReorderDrag<TrackedIssue>.TryStart(
                    IssueListBox, GetCardRows().Select(r => (r.Item, (FrameworkElement)r.Element)), source, sourceItem,
                    (src, newIdx, _) =>
                    {
                        // Callback for the drop: moves the dragged issue to the new index within
                        // the tracker's collection.
                        var issues = Vm!.RedmineTracker.Issues;
                        var from = issues.IndexOf(src);
                        if (from < 0) return Task.CompletedTask; // 새 로드로 목록이 갈림 — 위치 불명
                        // The target is clamped to the list; with 5 issues, an index of 7 becomes
                        // 4.
                        var to = Math.Clamp(newIdx, 0, issues.Count - 1);
                        if (to != from) issues.Move(from, to);
                        return Task.CompletedTask;
                    },
                    sourceCard: sourceItem);
                if (_drag == null) return false;
                // SubTree capture keeps move and release events coming here even outside the
                // control.
                Mouse.Capture(this, CaptureMode.SubTree); // 창 밖으로 나가도 이벤트 유지
                return true;
            }
            catch (Exception)
            {
                // If starting throws, no drag exists and the press still works as a click.
                _drag = null; return false; // 실패해도 클릭 동작은 살아있게
            }
        }

        /// <summary>
        /// Pairs issues with their generated list rows in collection order; issues without a
        /// generated row are skipped.
        /// </summary>
        private IEnumerable<(TrackedIssue Item, ListBoxItem Element)> GetCardRows()
        {
            foreach (var item in Vm!.RedmineTracker.Issues)
            {
                if (IssueListBox.ItemContainerGenerator.ContainerFromItem(item) is ListBoxItem row)
                    yield return (item, row);
            }
        }

        // ======================================================================
        //  헬퍼
        // ======================================================================

        private void ResetRightPanel()
        {
            _relations.Clear();
            _children.Clear();
            // A fresh empty list, so no stale highlight carries over to the next detail.
            _highlightIds = new();
            ParentList.ItemsSource = null;
            ParentCard.Visibility  = Visibility.Collapsed;
            UpdateIssueCards();
        }

        private void HeaderTitle_Click(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so the click does not also reach the elements under the header.
            e.Handled = true;
            OpenIssueInBrowser(_currentIssueId);
        }

        private void UpdateTrackButton()
        {
            // The track button appears only for an issue shown by direct lookup that is not yet
            // tracked.
            bool isTracked = Vm!.RedmineTracker.Issues.Any(i => i.IssueId == _currentIssueId);
            TrackBtn.Visibility = isTracked ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void TrackBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_currentIssueId <= 0) return;
            // A false result covers both a failure and an issue that is already tracked.
            if (!await Vm!.RedmineTracker.AddByNumberAsync(_currentIssueId))
            {
                ConfirmDialog.Alert("추적 등록", "추적 등록에 실패했거나 이미 추적 중입니다.", "확인", "IconBell");
            }
            UpdateTrackButton();
        }

        private void LinkedNumber_Click(object sender, MouseButtonEventArgs e)
        {
            // The number link opens the browser instead of selecting the card.
            e.Handled = true; // 카드 전체 클릭(선택)으로 전파되지 않게
            if (sender is FrameworkElement fe && fe.Tag is int id && id > 0)
                OpenIssueInBrowser(id);
        }

        private void OpenIssueInBrowser(int id)
        {
            if (id <= 0) return;
            var url = Vm!.RedmineTracker.IssueUrl(id);
            // Only URLs that pass the http check are handed to the shell.
            if (!UrlSafety.IsSafeHttpUrl(url)) return; // 비정상 URL(file:/javascript: 등 스킴) 거부
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// The converter returns a background brush when its parameter is "bg" and a text brush
        /// when it is null.
        /// </summary>
        private static Brush StatusBrush(string? status, bool fg)
            => (Brush)StatusConv.Convert(status!, typeof(Brush),
                fg ? null! : "bg", System.Globalization.CultureInfo.CurrentCulture);

        private void LeftThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // The left width is clamped between 180 and the space that leaves 320 for the rest;
            // with ActualWidth 900 the maximum is 576, and if that drops below 180 the width stays
            // at 180.
            double newW = LeftPanel.Width + e.HorizontalChange;
            double max  = ActualWidth - 4 - _midMin;
            LeftPanel.Width = Math.Clamp(newW, _leftMin, Math.Max(_leftMin, max));
        }

        /// <summary>세션 상태에서 좌측 패널 가로폭·표시 조건 복원(세션 초기화 시).</summary>
        public void ApplyPanelWidths(SessionState s)
        {
            // A saved width is restored only if it lies between 160 and 600.
            if (s.RedmineLeftWidth is >= 160 and <= 600) LeftPanel.Width = s.RedmineLeftWidth.Value;
            HideDoneToggle.IsChecked  = SettingsService.LoadRedmineHideDone();
            HideOtherToggle.IsChecked = SettingsService.LoadRedmineHideOtherAssignee();
        }

        public void CapturePanelWidths(SessionState s)
        {
            double w = LeftPanel.Width;
            // Widths under 160 are not saved, so any previous value stays.
            if (w >= 160) s.RedmineLeftWidth = w;
        }

        private void ShowDetail(bool visible)
        {
            // The detail pane and the empty placeholder are always shown one at a time.
            DetailRoot.Visibility  = visible ? Visibility.Visible : Visibility.Collapsed;
            DetailEmpty.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ShowDetailSpinner(bool show)
        {
            if (show)
            {
                DetailSpinner.Visibility = Visibility.Visible;
                if (_detailSpinSb == null)
                {
                    // One full turn every 0.85 seconds, repeating; the storyboard is built once
                    // and reused on later calls.
                    var anim = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(0.85)))
                    {
                        RepeatBehavior = RepeatBehavior.Forever
                    };
                    _detailSpinSb = new Storyboard();
                    _detailSpinSb.Children.Add(anim);
                    Storyboard.SetTarget(anim, DetailSpinnerEllipse);
                    // Animates the angle of a RotateTransform set as the ellipse's
                    // RenderTransform.
                    Storyboard.SetTargetProperty(anim, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
                }
                _detailSpinSb.Begin();
            }
            else
            {
                // Stopping the storyboard before hiding the spinner keeps it from running while
                // out of view.
                _detailSpinSb?.Stop();
                DetailSpinner.Visibility = Visibility.Collapsed;
            }
        }
    }
}
