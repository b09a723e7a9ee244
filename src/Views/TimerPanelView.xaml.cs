/*
 * A WPF control lists the timers in the shared MultiTimerService collection through its filtered
 * default collection view. A search box narrows that list by display name, and a counter shows how
 * many cards are shown out of the total. Buttons and context-menu items carry their TimerCard in
 * Tag and forward create, edit, delete, start/pause and reset to the service. When the service
 * reports a completed timer, a sound plays and a popup opens; that subscription is dropped when
 * the host window closes. Cards are reordered by dragging: a press records a candidate card, a
 * move past the system drag threshold starts a ReorderDrag and captures the mouse, a release
 * commits the drag and a lost capture cancels it.
 */
using System.ComponentModel;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TalkRemind_WPF.Helpers;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views
{
    // 타이머 패널
    public partial class TimerPanelView : UserControl
    {
        // 검색/필터링용 뷰
        private readonly ICollectionView _view;
        /// <summary>
        /// An empty query means no filtering; both the filter and UpdateCounter test Length == 0.
        /// </summary>
        private string _query = "";

        public TimerPanelView()
        {
            InitializeComponent();
            MultiTimerService.EnsureLoaded();          // 최초 접근 전에 타이머 목록을 복원
            // GetDefaultView returns the same view for the same collection, so this Filter also
            // applies to anything else bound to Items through its default view.
            _view = CollectionViewSource.GetDefaultView(MultiTimerService.Items);
            // The filter does a case-insensitive substring match, so the query "tea" keeps a card
            // named "Green Tea".
            _view.Filter = o => o is TimerCard tc &&
                (_query.Length == 0 || tc.DisplayName.Contains(_query, System.StringComparison.OrdinalIgnoreCase));
            TimerList.ItemsSource = _view;

            // The order is required: the query is stored before Refresh re-runs the filter, and
            // the counter counts the refreshed view.
            new PanelSearch(SearchBox, q =>
            {
                _query = q;
                _view.Refresh();
                UpdateCounter();
            }, 180);

            // Any add, remove or move in the service collection refreshes the count.
            MultiTimerService.Items.CollectionChanged += (_, _) => UpdateCounter();
            MultiTimerService.Completed += OnTimerCompleted;   // 만기 → 미니창 + 소리
            // 로그아웃으로 창이 닫히면 구독을 끊는다(다음 로그인의 새 패널과 알림이 겹치지 않게).
            Loaded += (_, _) => { if (Window.GetWindow(this) is { } w) w.Closed += (_, _) => MultiTimerService.Completed -= OnTimerCompleted; };
            UpdateCounter();

            // 카드 드래그 재정렬: 삽입선 방식 (Reorder 팝업 창 분리 후 인라인화)
            PreviewMouseMove += Root_PreviewMouseMove;
            PreviewMouseLeftButtonUp += Root_PreviewMouseLeftButtonUp;
            LostMouseCapture += Root_LostMouseCapture;
        }

        // 우측 Flyout이 다시 열릴 때 최신 상태로 갱신 (PanelHost.ShowPanel에서 호출)
        public void Reload()
        {
            UpdateCounter();
        }

        private void UpdateCounter()
        {
            int total = MultiTimerService.Items.Count;
            // Enumerating the view yields only items that pass the filter; with 5 timers and 2
            // matches the counter reads "2/5건".
            int shown = _view.Cast<TimerCard>().Count();
            CountText.Text = _query.Length == 0 ? $"{total}건" : $"{shown}/{total}건";
            // The empty state follows the total, not the filtered count, so a search with no hits
            // leaves it hidden.
            EmptyState.Visibility = total == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The handler is static and uses no instance state; every panel still subscribed adds its
        /// own sound and popup.
        /// </summary>
        private static void OnTimerCompleted(TimerCard card)
        {
            SystemSounds.Exclamation.Play();
            TimerCardPopup.ShowFor(card);
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, System.EventArgs.Empty);
        public event System.EventHandler CloseRequested;

        private void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            var win = Window.GetWindow(this);
            var result = TimerCardDialog.ShowCreate(win);
            // A null result means the dialog was cancelled.
            if (result == null) return;
            MultiTimerService.Add(result.Value.Name, result.Value.TotalSeconds, result.Value.IsStopwatch);
        }

        // 타이머 팝업 열기 (미니 화면 → 전광판(TimerCardPopup) 팝업)
        private void OpenPopup_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is TimerCard card)
                TimerCardPopup.ShowFor(card);
        }

        private void EditTimer_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem mi && mi.Tag is TimerCard card)) return;
            var win = Window.GetWindow(this);
            var r = TimerCardDialog.ShowEdit(card, win);
            if (r == null) return;
            MultiTimerService.Update(card, r.Value.Name, r.Value.TotalSeconds);
        }

        private void DeleteTimer_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem mi && mi.Tag is TimerCard card)) return;
            if (!ConfirmDialog.Show("타이머 삭제", $"'{card.DisplayName}' 타이머를 삭제하시겠습니까?",
                    "삭제", "IconTrash2", danger: true)) return;
            MultiTimerService.Remove(card);
        }

        private void PrimaryAction_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn && btn.Tag is TimerCard card)) return;
            if (card.IsRunning)
                MultiTimerService.TogglePause(card);
            else
                MultiTimerService.Start(card);
        }

        private void ResetTimer_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TimerCard card)
                MultiTimerService.Reset(card);
        }

        // ── 카드 드래그 재정렬 (삽입선 방식) ─────────────────
        private Point _pressOrigin;
        /// <summary>
        /// Holds the card that was pressed; a drag can start only from moves over this same card.
        /// </summary>
        private TimerCard _pendingDragCard;
        /// <summary>
        /// Non-null only while a drag is active; the root handlers do nothing when it is null.
        /// </summary>
        private ReorderDrag<TimerCard> _drag;

        // 카드에서 마우스 누름: 후보 카드 + 눌림 지점 저장
        private void Card_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border card && card.Tag is TimerCard tc)) return;
            // The press and the later moves both measure against the same root (null), so their
            // difference is a real pointer offset.
            _pressOrigin = e.GetPosition(null);
            _pendingDragCard = tc;
        }

        // 카드에서 마우스 이동: 드래그 결정 판단 (NVR TryStartDrag)
        private void Card_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!(sender is Border card && card.Tag is TimerCard src)) return;
            if (_drag != null) return;                          // 이미 드래그 중
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (!ReferenceEquals(_pendingDragCard, src)) return;

            Vector diff = _pressOrigin - e.GetPosition(null);
            // The drag stays idle only while both axes are within the threshold; going past either
            // one starts it.
            if (System.Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance &&
                System.Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance)
                return;

            if (TryStartDrag(card, src))
            {
                // This move is fed in at once so the drag reflects the current pointer.
                _drag?.Update(e);
                e.Handled = true;
            }
            // Cleared whether or not the drag started, so each press tries to start a drag once at
            // most.
            _pendingDragCard = null;
        }

        // 드래그 시작 시도 (NVR TryStartDrag)
        private bool TryStartDrag(Border sourceCard, TimerCard source)
        {
            try
            {
                // Layout is updated first so the container positions read in GetCards are current.
                sourceCard.UpdateLayout();
                var cards = GetCards();
                // If no matching card is found, FirstOrDefault returns a default tuple whose
                // Presenter is null.
                var dragged = cards.FirstOrDefault(r => r.Card == source).Presenter;
                if (dragged == null) return false;

                _drag = ReorderDrag<TimerCard>.TryStart(
                    TimerList,
                    cards.Select(r => (r.Card, (FrameworkElement)r.Presenter)),
                    source,
                    dragged,
                    (src, newIdx, _) =>
                    {
                        // newIdx counts only the shown cards, so the card shown at that index
                        // gives the position in the full list.
                        var at = MultiTimerService.Items.IndexOf(cards[System.Math.Clamp(newIdx, 0, cards.Count - 1)].Card);
                        // The clamp keeps an index past the end on the last shown card; if that
                        // card has left Items, IndexOf returns -1 and the order is left unchanged.
                        if (at >= 0) MultiTimerService.Reorder(src, at);
                        return System.Threading.Tasks.Task.CompletedTask;
                    },
                    sourceCard: sourceCard);

                if (_drag == null) return false;
                Mouse.Capture(this, System.Windows.Input.CaptureMode.SubTree);
                return true;
            }
            catch
            {
                // Any exception leaves no active drag behind.
                _drag = null;
                return false;
            }
        }

        // ContentPresenter(카드) + TimerCard + Y 위치 수집, Y순 정렬 (NVR GetCards)
        private System.Collections.Generic.List<(ContentPresenter Presenter, TimerCard Card)> GetCards()
        {
            var result = new System.Collections.Generic.List<(ContentPresenter, TimerCard, double)>();
            foreach (var tc in MultiTimerService.Items)
            {
                // Only items with a generated container are collected, so filtered-out cards are
                // not in the result and newIdx in the callback counts only shown cards.
                if (!(TimerList.ItemContainerGenerator.ContainerFromItem(tc) is ContentPresenter p)) continue;
                double y;
                // A card whose transform to the list fails is skipped, not collected.
                try { y = p.TransformToAncestor(TimerList).Transform(new Point(0, 0)).Y; }
                catch { continue; }
                result.Add((p, tc, y));
            }
            // Sorting by Y puts the list in on-screen order, e.g. offsets 0, 120, 240.
            result.Sort((a, b) => a.Item3.CompareTo(b.Item3));
            return result.Select(r => (r.Item1, r.Item2)).ToList();
        }

        // 실제 드래그 업데이트 (NVR Root_PreviewMouseMove)
        private void Root_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_drag == null) return;
            _drag.Update(e);
            e.Handled = true;
        }

        // 놓기 → 커밋 (NVR Root_PreviewMouseLeftButtonUp: 먼저 핸들, 그다음 async 대기)
        private async void Root_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A release with no active drag passes through untouched.
            if (_drag == null) return;
            // Handled is set before the await, while the handler is still running synchronously.
            e.Handled = true;
            await FinishDragAsync(commit: true);
        }

        // 캡처 잃음 → 취소 (NVR Root_LostMouseCapture)
        private void Root_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (Mouse.Captured == this) return;                  // 우리가 재캡처 중
            // The finish task is discarded; cancelling needs no further wait here.
            if (_drag != null) _ = FinishDragAsync(commit: false);   // 예기치 않은 해제 → 취소
        }

        // 드래그 종료 (NVR FinishDragAsync)
        private async System.Threading.Tasks.Task FinishDragAsync(bool commit)
        {
            // The field is cleared before capture is released, because Mouse.Capture(null) raises
            // LostMouseCapture; that handler then sees _drag as null and does not finish the drag
            // a second time.
            var drag = _drag;
            _drag = null;
            _pendingDragCard = null;

            if (Mouse.Captured == this)
                Mouse.Capture(null);

            // Null when the drag has already been finished by an earlier call.
            if (drag != null)
                await drag.FinishAsync(commit);
        }
    }
}
