/*
 * Handles mouse input on memo bubbles: left clicks for highlight, Shift range selection, Ctrl
 * toggling, pending selection or URL actions and double-click checking, and drag-handle presses
 * that only arm a drag. The arming step records _handlePressOrigin, _pendingBubbleDrag and
 * _pendingBubbleDragElement, and Root_PreviewMouseMove consumes them once the pointer passes a
 * distance threshold. When the threshold is passed, it sets _draggingBubble, animates the other
 * selected rows toward the dragged row and builds a cross-window ghost from the row's current
 * visuals. While the ghost exists, every move re-runs UpdateBubbleDropTarget. That method keeps
 * one current target in the _bubble* fields: a mergeable bubble in this list, another room's card,
 * a calendar day or a sticky window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views;

public partial class MemoThreadView : UserControl
{
    /// <summary>
    /// The checks run in a fixed order: an editing bubble blocks everything, then the highlight
    /// update, then Shift, Ctrl, selection mode, a first click on a URL bubble, and the
    /// double-click check. Every branch after the first guard marks the event handled.
    /// </summary>
    private async void Bubble_LeftClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not MemoMessage msg) return;

        // 편집 중 버블
        if (Vm.MemoMessages.Any(x => x.IsEditing))
        {
            // While any bubble is being edited, clicks on bubbles are swallowed before highlight,
            // selection or the action panel change.
            e.Handled = true;
            return;
        }

        // 입력창 포커스 해제
        DropInputFocus();

        // 우클릭 하이라이트 갱신을 위해 추적 상태 업데이트.
        var prevRightHighlight = _rightClickHighlightedBubble;
        // prevRightHighlight is read before this call because the Ctrl branch below still needs
        // the bubble whose highlight is being cleared.
        ClearPreviousRightClickHighlight(msg);
        // 선택된 버블은 시각적으로 IsSelected 강조가 있으므로 우클릭 하이라이트 추가 안 함
        if (!msg.IsSelected)
        {
            // Only one bubble is tracked in _rightClickHighlightedBubble, so setting it here
            // replaces any earlier highlight.
            msg.IsRightClickHighlighted = true;
            _rightClickHighlightedBubble = msg;
        }

        // 현재 버블 인덱스
        var index = Vm.MemoMessages.IndexOf(msg);

        // 수정키가 눌린 상태인지 확인 (좌클릭 + 수정키)
        bool isShiftPressed = (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        bool isCtrlPressed = (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

        // Any open action panel closes on each click that gets this far, including modifier
        // clicks.
        if (_currentActionPanel != null)
        {
            HideActionPanel(_currentActionPanel);
            _currentActionPanel = null;
        }

        // Shift + 좌클릭: 선택영역 확장
        if (isShiftPressed)
        {
            // Clearing the pending drag stops the following mouse move from turning this
            // Shift-click into a bubble drag.
            ApplyShiftRangeSelection(msg, index);
            _pendingBubbleDrag = null;
            e.Handled = true;
            return;
        }

        // Ctrl+좌클릭: 선택 토글.
        if (isCtrlPressed)
        {
            // Entering selection mode folds the previous highlight into the selection: highlight
            // A, then Ctrl-click B, and both A and B end up selected.
            if (!Vm.IsSelectionMode)
            {
                Vm.IsSelectionMode = true;
                // 이전 우클릭 하이라이트 버블도 선택에 포함.
                if (prevRightHighlight != null)
                {
                    prevRightHighlight.IsRightClickHighlighted = false;
                    prevRightHighlight.IsSelected = true;
                }
                msg.IsSelected = true;
            }
            else
            {
                // Already in selection mode, only the clicked bubble flips, and other selections
                // stay.
                msg.IsSelected = !msg.IsSelected;
            }
            msg.IsRightClickHighlighted = false;
            _rightClickHighlightedBubble = null;
            // The anchor moves to the Ctrl-clicked bubble, so the next Shift-click extends from
            // here.
            _selectionAnchorMemoId = msg.Id;
            _pendingBubbleDrag = null;
            e.Handled = true;
            return;
        }

        // In selection mode the toggle is stored as pending rather than applied now; starting a
        // drag clears it, so pressing a selected bubble to drag it does not deselect it.
        if (Vm.IsSelectionMode)
        {
            _pendingSelectionToggle = msg;
            _selectionAnchorMemoId = msg.Id;
            e.Handled = true;
            return;
        }

        // URL 버블 첫 클릭 → 보류 상태.
        if (msg.IsUrl && e.ClickCount == 1)
        {
            // A URL bubble's first click is also held as pending and is cleared if a drag starts;
            // the second click of a double-click has ClickCount 2 and falls through to the check
            // path.
            _pendingUrlOpen = msg;
            _selectionAnchorMemoId = msg.Id;
            e.Handled = true;
            return;
        }

        // Check toggling by double-click depends on the setting, and the 500 ms gate limits the
        // rate: a toggle at 0 ms blocks one at 300 ms but allows one at 600 ms.
        if (SettingsService.LoadDoubleClickToCheck() && e.ClickCount == 2)
        {
            var now = DateTime.Now;
            if ((now - _lastToggleTime).TotalMilliseconds >= 500)
            {
                _lastToggleTime = now;
                // A highlight on this bubble is removed before its check state is toggled.
                ClearRightClickHighlightIfCurrent(msg);
                await Vm.ToggleCheckCommand.ExecuteAsync(msg.Id);
            }
        }

        // A plain click also becomes the anchor for a later Shift range.
        _selectionAnchorMemoId = msg.Id;
        e.Handled = true; // 상위 핸들러로의 이벤트 전파 차단
    }

    /// <summary>
    /// Only arms a drag; the actual start happens in Root_PreviewMouseMove after the threshold. The
    /// event is not marked handled, so the bubble's click handling still runs.
    /// </summary>
    private void DragHandle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // 컨텍스트 메뉴 활성 중에는 핸들 클릭 차단
        if (_contextMenuOpen)
        {
            // While the context menu is open, handle presses are ignored.
            return;
        }

        // 컨텍스트 메뉴 닫힌 직후 300ms 동안도 드래그 시작 차단 (메뉴 선택과의 경쟁 방지)
        if ((DateTime.Now - _lastContextMenuCloseTime).TotalMilliseconds < 300)
        {
            // For example, if the menu closed 250 ms ago the press is ignored, and at 310 ms it
            // arms normally.
            return;
        }

        // Ctrl/Shift 수정키가 눌리면 드래그를 시작하지 않는다.
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0)
        {
            // Modified presses are left to the Shift and Ctrl selection paths in Bubble_LeftClick.
            return;
        }

        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not MemoMessage memo) return;

        // 편집 중 버블은 드래그 불가
        if (memo.IsEditing)
        {
            return;
        }

        // Window coordinates, matching the point Root_PreviewMouseMove compares against.
        _handlePressOrigin = e.GetPosition(null);
        _pendingBubbleDrag = memo;
        // 고스트 캡처용으로 버블 행(BubbleRow)을 찾아 보관
        _pendingBubbleDragElement = FindBubbleRow(fe) ?? fe;
    }

    /// <summary>
    /// Starts at the given node itself and walks visual parents; returns the first Grid named
    /// "BubbleRow", or null.
    /// </summary>
    private static FrameworkElement? FindBubbleRow(DependencyObject? from)
    {
        for (DependencyObject? node = from; node != null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is Grid g && g.Name == "BubbleRow") return g;
        }
        return null;
    }

    /// <summary>
    /// The highlight stays when it already belongs to the clicked bubble, so clicking it again
    /// keeps it.
    /// </summary>
    private void ClearPreviousRightClickHighlight(MemoMessage current)
    {
        if (_rightClickHighlightedBubble == null) return;
        if (_rightClickHighlightedBubble == current) return;

        _rightClickHighlightedBubble.IsRightClickHighlighted = false;
        _rightClickHighlightedBubble = null;
    }

    /// <summary>
    /// Counterpart of the method above: clears only when the tracked bubble is the given one.
    /// </summary>
    private void ClearRightClickHighlightIfCurrent(MemoMessage current)
    {
        if (_rightClickHighlightedBubble != current) return;
        current.IsRightClickHighlighted = false;
        _rightClickHighlightedBubble = null;
    }

    /// <summary>
    /// The anchor is the stored anchor id if that memo is still in the list, else the first
    /// selected memo, else the clicked memo. With the anchor at 2 and a click at 5, indexes 2 to 5
    /// become selected and every other memo is deselected. The anchor is not moved, so repeated
    /// Shift-clicks pivot around it.
    /// </summary>
    private void ApplyShiftRangeSelection(MemoMessage clicked, int clickedIndex)
    {
        // A memo not found in the list (index -1) changes nothing.
        if (clickedIndex < 0) return;

        int anchorIndex = -1;
        if (!string.IsNullOrEmpty(_selectionAnchorMemoId))
        {
            anchorIndex = FindMemoIndexById(_selectionAnchorMemoId);
        }

        if (anchorIndex < 0)
        {
            int firstSelected = FindFirstSelectedMemoIndex();
            anchorIndex = firstSelected >= 0 ? firstSelected : clickedIndex;
        }

        var from = Math.Min(anchorIndex, clickedIndex);
        var to = Math.Max(anchorIndex, clickedIndex);
        bool any = false;
        for (int i = 0; i < Vm.MemoMessages.Count; i++)
        {
            var m = Vm.MemoMessages[i];
            bool shouldSelect = i >= from && i <= to;
            // Assigns only when the value differs.
            if (m.IsSelected != shouldSelect) m.IsSelected = shouldSelect;
            any |= shouldSelect;
        }

        // The clicked memo is always inside the range, so any is true whenever this point is
        // reached.
        Vm.IsSelectionMode = any;
        clicked.IsRightClickHighlighted = true;
        _rightClickHighlightedBubble = clicked;
    }

    /// <summary>
    /// Linear search; returns -1 for an empty id or when no memo matches.
    /// </summary>
    private int FindMemoIndexById(string memoId)
    {
        if (string.IsNullOrEmpty(memoId)) return -1;

        for (int i = 0; i < Vm.MemoMessages.Count; i++)
        {
            if (Vm.MemoMessages[i].Id == memoId) return i;
        }

        return -1;
    }

    /// <summary>
    /// Lowest selected index in list order, or -1 when none is selected.
    /// </summary>
    private int FindFirstSelectedMemoIndex()
    {
        for (int i = 0; i < Vm.MemoMessages.Count; i++)
        {
            if (Vm.MemoMessages[i].IsSelected) return i;
        }

        return -1;
    }

    /// <summary>
    /// Priority per move: an active rubber band, then an active ghost, then a released button, then
    /// a possible rubber band when no drag is armed, and finally starting a bubble drag.
    /// </summary>
    private void Root_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_rubberActive)
        {
            UpdateRubberBand(e.GetPosition(MemoList));
            e.Handled = true;
            return;
        }

        if (_bubbleGhost != null)
        {
            _bubbleGhost.MoveToMouse();
            UpdateBubbleDropTarget();
            e.Handled = true;
            return;
        }

        if (e.LeftButton != MouseButtonState.Pressed)
        {
            // A released button drops the pending rubber-band origin, while an armed bubble drag
            // stays as it is.
            _rubberPendingOrigin = null;
            return;
        }

        if (_pendingBubbleDrag == null)
        {
            if (_rubberPendingOrigin != null)
            {
                var origin = _rubberPendingOrigin.Value;
                var p = e.GetPosition(MemoList);
                // The threshold is twice the system drag distance; if that is 4 px, the pointer
                // must move more than 8 px on either axis.
                if (Math.Abs(p.X - origin.X) > SystemParameters.MinimumHorizontalDragDistance * 2 ||
                    Math.Abs(p.Y - origin.Y) > SystemParameters.MinimumVerticalDragDistance * 2)
                {
                    StartRubberBand(p);
                    e.Handled = true;
                }
            }
            return;
        }

        var currentPos = e.GetPosition(null);
        // Measured in window coordinates, like the press origin stored by
        // DragHandle_PreviewMouseDown.
        var diff = _handlePressOrigin - currentPos;
        if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance * 2 &&
            Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance * 2)
        {
            return;
        }

        var roomId = Vm.SelectedThreadRoom?.Id;

        // 브라우저/코딩 에이전트/메모장/AI 채팅 칸 — 드래그 미지원
        if (roomId != null
            && (SettingsService.IsBrowserRoom(roomId)
             || SettingsService.IsCodingAgentRoomUsable(roomId)
             || SettingsService.IsNotepadRoom(roomId)
             || SettingsService.IsAiChatRoomUsable(roomId)))
        {
            // For these room kinds the armed drag is dropped, so later moves do nothing until the
            // next handle press.
            _pendingBubbleDrag = null;
            _pendingBubbleDragElement = null;
            return;
        }

        var dragRow = _pendingBubbleDragElement;        // 고스트에 캡처할 행
        var memo = _pendingBubbleDrag;
        // The pending drag is consumed once and cleared before any further exit.
        _pendingBubbleDrag = null;
        _pendingBubbleDragElement = null;

        if (dragRow == null) return;

        // _draggingBubble must be set before the gathering animation, which reads it. Clearing the
        // pending toggle and URL open keeps the release after a drag from also toggling or
        // opening.
        _draggingBubble = memo;
        _pendingSelectionToggle = null;
        _pendingUrlOpen = null;
        Vm.IsBubbleDragging = true;

        // 1) 다른 선택 버블들이 드래그 중인 버블 위치로 모여드는 애니메이션 (고스트 생성 전에).
        StartGatheringAnimationIfMultiSelect(dragRow);

        // 2) 반투명 고스트 (표시할 버블 묶음 = 드래그 버블 + 선택된 다른 버블들).
        int visibleGroupCount = (Vm.IsSelectionMode && memo.IsSelected)
            ? Vm.MemoMessages.Count(m => m.IsSelected)
            : 0;
        // 묶음 고스트에서는 BubbleBorder 의 행 내 X 오프셋을 측정해 고스트에 전달.
        double sootingWidthHint = 0;
        // The group count is 0 unless the dragged bubble is part of the selection: dragging one of
        // three selected bubbles gives 3, and dragging an unselected bubble gives a single ghost.
        if (visibleGroupCount >= 2)
        {
            var sootBorder = FindVisualChildren<Border>(dragRow).FirstOrDefault(b => b.Name == "BubbleBorder");
            if (sootBorder != null)
            {
                // The X offset of BubbleBorder's top-left inside the row; the transform throws
                // when the two share no visual ancestor, leaving 0.
                try { sootingWidthHint = sootBorder.TransformToVisual(dragRow).Transform(new Point(0, 0)).X; }
                catch { /* 측정 실패 시 0 */ }
            }
        }
        // 묶음 고스트에서는 시간 텍스트를 숨긴 채 캡처.
        System.Windows.Controls.TextBlock? ghostTimeText = null;
        // Hidden keeps the layout space, and UpdateLayout applies the change before the ghost is
        // built; the text is made visible again right after.
        if (visibleGroupCount >= 2)
        {
            var tt = FindVisualChildren<System.Windows.Controls.TextBlock>(dragRow)
                .FirstOrDefault(x => x.Name == "TimeText");
            if (tt != null && tt.Visibility == System.Windows.Visibility.Visible)
            {
                tt.Visibility = System.Windows.Visibility.Hidden;
                tt.UpdateLayout();
                ghostTimeText = tt;
            }
        }
        // 미체크 버블의 DockPanel/BubbleBorder 반투명은 캡처 동안만 불투명으로.
        var dockForGhost = FindVisualChildren<System.Windows.Controls.DockPanel>(dragRow)
            .FirstOrDefault(d => d.Name == "BubbleDock");
        bool dockOpacityRestored = false;
        // The opacity is forced to 1 only while the ghost is built and is cleared again right
        // after construction.
        if (!memo.Checked && dockForGhost != null && dockForGhost.Opacity < 1.0)
        {
            dockForGhost.SetCurrentValue(System.Windows.UIElement.OpacityProperty, 1.0);
            dockOpacityRestored = true;
        }
        var bubbleBorderForGhost = FindVisualChildren<System.Windows.Controls.Border>(dragRow)
            .FirstOrDefault(b => b.Name == "BubbleBorder");
        bool bubbleBorderOpacityRestored = false;
        if (!memo.Checked && bubbleBorderForGhost != null && bubbleBorderForGhost.Opacity < 1.0)
        {
            bubbleBorderForGhost.SetCurrentValue(System.Windows.UIElement.OpacityProperty, 1.0);
            bubbleBorderOpacityRestored = true;
        }
        // An unchecked memo's ghost is drawn at 0.6 opacity.
        double ghostOpacity = memo.Checked ? 1.0 : 0.6;
        // 다른 창(스티키) 위에도 보이는 고스트
        _bubbleGhost = new DragHelper.CrossWindowGhost(dragRow, visibleGroupCount, sootingWidthHint, ghostOpacity);
        if (dockOpacityRestored)
        {
            dockForGhost!.ClearValue(System.Windows.UIElement.OpacityProperty);
        }
        if (bubbleBorderOpacityRestored)
        {
            bubbleBorderForGhost!.ClearValue(System.Windows.UIElement.OpacityProperty);
        }
        if (ghostTimeText != null)
        {
            ghostTimeText.Visibility = System.Windows.Visibility.Visible;
        }
        // SubTree capture keeps mouse moves routed here while the cursor is over other windows, so
        // the ghost and drop target keep updating.
        Mouse.Capture(this, CaptureMode.SubTree);
        _bubbleGhost.MoveToMouse();
        e.Handled = true;
    }

    /// <summary>드래그 시작 직전에, "선택된" 다른 버블 행들을 비주얼 트리에서 찾아
    /// 드래그 중인 행의 화면상 중심 쪽으로 이동하며 사라지는 애니메이션을 건다.</summary>
    private void StartGatheringAnimationIfMultiSelect(FrameworkElement draggedRow)
    {
        // The list is emptied first, so RestoreGatheredBubbles only sees rows gathered by this
        // drag.
        _gatheringBubbles.Clear();
        if (!Vm.IsSelectionMode) return;
        // Gathering happens only when the dragged bubble itself belongs to the selection.
        if (_draggingBubble == null || !_draggingBubble.IsSelected) return;

        var gatherIds = Vm.MemoMessages
            .Where(m => m.IsSelected && m.Id != _draggingBubble.Id)
            .ToList();
        if (gatherIds.Count == 0) return;

        // 목표(모여드는 곳) = 드래그 중인 행의 화면 중심
        Point destScreen;
        try
        {
            var size = new System.Windows.Size(draggedRow.ActualWidth, draggedRow.ActualHeight);
            // PointToScreen throws when the row is not attached to a presentation source; then no
            // animation runs.
            destScreen = draggedRow.PointToScreen(new Point(size.Width / 2, size.Height / 2));
        }
        catch { return; }

        var ids = new System.Collections.Generic.HashSet<string>(gatherIds.Select(m => m.Id));
        // Only rows currently present in the visual tree under MemoList can be found and animated.
        var gathers = FindGatherableBubbleRows(MemoList, ids);

        var duration = new System.Windows.Duration(TimeSpan.FromMilliseconds(200));
        var easing = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn };
        foreach (var row in gathers)
        {
            try
            {
                row.PointToScreen(new Point(row.ActualWidth / 2, row.ActualHeight / 2));
            }
            catch { continue; }

            Point local;
            try
            {
                // The destination is converted into each row's own coordinates; for a row 200 wide
                // with local.X 150, dx is 150 - 100 = 50.
                local = row.PointFromScreen(destScreen);
            }
            catch { continue; }

            double dx = local.X - row.ActualWidth / 2;
            double dy = local.Y - row.ActualHeight / 2;

            var tt = EnsureRowTranslate(row);
            // 이전 드래그의 잔여 Opacity 애니메이션 정리
            row.BeginAnimation(UIElement.OpacityProperty, null);
            var origOpacity = row.Opacity;
            _gatheringBubbles.Add((row, origOpacity));

            // Starting from tt.X and tt.Y lets a row that is still moving continue from its
            // current offset.
            tt.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                new System.Windows.Media.Animation.DoubleAnimation(tt.X, dx, duration) { EasingFunction = easing });
            tt.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(tt.Y, dy, duration) { EasingFunction = easing });
            // When the 200 ms animations end, the rows keep their end values (moved and
            // transparent) until restored.
            row.BeginAnimation(UIElement.OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(origOpacity, 0, duration) { EasingFunction = easing });
        }
    }

    /// <summary>드래그 종료/취소 시 모여들었던 버블들을 원래 자리로 되돌리는 애니메이션.</summary>
    private void RestoreGatheredBubbles(HashSet<string>? skipIds = null)
    {
        if (_gatheringBubbles.Count == 0) return;

        var duration = new System.Windows.Duration(TimeSpan.FromMilliseconds(160));
        var easing = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        foreach (var (row, originalOpacity) in _gatheringBubbles)
        {
            if (skipIds != null && row.DataContext is MemoMessage m && skipIds.Contains(m.Id)) continue;
            var tt = EnsureRowTranslate(row);
            var animX = new System.Windows.Media.Animation.DoubleAnimation(tt.X, 0, duration) { EasingFunction = easing };
            var animY = new System.Windows.Media.Animation.DoubleAnimation(tt.Y, 0, duration) { EasingFunction = easing };
            var capturedRow = row;
            var animOpacity = new System.Windows.Media.Animation.DoubleAnimation(row.Opacity, originalOpacity, duration) { EasingFunction = easing };
            // 완료 시 애니메이션을 해제하고 로컬 값으로 고정
            animOpacity.Completed += (_, _) =>
            {
                capturedRow.BeginAnimation(UIElement.OpacityProperty, null);
                capturedRow.Opacity = originalOpacity;
            };
            animX.Completed += (_, _) =>
            {
                tt.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
                tt.X = 0;
            };
            animY.Completed += (_, _) =>
            {
                tt.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
                tt.Y = 0;
            };
            tt.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, animX);
            tt.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, animY);
            row.BeginAnimation(UIElement.OpacityProperty, animOpacity);
        }
        _gatheringBubbles.Clear();
    }
    
    /// <summary>
    /// Reuses an existing TranslateTransform; any other RenderTransform on the row is replaced.
    /// </summary>
    private static System.Windows.Media.TranslateTransform EnsureRowTranslate(FrameworkElement row)
    {
        if (row.RenderTransform is System.Windows.Media.TranslateTransform existing) return existing;
        var tt = new System.Windows.Media.TranslateTransform();
        row.RenderTransform = tt;
        return tt;
    }

    /// <summary>
    /// Collects every Grid named "BubbleRow" under root whose MemoMessage id is in ids.
    /// </summary>
    private static System.Collections.Generic.List<FrameworkElement> FindGatherableBubbleRows(DependencyObject root, System.Collections.Generic.HashSet<string> ids)
    {
        var result = new System.Collections.Generic.List<FrameworkElement>();
        foreach (var g in FindVisualChildren<Grid>(root))
        {
            if (g.Name != "BubbleRow") continue;
            if (g.DataContext is not MemoMessage m) continue;
            if (!ids.Contains(m.Id)) continue;
            result.Add(g);
        }
        return result;
    }

    /// <summary>
    /// Target priority: a merge bubble in this list, a card of another room, a calendar day, a
    /// sticky window, otherwise nothing. When a branch switches target it clears the fields of the
    /// other kinds.
    /// </summary>
    private void UpdateBubbleDropTarget()
    {
        var dragWin = Window.GetWindow(this);

        var mergeBorder = FindMergeTargetBorder();
        if (mergeBorder != null && mergeBorder.DataContext is MemoMessage mergeTarget)
        {
            // State and highlight change only when the merge target changes, not on every move.
            if (mergeTarget != _bubbleMergeTarget)
            {
                if (_bubbleMergeTarget != null) _bubbleMergeTarget.IsMergeHoverIndicatorVisible = false;
                _bubbleStickyTarget?.SetDropHighlight(false);
                _bubbleStickyTarget = null;
                _bubbleDropTarget = null;
                _bubbleDropRoom = null;
                _bubbleDropDay = null;
                _bubbleMergeTarget = mergeTarget;
                _bubbleMergeBorder = mergeBorder;
                mergeTarget.IsMergeHoverIndicatorVisible = true;
                CrossDrag.Highlight(mergeBorder);
            }
            return;
        }

        // 버블이 호버하는 합치기 대상이 없으면 표시 해제
        if (_bubbleMergeTarget != null)
        {
            _bubbleMergeTarget.IsMergeHoverIndicatorVisible = false;
            _bubbleMergeTarget = null;
            _bubbleMergeBorder = null;
            CrossDrag.ClearHighlight();
        }

        var mainWindow = Application.Current.MainWindow;
        var cardBorder = CrossDrag.BorderUnderCursor(dragWin, "CardBorder");
        // When the cursor is not over a card in the window holding this view, the main window is
        // searched too.
        if (cardBorder is null && !ReferenceEquals(dragWin, mainWindow))
        {
            cardBorder = CrossDrag.BorderUnderCursor(mainWindow, "CardBorder");
        }

        // A card that is not hit-test visible is treated as no card.
        if (cardBorder != null && !cardBorder.IsHitTestVisible) cardBorder = null;

        var room = (cardBorder?.Tag as ThreadRoom);
        // The current room's own card is not a drop target and falls through to the next checks.
        if (room != null && room.Id != Vm.SelectedThreadRoom?.Id)
        {
            if (!ReferenceEquals(cardBorder, _bubbleDropTarget))
            {
                _bubbleStickyTarget?.SetDropHighlight(false);
                _bubbleStickyTarget = null;
                _bubbleDropTarget = cardBorder;
                _bubbleDropRoom = room;
                _bubbleDropDay = null;
                CrossDrag.Highlight(cardBorder);
            }
            return;
        }

        var dayButton = CrossDrag.ButtonUnderCursor(dragWin);
        if (dayButton is null && !ReferenceEquals(dragWin, mainWindow))
        {
            dayButton = CrossDrag.ButtonUnderCursor(mainWindow);
        }

        // A calendar target stores only the cell's date.
        if (dayButton?.Tag is CalendarCell cell)
        {
            _bubbleStickyTarget?.SetDropHighlight(false);
            _bubbleStickyTarget = null;
            _bubbleDropTarget = null;
            _bubbleDropRoom = null;
            _bubbleDropDay = cell.Date;
            CrossDrag.Highlight(dayButton);
            return;
        }

        // Thread 카드/캘린더 날짜가 아니면 → 스티키 윈도우 호버 검사.
        var hitSticky = Application.Current.Windows.OfType<StickyNoteWindow>().FirstOrDefault(CrossDrag.CursorOver);
        if (hitSticky != null)
        {
            if (!ReferenceEquals(hitSticky, _bubbleStickyTarget))
            {
                _bubbleStickyTarget?.SetDropHighlight(false);
                _bubbleStickyTarget = hitSticky;
                hitSticky.SetDropHighlight(true);
            }
            _bubbleDropTarget = null;
            _bubbleDropRoom = null;
            _bubbleDropDay = null;
            CrossDrag.ClearHighlight();
            return;
        }
        _bubbleStickyTarget?.SetDropHighlight(false);
        _bubbleStickyTarget = null;

        // Nothing under the cursor: every target field and highlight is reset.
        ClearBubbleDropTarget();
    }

    /// <summary>
    /// Resets every kind of target at once, including the merge indicator and sticky highlight.
    /// </summary>
    private void ClearBubbleDropTarget()
    {
        if (_bubbleMergeTarget != null) _bubbleMergeTarget.IsMergeHoverIndicatorVisible = false;
        _bubbleDropTarget = null;
        _bubbleDropRoom = null;
        _bubbleDropDay = null;
        _bubbleMergeTarget = null;
        _bubbleMergeBorder = null;
        _bubbleStickyTarget?.SetDropHighlight(false);
        _bubbleStickyTarget = null;
        CrossDrag.ClearHighlight();
    }

    /// <summary>
    /// Returns the BubbleBorder under the cursor in MemoList when both the dragged and the hovered
    /// bubble are mergeable and the pair is allowed, otherwise null.
    /// </summary>
    private Border? FindMergeTargetBorder()
    {
        var source = _draggingBubble;
        if (source == null) return null;

        if (!RoomVmHelpers.IsMergeableBubble(source)) return null;

        // MemoList 좌표 기준으로 마우스 위치 계산.
        var p = CrossDrag.CursorPointIn(MemoList);
        if (p == null) return null;
        var cursorInMemoList = p.Value;

        if (double.IsNaN(cursorInMemoList.X) || double.IsNaN(cursorInMemoList.Y)) return null;
        // A cursor outside MemoList's bounds, for example over another window, never yields a
        // merge target.
        if (cursorInMemoList.X < 0 || cursorInMemoList.Y < 0
            || cursorInMemoList.X > MemoList.ActualWidth || cursorInMemoList.Y > MemoList.ActualHeight)
        {
            return null;
        }

        Border? targetBorder;
        try
        {
            // The hit may land on text content inside the bubble, so the search walks up to the
            // enclosing BubbleBorder.
            targetBorder = FindAncestorBubbleBorder(MemoList.InputHitTest(cursorInMemoList) as DependencyObject);
        }
        catch
        {
            return null;
        }

        var target = targetBorder?.DataContext as MemoMessage;
        if (target == null) return null;
        if (!RoomVmHelpers.IsMergeableBubble(target)) return null;

        // 선택 모드: 선택된 버블은 다른 선택된 버블에 합치지 않음 — 비선택 버블과만 합치기.
        if (Vm.IsSelectionMode && source.IsSelected)
        {
            // With A and B selected, dragging A over B gives null and over an unselected C gives
            // C; outside that case, any bubble except the dragged one qualifies.
            if (target.IsSelected) return null;
        }
        else if (ReferenceEquals(target, source))
        {
            return null;
        }

        return targetBorder;
    }

    /// <summary>
    /// Walks up through GetParentObject so content elements inside the bubble are crossed as well.
    /// </summary>
    private static Border? FindAncestorBubbleBorder(DependencyObject? node)
    {
        while (node != null)
        {
            if (node is Border b && b.Name == "BubbleBorder") return b;
            node = GetParentObject(node);
        }

        return null;
    }

    /// <summary>
    /// Content elements are checked first; visuals use VisualTreeHelper, and anything else falls
    /// back to the logical Parent.
    /// </summary>
    private static DependencyObject? GetParentObject(DependencyObject child)
    {
        // ContentElement(Run 등)는 VisualTreeHelper 가 throw — ContentOperations.GetParent 로 우회.
        if (child is ContentElement ce)
        {
            var parent = ContentOperations.GetParent(ce);
            if (parent != null) return parent;
            return (ce as FrameworkContentElement)?.Parent;
        }
        if (child is Visual || child is System.Windows.Media.Media3D.Visual3D)
        {
            return VisualTreeHelper.GetParent(child);
        }
        return (child as FrameworkContentElement)?.Parent;
    }

    /// <summary>
    /// Clears both the hover and the result merge flags on every memo in the list.
    /// </summary>
    private void ClearAllMergeIndicators()
    {
        foreach (var memo in Vm.MemoMessages)
        {
            memo.IsMergeHoverIndicatorVisible = false;
            memo.IsMergeResultIndicatorVisible = false;
        }
    }
}
