/*
 * Provides the memo thread view's search bar, its keyboard shortcuts, clipboard toasts, scroll
 * tracking, and the routing of mouse and key input in the input box. Typing in the search box
 * stores a trimmed query and restarts a 180 ms debounce timer. When the timer fires, the list is
 * refiltered, and a non-empty query also queues one background request for the view model to load
 * every message, followed by another refilter. Scroll handling keeps a stick-to-bottom flag that
 * keeps the list pinned as content grows, and it loads older messages near the top only when no
 * search is active. Ctrl+F is caught both on this control and on its host window; the window
 * subscription must be hooked and unhooked as the host changes.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TalkRemind_WPF.Behaviors;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfVisualTreeHelper = System.Windows.Media.VisualTreeHelper;

namespace TalkRemind_WPF.Views
{
    public partial class MemoThreadView : UserControl
    {
        // 검색창 표시/숨김 — ID·타이틀바·부모 클릭 조건 없이 즉시 토글
        private void ToggleSearchBar()
        {
            // The choice rests only on the current Visibility, so a bar that is still animating
            // open already counts as visible and will start closing.
            if (SearchBar.Visibility == Visibility.Visible)
                CloseSearchBar();
            else
                OpenSearchBar();
        }

        private void OpenSearchBar()
        {
            // When the bar is already open, the animation is not replayed; the box is refocused
            // and its text selected so the next keystrokes replace the old query.
            if (SearchBar.Visibility == Visibility.Visible)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
                return;
            }

            // Any running height animation is cleared first, because an active animation's value
            // overrides the local Height assignments that follow.
            SearchBar.BeginAnimation(FrameworkElement.HeightProperty, null);
            SearchBtn.Tag = "active";
            SearchBar.Opacity = 1;
            // Auto height (NaN), visibility and a forced layout pass let ActualHeight report the
            // natural height. If layout still gives zero, 53 is used. Height is then set to 0 so
            // the animation starts from a collapsed state.
            SearchBar.Height = double.NaN;
            SearchBar.Visibility = Visibility.Visible;
            SearchBar.UpdateLayout();
            double natH = SearchBar.ActualHeight > 0 ? SearchBar.ActualHeight : 53.0;
            SearchBar.Height = 0;

            var anim = new DoubleAnimation(0, natH, new Duration(TimeSpan.FromMilliseconds(200)))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
            // On completion the animation is removed and auto height restored, so the bar can
            // resize with its content instead of staying frozen at the measured height.
            anim.Completed += (_, _) =>
            {
                SearchBar.BeginAnimation(FrameworkElement.HeightProperty, null);
                SearchBar.Height = double.NaN;
            };
            SearchBar.BeginAnimation(FrameworkElement.HeightProperty, anim);
            // Focus is posted at Input priority so it runs after the visibility and layout changes
            // above have been processed.
            Dispatcher.BeginInvoke(new Action(() => { SearchBox.Focus(); SearchBox.SelectAll(); }), DispatcherPriority.Input);
        }

        private void CloseSearchBar()
        {
            // If the bar is already hidden, closing only returns focus to the input box.
            if (SearchBar.Visibility != Visibility.Visible)
            {
                InputBox.Focus();
                return;
            }

            SearchBtn.Tag = null;
            // Setting Text can raise SearchBox_TextChanged, which restarts the debounce. Stopping
            // the timer and blanking the query afterwards cancels that pending refresh.
            SearchBox.Text = "";
            _searchDebounce?.Stop();
            _searchQuery = "";
            // The shrink starts from the currently rendered height. Any open animation is removed
            // and that height pinned as a local value, so closing mid-open shrinks from where the
            // bar actually is.
            double curH = SearchBar.ActualHeight > 0 ? SearchBar.ActualHeight : 53.0;

            SearchBar.BeginAnimation(FrameworkElement.HeightProperty, null);
            SearchBar.Height = curH;

            var anim = new DoubleAnimation(curH, 0, new Duration(TimeSpan.FromMilliseconds(180)))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn } };
            // Only after the bar has collapsed does the list refilter with the now-empty query and
            // jump to the bottom, so the full list reappears once the bar is gone.
            anim.Completed += (_, _) =>
            {
                SearchBar.Visibility = Visibility.Collapsed;
                SearchBar.BeginAnimation(FrameworkElement.HeightProperty, null);
                SearchBar.Height = double.NaN;
                RefreshFilter();
                ScrollToBottom();
            };
            SearchBar.BeginAnimation(FrameworkElement.HeightProperty, anim);

            InputBox.Focus();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The query is trimmed, and null text becomes empty. An empty query means no filter is
            // applied and older-message paging stays enabled.
            _searchQuery = SearchBox.Text?.Trim() ?? "";

            // The timer is created once and reused. Stop followed by Start restarts the 180 ms
            // interval, so keystrokes 100 ms apart keep postponing the refresh until typing pauses
            // for 180 ms.
            _searchDebounce ??= CreateSearchDebounce();
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        private DispatcherTimer CreateSearchDebounce()
        {
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            t.Tick += (_, _) =>
            {
                // The timer stops itself on each tick, so every burst of typing produces exactly
                // one refresh.
                t.Stop();
                RefreshFilter();
                if (!string.IsNullOrEmpty(_searchQuery))
                    ScheduleFullLoadForSearch();
            };
            return t;
        }

        private void ScheduleFullLoadForSearch()
        {
            // The flag collapses repeated requests into a single queued Background job. Because
            // the job clears the flag before awaiting the load, a later tick can queue another
            // request while that load is still running.
            if (_fullLoadForSearchScheduled) return;
            if (DataContext is not MainViewModel vm) return;
            _fullLoadForSearchScheduled = true;
            Dispatcher.BeginInvoke(async () =>
            {
                _fullLoadForSearchScheduled = false;
                // The query may have been cleared between queuing and running, for example by
                // closing the bar; in that case no full load is requested.
                if (string.IsNullOrEmpty(_searchQuery)) return;
                await vm.EnsureFullyLoadedForSearchAsync();
                // The query is checked again after the await, because the user may have cleared
                // the search while messages were loading.
                if (!string.IsNullOrEmpty(_searchQuery))
                    RefreshFilter();
                KeepSearchFocus();
            }, DispatcherPriority.Background);
        }

        /// <summary>비동기 RefreshFilter 후 포커스가 빠져도 검색창 유지</summary>
        private void KeepSearchFocus()
        {
            // Nothing is queued when the bar is hidden, so closing the search never pulls focus
            // back into it.
            if (SearchBar.Visibility != Visibility.Visible) return;
            Dispatcher.BeginInvoke(() =>
            {
                // Both conditions are re-checked when the queued action runs, because the bar may
                // have closed in between; the box is focused only if it lost keyboard focus.
                if (SearchBar.Visibility == Visibility.Visible && !SearchBox.IsKeyboardFocused)
                    SearchBox.Focus();
            }, DispatcherPriority.Input);
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape inside the search box closes the bar. Marking it handled stops outer key
            // handlers from processing it as well.
            if (e.Key == Key.Escape)
            {
                CloseSearchBar();
                e.Handled = true;
            }
        }

        // ─── Ctrl+F 전역 단축키 ────────────────────────────────────────────

        /// <summary>
        /// UserControl PreviewKeyDown — InputBox·메모 리스트 등 포커스 경로에서도 Ctrl+F를 받는다.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // The Control test is a bitwise mask, so Ctrl+Shift+F or Ctrl+Alt+F also toggles the
            // bar.
            if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                ToggleSearchBar();
                e.Handled = true;
                return;
            }

            // Escape is consumed here only while the bar is visible; otherwise it continues to the
            // base handler and focused children such as the input box.
            if (e.Key == Key.Escape && SearchBar.Visibility == Visibility.Visible)
            {
                CloseSearchBar();
                e.Handled = true;
                return;
            }

            base.OnPreviewKeyDown(e);
        }

        private void HookWindowSearchShortcut()
        {
            // Safe to call repeatedly: nothing happens while the control stays in the same window.
            // A different window first has the old subscriptions removed, so one window never
            // holds two copies of these handlers. The window may be null when the control is not
            // hosted.
            var win = Window.GetWindow(this);
            if (ReferenceEquals(win, _shortcutWindow)) return;
            UnhookWindowSearchShortcut();
            _shortcutWindow = win;
            if (win != null)
            {
                win.PreviewKeyDown += Window_SearchShortcut_PreviewKeyDown;
                win.Deactivated += Window_Deactivated_CloseInlineDropdowns;
            }
        }

        private void UnhookWindowSearchShortcut()
        {
            // With no window recorded there is nothing to detach. Clearing the field afterwards
            // lets a later hook attach fresh.
            if (_shortcutWindow == null) return;
            _shortcutWindow.PreviewKeyDown -= Window_SearchShortcut_PreviewKeyDown;
            _shortcutWindow.Deactivated -= Window_Deactivated_CloseInlineDropdowns;
            _shortcutWindow = null;
        }

        /// <summary>채팅 창 비활성 시 인라인 드롭다운 정리.</summary>
        private void Window_Deactivated_CloseInlineDropdowns(object? sender, EventArgs e)
        {
            // Only the hashtag dropdown is closed when the chat window loses activation.
            if (_hashTagDropdownOpen) CloseHashTagDropdown();
        }

        /// <summary>Window 레벨 — 메모 리스트·배너 등 포커스가 옮겨져도 Ctrl+F 유지.</summary>
        private void Window_SearchShortcut_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Already-handled events are ignored, and a view that is not visible does not react.
            // Marking the event handled here keeps the same keystroke from toggling the bar again
            // further down the tunnel route.
            if (e.Handled || !IsVisible) return;

            if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                ToggleSearchBar();
                e.Handled = true;
            }
        }

        /// <summary>코드 블록 후행 영역 복사 — 클릭한 코드 본문만 복사</summary>
        private void CopyCodeBlock_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the raw code text. A null or empty Tag returns early, and the
            // click is then not marked handled.
            var code = ((FrameworkElement)sender).Tag as string;
            if (string.IsNullOrEmpty(code)) return;
            // Success and failure toasts are both posted at Background priority, so the click
            // finishes before the toast updates.
            if (TalkRemind_WPF.Services.ClipboardTextService.TrySetText(
                    TalkRemind_WPF.Behaviors.CodeBlockParser.ToClipboardText(code)))
                Dispatcher.BeginInvoke(() => ShowToast("복사되었습니다"), DispatcherPriority.Background);
            else
            {
                var msg = TalkRemind_WPF.Services.ClipboardTextService.FailureMessage;
                Dispatcher.BeginInvoke(() => ShowToast(msg), DispatcherPriority.Background);
            }
            e.Handled = true;
        }

        // ── 입력창 CutExecuted: ST_LINE + 마지막 줄 개행 없이 자르기 ──
        private void InputBox_CutCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Cut is available only for a RichTextBox with a non-empty selection. Handling the
            // query prevents other command bindings from overriding the answer.
            e.CanExecute = sender is RichTextBox rtb
                           && rtb.Selection is { IsEmpty: false };
            e.Handled = true;
        }

        private void InputBox_CutExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (sender is not RichTextBox rtb) return;
            // The event is marked handled only when the service reports success, so the built-in
            // cut still runs on failure.
            if (ClipboardTextService.TryCutSelection(rtb))
                e.Handled = true;
            // 실패 시 기본 cut 동작 유지(e.Handled = false)
        }

        private void CopyTextWithToast(string text)
        {
            if (ClipboardTextService.TrySetText(text))
                ShowToast("복사되었습니다");
            else
                ShowToast(ClipboardTextService.FailureMessage);
        }

        /// <summary>대화창에서 호출하는 공개 토스트</summary>
        public void ShowToastPublic(string message) => ShowToast(message);

        private async void ShowToast(string message)
        {
            // The previous toast's wait is cancelled so only the newest message controls the fade.
            // For example, with A shown at 0 ms and B at 1000 ms, A returns early and B fades at
            // about 2400 ms.
            _toastCts?.Cancel();
            _toastCts = new CancellationTokenSource();
            var ct = _toastCts.Token;

            ToastText.Text = message;
            // Removing the running fade animation is required before Opacity = 1 can take effect.
            ToastBorder.BeginAnimation(UIElement.OpacityProperty, null);
            ToastBorder.Opacity = 1;

            try { await Task.Delay(1400, ct); }
            catch (TaskCanceledException) { return; }

            ToastBorder.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(300)))
                { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn } });
        }

        private void MemoScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // An unchanged extent means the user or code scrolled, so stick-to-bottom is
            // recomputed with a 24 px tolerance: extent 1000, viewport 400 and offset 580 give 980
            // ≥ 976, which sticks. Growing content re-pins to the end only when stuck and not
            // prepending. Within 80 px of the top, older messages are requested unless a search,
            // prepend, pending bottom scroll or rubber band is active.
            var sv = (ScrollViewer)sender;
            // Extent 크기 변화 없음 = 사용자 스크롤
            if (e.ExtentHeightChange == 0)
                _stickToBottom = e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 24;
            else if (_stickToBottom && !_isPrepending)
                sv.ScrollToVerticalOffset(sv.ScrollableHeight);

            // 무한 스크롤 — 과거 메시지 로드 (검색 필터가 적용 중일 때는 추가 로드 없음)
            if (!_isPrepending && !_scrollBottomPending && !_rubberActive && e.VerticalOffset <= 80 &&
                DataContext is IRoomVm vm && vm.HasMoreOlder && string.IsNullOrEmpty(_searchQuery))
                _ = vm.LoadOlderMessagesAsync();
        }

        private static ScrollViewer? FindScrollViewer(DependencyObject root)
        {
            // Depth-first search that returns the first ScrollViewer found, the root itself
            // included; null if the subtree contains none.
            if (root is ScrollViewer sv) return sv;
            for (int i = 0; i < WpfVisualTreeHelper.GetChildrenCount(root); i++)
            {
                var result = FindScrollViewer(WpfVisualTreeHelper.GetChild(root, i));
                if (result != null) return result;
            }
            return null;
        }

        private void ScrollToBottom()
        {
            // The pending flag suppresses older-message loading in MemoScroll_ScrollChanged. This
            // method does not reset it. The scroll is posted at Loaded priority so newly added
            // items are laid out before the last one is brought into view.
            _stickToBottom = true;
            _scrollBottomPending = true;
            Dispatcher.BeginInvoke(() =>
            {
                if (MemoList.Items.Count > 0)
                    MemoList.ScrollIntoView(MemoList.Items[MemoList.Items.Count - 1]);
            }, DispatcherPriority.Loaded);
        }

        /// <summary>스레드 첫 로드: ScrollToEnd보다 레이아웃 확정 후 마지막 항목으로</summary>
        private void ScrollToBottomForced()
        {
            ScrollToBottom();
        }

        /// <summary>
        /// 앵커 메시지 더보기 후: MemoList 하단으로부터의 거리를 유지하도록 세로 오프셋 조정.
        /// </summary>
        private void AnchorMemoScrollToBottomEdge()
        {
            // Does nothing until the list's ScrollViewer has been captured in _memoScroll.
            if (_memoScroll is not { } sv)
                return;
            var wasStick = _stickToBottom;
            // Distance from the bottom is captured before the new content arrives. For example,
            // scrollable 2000 and offset 1500 give 500; if scrollable later becomes 2600, the
            // offset is set to 2100, keeping the same view relative to the bottom.
            var distFromBottom = Math.Max(0, sv.ScrollableHeight - sv.VerticalOffset);
            Dispatcher.BeginInvoke(() =>
            {
                sv.UpdateLayout();
                sv.ScrollToVerticalOffset(Math.Max(0, sv.ScrollableHeight - distFromBottom));
                // The saved stick flag is restored, because the offset change above raises
                // ScrollChanged, which may have recomputed it.
                _stickToBottom = wasStick;
            }, DispatcherPriority.Loaded);
        }

        /// <summary>핀 배너 클릭 → 핀된 메시지로 스크롤</summary>
        private void PinBanner_Click(object sender, MouseButtonEventArgs e)
        {
            // The pinned message is matched by Id within the displayed list. If a filter has
            // hidden it, the click does nothing.
            if (Vm.PinnedMessage == null) return;
            var bubble = Vm.MemoDisplayList.OfType<MemoMessage>()
                              .FirstOrDefault(m => m.Id == Vm.PinnedMessage.Id);
            if (bubble != null)
            {
                MemoList.ScrollIntoView(bubble);
            }
        }

        /// <summary>스레드 진입 시 MemoList 투명화 → ScrollToEnd 후 페이드인 (최종 메시지 먼저 보이게)</summary>
        private void BeginRoomEnterTransition()
        {
            // Any running fade is cleared and the list hidden, so the jump to the newest item is
            // not seen before the 120 ms fade-in starts.
            if (MemoList == null) return;
            MemoList.BeginAnimation(UIElement.OpacityProperty, null);
            MemoList.Opacity = 0;
            // Background priority lets the newly bound items load before the last one is scrolled
            // into view.
            Dispatcher.BeginInvoke(() =>
            {
                if (MemoList.Items.Count > 0)
                    MemoList.ScrollIntoView(MemoList.Items[MemoList.Items.Count - 1]);
                MemoList.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(120)))
                    { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
            }, DispatcherPriority.Background);
        }

        // ── 메시지 스크롤 영역 좌클릭: 선택 모드 전체 해제 + 컨텍스트메뉴 닫기 ──
        //    (버블 내부 클릭은 BubbleBorder_MouseDown으로 자체 처리 — 여기서는 외부/빈 영역만)
        private void MsgScroll_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            bool clickedInsideBubble = false;

            // 1) 클릭이 액션 패널 내부면 — 패널을 닫지 않고 통과 (버튼 클릭 허용)
            if (_currentActionPanel != null)
            {
                // The walk goes up from the clicked element. A click inside the open action panel
                // returns immediately, which skips every later step, including the rubber-band
                // start.
                DependencyObject? hitCheck = e.OriginalSource as DependencyObject;
                while (hitCheck != null)
                {
                    if (hitCheck == _currentActionPanel) return; // 패널 내부 — 패널 유지하고 종료
                    hitCheck = HitWalkParent(hitCheck);
                }
                // 패널 외부 클릭 → 패널 닫기
                HideActionPanel(_currentActionPanel);
                _currentActionPanel = null;
            }

            // 2) 버블 내부 클릭 여부 확인
            DependencyObject? cur = e.OriginalSource as DependencyObject;
            // The walk stops at the first ListBoxItem, so a click counts as inside a bubble only
            // when an element named BubbleBorder lies between the clicked element and its list
            // item.
            while (cur != null)
            {
                if (cur is ListBoxItem) break;
                if (cur is FrameworkElement fe && fe.Name == "BubbleBorder") { clickedInsideBubble = true; break; }
                cur = HitWalkParent(cur);
            }

            if (!clickedInsideBubble && _rightClickHighlightedBubble != null)
            {
                ClearRightClickHighlightIfCurrent(_rightClickHighlightedBubble);
            }

            // 4) 히스토리(본문) 클릭 시 하단 메시지 입력창으로 포커스
            if (!clickedInsideBubble && e.ChangedButton == MouseButton.Left)
            {
                // Focus moves to the message input only for ordinary rooms; browser, usable
                // coding-agent and notepad rooms keep their own focus.
                var currentRoomId = Vm.SelectedThreadRoom?.Id;
                var isSpecialDock = currentRoomId != null
                    && (SettingsService.IsBrowserRoom(currentRoomId)
                        || SettingsService.IsCodingAgentRoomUsable(currentRoomId)
                        || SettingsService.IsNotepadRoom(currentRoomId));
                if (!isSpecialDock)
                    FocusActiveInput();
            }

            // 3) 선택 모드: 버블 내부 클릭이 아닌 경우 → 전체 해제 (Ctrl 누른 상태는 유지)
            if (Vm.IsSelectionMode && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
            {
                // 버블 내부 클릭은 그대로 — BubbleBorder_MouseDown이 처리
                if (clickedInsideBubble) return;
                // 컨텍스트메뉴 닫기 직후 300ms: 선택 + Delete 예약 방지
                if ((DateTime.Now - _lastContextMenuCloseTime).TotalMilliseconds < 300)
                    return;
                // Reached only for clicks outside bubbles, made without Ctrl, and more than 300 ms
                // after a context menu closed.
                Vm.IsSelectionMode = false;
            }

            // 5) 러버밴드 선택 시작 좌표 기록
            // ※ _contextMenuOpen이 true이면(자동 닫기 대기 중) 러버밴드 시작 금지
            if (e.ChangedButton == MouseButton.Left && !_contextMenuOpen &&
                IsRubberBandableHit(e.OriginalSource))
            {
                // The rubber-band exclusion list also covers usable AI chat rooms, which the focus
                // check above does not. The origin is stored together with the scroll offset so a
                // later drag can account for scrolling.
                var currentRoomId2 = Vm.SelectedThreadRoom?.Id;
                var isSpecialDock2 = currentRoomId2 != null
                    && (SettingsService.IsBrowserRoom(currentRoomId2)
                        || SettingsService.IsCodingAgentRoomUsable(currentRoomId2)
                        || SettingsService.IsNotepadRoom(currentRoomId2)
                        || SettingsService.IsAiChatRoomUsable(currentRoomId2));
                if (!isSpecialDock2)
                {
                    _rubberPendingOrigin = e.GetPosition(MemoList);
                    _rubberOriginVOffset = _memoScroll?.VerticalOffset ?? 0;
                }
            }
        }

        /// <summary>원본 이벤트 지점에서 비주얼 또는 논리적 부모로 올라가는 도우미 메서드입니다. (Visual/Visual3D가 아닌 객체 대응)</summary>
        private static DependencyObject? HitWalkParent(DependencyObject node)
        {
            // Visual and Visual3D nodes use the visual tree; other elements, such as text runs,
            // use the logical parent, because VisualTreeHelper.GetParent rejects non-visual
            // objects.
            if (node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D)
                return System.Windows.Media.VisualTreeHelper.GetParent(node);
            return System.Windows.LogicalTreeHelper.GetParent(node);
        }

        // ── Ctrl+Wheel: UI 폰트 크기 1 단위 조정 (입력창↔말풍선 연동) ──
        private void MsgScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Without Ctrl the wheel is left alone for normal scrolling; with Ctrl it is handled
            // so the list does not scroll.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            e.Handled = true;
            // Only the sign of Delta matters, giving a step of one per notch, clamped to 10
            // through 28: 28 plus one stays 28.
            Vm.BubbleFontSize = Math.Clamp(Vm.BubbleFontSize + (e.Delta > 0 ? 1 : -1), 10.0, 28.0);
            // Tag chips and the IME caret depend on the font size, so both are refreshed after it
            // changes.
            RebuildSelectedTagChips();
            RefreshImeCaretAfterFontSizeChange();
        }

        private void InputBox_KeyDown(object sender, KeyEventArgs e)
        {
            // ── 빈 입력창 Backspace: 마지막 태그 제거 (항상 최우선) ──
            if (e.Key == Key.Back && Keyboard.Modifiers == ModifierKeys.None && TryRemoveLastSelectedTagFromEmptyInput())
            {
                e.Handled = true;
                return;
            }

            // ── 스니펫 자동완성 팝업 키 처리 ──
            if (_suggestIdx >= 0 && Keyboard.Modifiers == ModifierKeys.None)
            {
                // Up and Down wrap around the list: with 5 items, Up from index 0 selects index 4,
                // and Down from 4 selects 0.
                int total = _suggestButtons.Count;
                if (e.Key == Key.Up)
                {
                    SetSuggestSelection((_suggestIdx - 1 + total) % total);  // ▲(팝업 하→상 순서)
                    e.Handled = true; return;
                }
                if (e.Key == Key.Down)
                {
                    SetSuggestSelection((_suggestIdx + 1) % total);          // ▼(팝업 상→하 순서)
                    e.Handled = true; return;
                }
                if (e.Key == Key.Enter)
                {
                    ActivateSuggest(_suggestIdx);
                    e.Handled = true; return;
                }
                if (e.Key == Key.Escape)
                {
                    CloseSnippetSuggest();
                    e.Handled = true; return;
                }
            }

            // ── @ #이름 태그 팝업(본문) 키 처리 ──
            if (_hashTagDropdownOpen && Keyboard.Modifiers == ModifierKeys.None)
            {
                // The hn checks keep an empty dropdown from reaching the modulo or the wrap logic.
                int hn = _hashTagDropdownBtns.Count;
                if (e.Key == Key.Up && hn > 0)
                {
                    // Up from index 0 or from no selection (−1) wraps to the last item.
                    SetHashTagDropdownSelection(_hashTagCmdIdx <= 0 ? hn - 1 : _hashTagCmdIdx - 1);
                    e.Handled = true; return;
                }
                if (e.Key == Key.Down && hn > 0)
                {
                    SetHashTagDropdownSelection((_hashTagCmdIdx + 1) % hn);
                    e.Handled = true; return;
                }
                // Enter is consumed only when an item is selected. Otherwise it continues to the
                // later branches and can send the message.
                if (e.Key == Key.Enter && _hashTagCmdIdx >= 0)
                {
                    ActivateHashTagDropdown(_hashTagCmdIdx);
                    e.Handled = true; return;
                }
                if (e.Key == Key.Escape)
                {
                    CloseHashTagDropdown();
                    e.Handled = true; return;
                }
            }

            // ── 슬래시(/) 시스템 명령 팝업 키 처리 (레이블·노트·DM만) ──
            if (_slashCmdIdx >= 0 && Keyboard.Modifiers == ModifierKeys.None)
            {
                // Navigation skips hidden slash commands through the visible-index helpers.
                if (e.Key == Key.Up) { SetSlashSelection(PrevVisibleSlashIdx(_slashCmdIdx)); e.Handled = true; return; }
                if (e.Key == Key.Down) { SetSlashSelection(NextVisibleSlashIdx(_slashCmdIdx)); e.Handled = true; return; }
                if (e.Key == Key.Enter) { ActivateSlashCommand(_slashCmdIdx); e.Handled = true; return; }
                if (e.Key == Key.Escape) { CloseSlashPopup(); e.Handled = true; return; }
            }

            // Alt+C/S/X/J 코드블록 언어 단축키 (Alt 조합은 WM_SYSKEYDOWN으로 오므로 SystemKey 사용)
            if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                // Alt combinations arrive as Key.System with the real key in SystemKey. Plain keys
                // are read from Key.
                var key = e.Key == Key.System ? e.SystemKey : e.Key;
                var lang = key switch
                {
                    Key.C => "code",
                    Key.S => "sql",
                    Key.X => "xml",
                    Key.J => "json",
                    _ => null
                };
                if (lang != null)
                {
                    // The language is stored before code mode is switched on, so the code input
                    // opens with it.
                    _codeLanguage = lang;
                    SetCodeMode(true, moveFocus: true);
                    CodeInputBox.Focus();
                    e.Handled = true;
                    return;
                }
            }

            // ── Esc(단독): 입력창 포커스 해제 ──
            if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
            {
                // Focus moves to the window itself, which clears keyboard focus from the input
                // box.
                var win = Window.GetWindow(this);
                if (win != null)
                {
                    FocusManager.SetFocusedElement(win, win);
                    Keyboard.Focus(win);
                }
                e.Handled = true;
                return;
            }


            // Only Enter reaches the sending logic; every other key keeps its default behavior.
            if (e.Key != Key.Enter) return;
            var ctrl  = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            var shift = (Keyboard.Modifiers & ModifierKeys.Shift)   == ModifierKeys.Shift;

            // Ctrl+Enter and Shift+Enter insert a paragraph break instead of sending.
            if (ctrl || shift)
            {
                e.Handled = true;
                BreakParagraphWithCaretAnchor(InputBox);
                return;
            }

            // 코드 언어는 Alt+C/S/X/J 단축키로만 전환 (버튼 없음)
            // 일반 Enter: 전송
            Vm.SendMemoCommand.Execute(null);
            // Plain Enter is consumed after sending, so no newline is inserted.
            e.Handled = true;
        }

        private void InputBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only ">" typed outside code mode is rewritten.
            if (e.Text != ">" || _codeMode) return;

            var caretBefore = InputBox.CaretPosition;
            // Holds all text from the start of the document to the caret, and is used by both the
            // arrow check and the tag match.
            var textBefore  = new TextRange(InputBox.Document.ContentStart, caretBefore).Text;

            // => → ⇒ 치환 (직전 = 를 ⇒ 로 바꿈)
            if (textBefore.EndsWith("="))
            {
                // The range spans one symbol back from the caret. Typing ">" after "a=" replaces
                // that "=" with ⇒, giving "a⇒" instead of "a=>".
                var lineStart = caretBefore.GetPositionAtOffset(-1, LogicalDirection.Backward);
                if (lineStart != null)
                {
                    e.Handled = true;
                    var eqRange = new TextRange(lineStart, caretBefore);
                    eqRange.Text = "⇒";
                    InputBox.CaretPosition = eqRange.End;  // ⇒ 바로 뒤로 캐럿 이동
                    return;
                }
            }

            // HTML 태그 자동 닫기
            var tagMatch = System.Text.RegularExpressions.Regex.Match(textBefore, @"<([a-zA-Z][a-zA-Z0-9]*)$");
            // The pattern needs a letter followed by letters or digits directly before the caret.
            // "<div" then ">" becomes "<div></div>", while "<a href" does not match because of the
            // space.
            if (!tagMatch.Success) return;

            var tag     = tagMatch.Groups[1].Value;
            var closing = $"</{tag}>";
            // The typed ">" is suppressed because it is inserted below together with the closing
            // tag.
            e.Handled = true;

            // ">" 삽입 포지션
            var closeAnchor = caretBefore.GetInsertionPosition(LogicalDirection.Forward);
            // ">" + closingTag 삽입 (한 번에)
            closeAnchor.InsertTextInRun(">" + closing);
            // 캐럿을 삽입된 ">" 바로 뒤(= 닫는 태그 앞)로 이동
            var caretTarget = closeAnchor.GetPositionAtOffset(1, LogicalDirection.Forward);
            // The caret is placed one position past the insertion point, right after ">" and
            // before the closing tag.
            if (caretTarget != null)
                InputBox.CaretPosition = caretTarget;
        }

    }
}
