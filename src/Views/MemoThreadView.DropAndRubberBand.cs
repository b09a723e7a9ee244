/*
 * Handles the end of a pointer gesture on the memo list. It turns a finished bubble drag into one
 * of four actions: merging memos, moving memos to another room, appending text to a sticky note,
 * or opening the calendar event form for a day. A press that never became a drag is treated as a
 * selection toggle or a link open instead. It also runs the rubber-band selection: a rectangle
 * that starts on empty list space, selects the memo and separator rows it covers, and auto-scrolls
 * near the edges. Both gestures capture the mouse and share one cleanup path when capture is lost.
 * The file also builds the right-click menu for a bubble and opens the comments and schedule
 * windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using MenuItem = System.Windows.Controls.MenuItem;
using Point = System.Windows.Point;
using Separator = System.Windows.Controls.Separator;

namespace TalkRemind_WPF.Views;

public partial class MemoThreadView : UserControl
{
    /// <summary>
    /// 메모↔메모 드롭(머지), 메모→채팅룸 드롭(이동), 메모→포스트잇(덧붙이기), 메모→캘린더(일정 입력창 열기).
    /// 고스트/캡처는 무조건 끝내고, 드롭 판정·ViewModel 작업만 실패/취소 케이스를 가린다.
    /// (드롭 순간 커서가 타깃을 벗어나 있으면 _bubbleMergeTarget/_bubbleDropRoom 없이 판정되어 그냥 취소된다.)
    /// </summary>
    private async void Root_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // 러버밴드는 별도 상태 머신 — 버블 드래그와 섞이지 않음.
        if (_rubberActive)
        {
            EndRubberBand();
            e.Handled = true;
            return;
        }
        // A press that was waiting to grow into a rubber band is dropped here, so a plain click
        // never starts one later.
        _rubberPendingOrigin = null;
        // With no ghost, the press never became a drag. Whichever click action was deferred on
        // mouse down runs now, and all pending drag state is reset.
        if (_bubbleGhost == null)
        {
            // The pending values are copied to locals and the fields cleared first, so the action
            // below works on a snapshot and the next press starts clean.
            var pendingToggle = _pendingSelectionToggle;
            var pendingUrlOpen = _pendingUrlOpen;

            _pendingSelectionToggle = null;
            _pendingUrlOpen = null;
            _pendingBubbleDrag = null;
            _pendingBubbleDragElement = null;

            // A selection toggle wins over a URL open if both were recorded.
            if (pendingToggle != null)
            {
                pendingToggle.IsSelected = !pendingToggle.IsSelected;
                e.Handled = true;
            }
            else if (pendingUrlOpen != null)
            {
                // The trimmed content is handed to the shell as the target. Any exception from
                // launching is swallowed, and the click is still marked handled.
                try
                {
                    Process.Start(new ProcessStartInfo(
                        pendingUrlOpen.Content.Trim())
                    {
                        UseShellExecute = true
                    });
                }
                catch
                {
                }

                e.Handled = true;
            }

            return;
        }

        e.Handled = true;
        if (DataContext is not IRoomVm)
        {
            EndBubbleGhost();
            return;
        }

        // The drop target is recomputed at the release point, so the branches below act on where
        // the cursor is now. If no target is under it, every branch is skipped and the drag ends
        // as a cancel.
        UpdateBubbleDropTarget();
        var mergeTarget = _bubbleMergeTarget;
        var dropRoom = _bubbleDropRoom;
        var dropDay = _bubbleDropDay;
        var dragged = _draggingBubble;

        // Merging is checked before moving, sticky notes and calendar days, so it wins when more
        // than one target is set.
        if (mergeTarget != null && dragged != null)
        {
            var wasSelectionMode = Vm.IsSelectionMode;
            // The helper picks which memo ids fold into the target, based on the dragged memo, the
            // selection state and the current list. An empty result means there is nothing to
            // merge, so the drag just ends.
            var sourceIds = RoomVmHelpers.SelectMergeSourceIds(
                mergeTarget.Id,
                dragged.Id,
                wasSelectionMode,
                Vm.MemoMessages.ToList());
            if (sourceIds.Count == 0) { EndBubbleGhost(); return; }

            var sourceIdSet = new HashSet<string>(sourceIds);
            // The ghost and dragged fields are cleared before capture is released. A capture-lost
            // handler firing now would call EndBubbleGhost with no ghost to dispose.
            var ghostToFinalize = _bubbleGhost;
            _bubbleGhost = null;
            _draggingBubble = null;
            // Only the gathered bubbles that are being merged are restored, by passing their ids.
            RestoreGatheredBubbles(sourceIdSet);
            ClearBubbleDropTarget();
            if (Mouse.Captured == this) Mouse.Capture(null);
            Vm.IsBubbleDragging = false;
            // Only the ghost window is removed before the await. The ghost object itself is
            // disposed after the merge completes and the merge indicators are cleared.
            ghostToFinalize?.RemoveWindowOnly();
            if (wasSelectionMode) Vm.IsSelectionMode = false;
            await Vm.MergeMemosAsync(mergeTarget.Id, sourceIds);
            ClearAllMergeIndicators();
            ghostToFinalize?.Dispose();
            return;
        }

        if (dropRoom != null && dragged != null)
        {
            // The move takes the whole selection only if selection mode is on, at least one memo
            // is selected, and the dragged memo is one of them. Otherwise only the dragged memo
            // moves.
            var wasSelectionMode = Vm.IsSelectionMode && Vm.MemoMessages.Any(m => m.IsSelected) && dragged.IsSelected;
            var ghostToFinalize = _bubbleGhost;
            _bubbleGhost = null;
            _draggingBubble = null;
            ClearBubbleDropTarget();
            if (Mouse.Captured == this) Mouse.Capture(null);
            _gatheringBubbles.Clear();   // 이동 케이스: 모은 채 멈춰 섰으니 다시 펼치지 않는다
            ghostToFinalize?.RemoveWindowOnly();
            if (wasSelectionMode)
            {
                // The selected ids are taken and selection mode is exited in one call, then passed
                // to the move.
                var ids = Vm.TakeSelectedMemoIdsAndExitSelectionMode();
                await Vm.MoveMemosAsync(dropRoom.Id, ids);
            }
            else
            {
                await Vm.MoveMemosAsync(dropRoom.Id, new[] { dragged.Id });
            }
            ghostToFinalize?.Dispose();
            return;
        }

        // A sticky-note drop copies text and leaves the memo in place. The note and its service
        // are read before EndBubbleGhost clears the drop target.
        if (_bubbleStickyTarget != null && dragged != null)
        {
            // 포스트잇에 복사 — 대상 창의 저장 경로(ScheduleContentSave)로 본문에 덧붙인다.
            var note = _bubbleStickyTarget.Note;
            var service = _bubbleStickyTarget.Service;
            EndBubbleGhost();
            var text = (dragged.Content ?? "").Trim();
            // Blank memo text is not appended. Otherwise the text is added on a new line, or
            // becomes the whole content if the note is empty. Example: a note "a" plus memo "b"
            // gives "a\nb".
            if (!string.IsNullOrEmpty(text))
            {
                var current = note.Content ?? "";
                note.Content = current.Length == 0 ? text : current + "\n" + text;
                service.ScheduleContentSave(note, note.Content);
            }
            return;
        }

        if (dropDay.HasValue && dragged != null)
        {
            // 캘린더로 거는 드래그는 복사(원본 유지) — 일정 입력창에 본문을 채워 연다(사용자가 보고 수정 후 등록).
            // 선택 모드에서 드래그 대상이 선택돼 있으면 다른 선택 메모들도 줄바꿈으로 이어 같이 넣는다.
            EndBubbleGhost();
            var text = (dragged.Content ?? "").Trim();
            string? extra = null;
            // Extra text is added only when the dragged memo is part of an active selection.
            // Example: dragging selected memo "x" while "y" and "z" are also selected opens the
            // form with text "x" and extra "y\nz".
            if (Vm.IsSelectionMode && dragged.IsSelected)
            {
                var others = Vm.MemoMessages
                    .Where(m => m.IsSelected && m.Id != dragged.Id)
                    .Select(m => (m.Content ?? "").Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
                if (others.Count > 0) extra = string.Join("\n", others);
            }
            // The window hosting this view is used first, with the application main window as a
            // fallback. If neither is a MainWindow, the drop does nothing.
            var host = (MainWindow.GetWindow(this) as MainWindow)
                       ?? (Application.Current.MainWindow as MainWindow);
            if (host != null)
                await host.CalendarPanel.AddEventFromExternalAsync(dropDay.Value, text, extra, null);
            return;
        }

        // Reached when no target matched or nothing was being dragged. The drag ends as a cancel.
        EndBubbleGhost();
    }

    /// <summary>캡처를 잃으면(창 밖 클릭 등) 러버밴드와 드래그 고스트를 정리한다.</summary>
    private void Root_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // This view releases and recaptures the mouse itself. If it still holds capture when the
        // event arrives, nothing is cleaned up.
        if (Mouse.Captured == this) return;   // 직접 재캡처를 건 경우는 무시
        if (_rubberActive)
            EndRubberBand();
        EndBubbleGhost();
    }

    /// <summary>드래그 종료/해제 공통 정리 — 고스트 제거, 대상 하이라이트 해제, 캡처 해제, Vm 플래그 복원.</summary>
    private void EndBubbleGhost(bool restoreGathered = true)
    {
        // The ghost is detached from the field before disposal, so reentrant calls see no ghost
        // and cannot dispose it twice.
        var ghostToDispose = _bubbleGhost;
        _bubbleGhost = null;
        _draggingBubble = null;
        ClearBubbleDropTarget();
        ghostToDispose?.Dispose();
        if (Mouse.Captured == this) Mouse.Capture(null);
        Vm.IsBubbleDragging = false;
        // By default gathered bubbles are put back. With restoreGathered false they stay where
        // they are and only the references are dropped.
        if (restoreGathered) RestoreGatheredBubbles(null);
        else _gatheringBubbles.Clear();   // 모은 말풍선을 펼치지 않고 참조만 잊는다
    }

    /// <summary>말풍선·스크롤바가 아닌 목록 빈 곳에서 눌렀을 때만 러버밴드를 시작한다.</summary>
    private bool IsRubberBandableHit(object originalSource)
    {
        var node = originalSource as DependencyObject;
        // Walks up from the hit element toward MemoList. A bubble border or scrollbar on the way
        // blocks the band.
        for (; node != null && node != MemoList; node = HitWalkParent(node))
        {
            if (node is FrameworkElement fe && fe.Name == "BubbleBorder")
                return false;
            if (node is ScrollBar)
                return false;
        }
        // The band is allowed only if the walk actually reached MemoList. A hit outside the list
        // leaves node null and returns false.
        return node != null;
    }

    private void StartRubberBand(Point current)
    {
        _rubberActive = true;
        // Both indices set to -1 mean no rows are covered yet.
        _rubberTopIdx = -1;
        _rubberBottomIdx = -1;
        // Ctrl을 누른 채 시작하면 기존 선택에 더한다.
        _rubberAdditiveSelection = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        // In additive mode, the ids selected at the start are kept as a base that the band adds
        // to. Otherwise the band alone decides the selection.
        _rubberSelectionBase = _rubberAdditiveSelection
            ? Vm.MemoMessages.Where(m => m.IsSelected).Select(m => m.Id).ToHashSet()
            : new HashSet<string>();
        _pendingSelectionToggle = null;
        _pendingUrlOpen = null;
        RubberBandCanvas.Visibility = Visibility.Visible;
        // SubTree capture keeps mouse moves coming to this view even when the cursor leaves the
        // list, which auto-scroll depends on.
        Mouse.Capture(this, CaptureMode.SubTree);
        UpdateRubberBand(current);
    }

    private void UpdateRubberBand(Point current)
    {
        // Without a recorded origin there is no band to draw.
        if (_rubberPendingOrigin is not Point origin) return;
        // The last point is saved so the scroll timer can recompute the band when the mouse is not
        // moving.
        _rubberLastPoint = current;

        // 드래그 중 스크롤된 만큼 시작점을 옮겨 본다.
        var scrolled = (_memoScroll?.VerticalOffset ?? 0) - _rubberOriginVOffset;
        // The origin is kept in the coordinates of the moment the band started. Example: the band
        // starts at Y 200 and the list then scrolls down 150, so the band's top edge is drawn at Y
        // 50.
        var band = new Rect(new Point(origin.X, origin.Y - scrolled), current);
        // Only the part of the band inside the list is drawn. A band fully outside the list
        // collapses to zero size.
        var visible = Rect.Intersect(band, new Rect(0, 0, MemoList.ActualWidth, MemoList.ActualHeight));
        if (visible.IsEmpty)
        {
            RubberBandRect.Width = 0;
            RubberBandRect.Height = 0;
        }
        else
        {
            Canvas.SetLeft(RubberBandRect, visible.X);
            Canvas.SetTop(RubberBandRect, visible.Y);
            RubberBandRect.Width = visible.Width;
            RubberBandRect.Height = visible.Height;
        }

        var hitTop = -1;
        var hitBottom = -1;
        var items = Vm.MemoDisplayList;
        for (int i = 0; i < items.Count; i++)
        {
            // Only memo and separator rows can be selected. Rows whose containers are not realized
            // or have no measured width are skipped.
            if (items[i] is not (MemoMessage or SeparatorItem)) continue;
            if (MemoList.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement container) continue;
            var element = FindSelectableElement(container);
            if (element == null || element.ActualWidth <= 0) continue;
            Rect bounds;
            // Elements that cannot be transformed into MemoList's coordinates are skipped rather
            // than ending the update.
            try
            {
                bounds = element.TransformToAncestor(MemoList)
                    .TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            }
            catch
            {
                continue;
            }
            if (band.IntersectsWith(bounds))
            {
                if (hitTop < 0) hitTop = i;
                hitBottom = i;
            }
        }

        // 밴드가 화면 밖으로 나간 쪽은 스크롤로 사라진 항목까지 범위를 유지한다.
        var aboveView = band.Top < 0;
        var belowView = band.Bottom > MemoList.ActualHeight;
        if (hitTop >= 0)
        {
            _rubberTopIdx = aboveView && _rubberTopIdx >= 0 ? Math.Min(_rubberTopIdx, hitTop) : hitTop;
            _rubberBottomIdx = belowView && _rubberBottomIdx >= 0 ? Math.Max(_rubberBottomIdx, hitBottom) : hitBottom;
        }
        else if (!aboveView && !belowView)
        {
            _rubberTopIdx = _rubberBottomIdx = -1;
        }

        var anySelected = false;
        for (int i = 0; i < items.Count; i++)
        {
            // A separator is selected through the memo its MessageId points to. This is why
            // separators count toward the band range.
            var msg = items[i] switch
            {
                MemoMessage memo => memo,
                SeparatorItem separator => Vm.MemoMessages.FirstOrDefault(x => x.Id == separator.MessageId),
                _ => null
            };
            if (msg == null) continue;
            // A row is inside the band when its index falls within the inclusive range from top to
            // bottom.
            var inBand = _rubberTopIdx >= 0 && i >= _rubberTopIdx && i <= _rubberBottomIdx;
            var selected = _rubberAdditiveSelection ? _rubberSelectionBase.Contains(msg.Id) || inBand : inBand;
            // IsSelected is written only when it changes, which avoids extra change notifications
            // on every mouse move.
            if (msg.IsSelected != selected) msg.IsSelected = selected;
            anySelected |= selected;
        }
        // Selection mode turns on as soon as the band selects anything. EndRubberBand turns it off
        // again if the final selection is empty.
        if (anySelected && !Vm.IsSelectionMode) Vm.IsSelectionMode = true;

        UpdateRubberAutoScroll(current);
    }

    private static Border? FindBubbleBorder(DependencyObject container)
    {
        return FindVisualChildren<Border>(container).FirstOrDefault(b => b.Name == "BubbleBorder");
    }

    /// <summary>말풍선이면 BubbleBorder, 구분선이면 SeparatorRow를 선택 판정 대상으로 쓴다.</summary>
    private static FrameworkElement? FindSelectableElement(DependencyObject container)
    {
        FrameworkElement? element = FindBubbleBorder(container);
        if (element == null)
            element = FindVisualChildren<Grid>(container).FirstOrDefault(g => g.Name == "SeparatorRow");
        return element;
    }

    /// <summary>커서가 목록 위/아래 가장자리에 가까우면 그 거리만큼 자동 스크롤한다.</summary>
    private void UpdateRubberAutoScroll(Point current)
    {
        var height = MemoList.ActualHeight;
        double velocity = 0;
        // Speed grows with how far the cursor is inside the 32-pixel edge zone or past it, with a
        // floor of 2 and a cap of 24 per tick. Example: Y 10 gives (32 − 10) × 0.35 + 2 = 9.7
        // upward; Y −100 computes 48.2 and is capped at 24.
        if (current.Y < 32)
            velocity = -Math.Min(24, (32 - current.Y) * 0.35 + 2);
        else if (current.Y > height - 32)
            velocity = Math.Min(24, (current.Y - (height - 32)) * 0.35 + 2);
        _rubberScrollVelocity = velocity;

        if (velocity != 0 && _memoScroll != null)
        {
            // The timer is created once, on first use, and reused for later bands.
            if (_rubberScrollTimer == null)
            {
                _rubberScrollTimer = new DispatcherTimer(DispatcherPriority.Render)
                {
                    Interval = TimeSpan.FromMilliseconds(16)
                };
                _rubberScrollTimer.Tick += RubberScrollTimer_Tick;
            }
            if (!_rubberScrollTimer.IsEnabled)
                _rubberScrollTimer.Start();
        }
        else
        {
            // Outside the edge zones, or with no scroll viewer, scrolling stops.
            _rubberScrollTimer?.Stop();
        }
    }

    private void RubberScrollTimer_Tick(object? sender, EventArgs e)
    {
        var scroll = _memoScroll;
        // The timer stops itself when the band has ended, there is no scroll viewer, or the speed
        // has dropped to zero.
        if (!_rubberActive || scroll == null || _rubberScrollVelocity == 0)
        {
            _rubberScrollTimer?.Stop();
            return;
        }
        // The new offset is clamped to the scrollable range. At either end the offset does not
        // change, and the band is not recomputed.
        var target = Math.Clamp(scroll.VerticalOffset + _rubberScrollVelocity, 0, scroll.ScrollableHeight);
        if (target == scroll.VerticalOffset) return;
        scroll.ScrollToVerticalOffset(target);
        // 스크롤 반영 후 같은 커서 위치로 밴드를 다시 계산한다.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_rubberActive)
                UpdateRubberBand(_rubberLastPoint);
        }), DispatcherPriority.Loaded);
    }

    private void EndRubberBand()
    {
        _rubberActive = false;
        _rubberPendingOrigin = null;
        _rubberTopIdx = -1;
        _rubberBottomIdx = -1;
        _rubberAdditiveSelection = false;
        // The additive base is cleared so the next band does not inherit old ids.
        _rubberSelectionBase.Clear();
        _rubberScrollTimer?.Stop();
        RubberBandCanvas.Visibility = Visibility.Collapsed;
        RubberBandRect.Width = 0;
        RubberBandRect.Height = 0;
        // Capture is released only if this view still holds it.
        if (Mouse.Captured == this) Mouse.Capture(null);
        // 아무것도 잡히지 않았으면 선택 모드를 끝낸다.
        if (Vm.IsSelectionMode && !Vm.MemoMessages.Any(m => m.IsSelected))
            Vm.IsSelectionMode = false;
    }

    /// <summary>
    /// The menu is built fresh on each right click. It offers group actions when selection mode is
    /// active and per-memo actions otherwise.
    /// </summary>
    private void Bubble_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not MemoMessage msg)
            return;

        DropInputFocus();
        var menu = new ContextMenu();
        ClearPreviousRightClickHighlight(msg);

        // 선택 모드에서 선택 밖의 말풍선을 우클릭하면 그 말풍선만 선택한다.
        if (Vm.IsSelectionMode && !msg.IsSelected)
        {
            foreach (var m in Vm.MemoMessages)
            {
                m.IsSelected = false;
                m.IsRightClickHighlighted = false;
            }
            _rightClickHighlightedBubble = null;
            msg.IsSelected = true;
        }

        if (Vm.IsSelectionMode)
        {
            var selectedMsgs = Vm.MemoMessages.Where(m => m.IsSelected).ToList();
            var hasUnchecked = selectedMsgs.Any(m => !m.Checked);
            var hasChecked = selectedMsgs.Any(m => m.Checked);
            // Attachments and timer blocks are left out of the copy action. If no selected memo
            // can be copied, the copy item is not added.
            var copyableMsgs = selectedMsgs.Where(m => m.Attachment == null && !m.IsTimerBlock).ToList();

            if (copyableMsgs.Count > 0)
                menu.Items.Add(BuildMenuItem("복사", "IconCopy", (_, _) => CopyMemosToClipboard(copyableMsgs), false, 14));
            menu.Items.Add(new Separator());
            // The complete and undo-complete items appear only when some selected memos are in the
            // matching state. A mixed selection shows both.
            if (hasUnchecked)
                menu.Items.Add(BuildMenuItemWithIcon("완료", MakeCompleteIcon(false, 14), (_, _) => SetMemosChecked(selectedMsgs, true), false));
            if (hasChecked)
                menu.Items.Add(BuildMenuItemWithIcon("완료 취소", MakeCompleteIcon(true, 12), (_, _) => SetMemosChecked(selectedMsgs, false), false));
            if (msg.Attachment == null && !msg.IsBlockContent)
                menu.Items.Add(BuildMenuItem("일정 등록", "IconCalendar", (_, _) => _ = OpenScheduleForMessageAsync(msg), false, 14));
            menu.Items.Add(BuildMenuItem("삭제", "IconTrash2", (_, _) => DeleteMemos(selectedMsgs), true, 14));
        }
        else
        {
            // In single mode the first items depend on content: images offer copy and view, plain
            // memos offer copy and large view unless they are timer blocks, shared-URL attachments
            // offer copy, and other attachments offer share.
            if (msg.Attachment?.IsImage ?? false)
            {
                var imgUrl = msg.Attachment.Url;
                if (!string.IsNullOrEmpty(imgUrl))
                {
                    menu.Items.Add(BuildMenuItem("복사", "IconCopy", (_, _) => CopyImageToClipboard(imgUrl), false, 14));
                    menu.Items.Add(BuildMenuItem("크게보기", "IconMaximize2", (_, _) => OpenImageViewer(msg), false, 14));
                }
            }
            else if (msg.Attachment == null)
            {
                if (!msg.IsTimerBlock)
                {
                    menu.Items.Add(BuildMenuItem("복사", "IconCopy", (_, _) => CopyMemoToClipboard(msg), false, 14));
                    menu.Items.Add(BuildMenuItem("크게보기", "IconMaximize2", (_, _) => OpenLargeView(msg), false, 14));
                }
            }
            else if (msg.HasSharedUrl)
            {
                menu.Items.Add(BuildMenuItem("복사", "IconCopy", (_, _) => CopySharedUrl(msg), false, 14));
            }
            else
            {
                menu.Items.Add(BuildMenuItem("공유", "IconExternalLink", (_, _) => ShareAttachment(msg), false, 14));
            }

            if (!msg.IsTimerBlock)
                menu.Items.Add(new Separator());
            menu.Items.Add(BuildMenuItemWithIcon(
                msg.Checked ? "완료 취소" : "완료",
                MakeCompleteIcon(msg.Checked, msg.Checked ? 12 : 14),
                (_, _) => ToggleMemoChecked(msg),
                false));
            if (msg.Attachment == null && !msg.IsBlockContent)
                menu.Items.Add(BuildMenuItem("일정 등록", "IconCalendar", (_, _) => _ = OpenScheduleForMessageAsync(msg), false, 14));
            if (!msg.IsBlockContent)
            {
                // The pin label is chosen by comparing this memo's id with the currently pinned
                // memo.
                var isPinned = Vm.PinnedMessage?.Id == msg.Id;
                menu.Items.Add(BuildMenuItem(isPinned ? "고정 해제" : "상단고정", "IconPin", (_, _) => TogglePin(msg), false, 14));
            }
            if (RoomVmHelpers.CanSplitMemo(msg))
                menu.Items.Add(BuildMenuItem("줄별로 분리", "IconScissors", (_, _) => SplitMemo(msg), false, 14));
            menu.Items.Add(BuildMenuItem("수정", "IconPencil", (_, _) => BeginEditMemo(msg), false, 14));
            menu.Items.Add(BuildMenuItem("삭제", "IconTrash2", (_, _) => DeleteMemo(msg), true, 14));
        }

        // 선택되지 않은 말풍선은 메뉴가 떠 있는 동안만 강조한다.
        if (msg != null && !msg.IsSelected)
        {
            msg.IsRightClickHighlighted = true;
            _rightClickHighlightedBubble = msg;
            var highlightedMsg = msg;
            menu.Closed += (_, _) =>
            {
                highlightedMsg.IsRightClickHighlighted = false;
                if (_rightClickHighlightedBubble == highlightedMsg)
                    _rightClickHighlightedBubble = null;
            };
        }

        // The open flag is set before the menu opens and reset by the Closed handler.
        _contextMenuOpen = true;
        menu.Closed += (_, _) => _contextMenuOpen = false;
        menu.PlacementTarget = element;
        menu.IsOpen = true;
        e.Handled = true;
    }

    private void ReplyBadge_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is MemoMessage msg)
            OpenCommentsPopup(msg);
    }

    private void OpenCommentsPopup(MemoMessage target)
    {
        // Selection mode is left before the comments window opens. The window is shown modeless
        // and owned by this view's window.
        Vm.IsSelectionMode = false;
        new CommentsPopupWindow(target, Vm)
        {
            Owner = Window.GetWindow(this)
        }.Show();
    }

    /// <summary>오늘 날짜로 일정 입력창을 연다 — 선택 모드면 다른 선택 메모(첨부 제외)도 줄바꿈으로 이어 넣는다.</summary>
    private async Task OpenScheduleForMessageAsync(MemoMessage msg)
    {
        var text = (msg.Content ?? "").Trim();
        string? extra = null;
        if (Vm.IsSelectionMode && msg.IsSelected)
        {
            // Unlike the calendar drop, this path skips attachment memos when collecting the other
            // selected memos' text.
            var others = Vm.MemoMessages
                .Where(m => m.IsSelected && m.Id != msg.Id && m.Attachment == null)
                .Select(m => (m.Content ?? "").Trim())
                .Where(s => !string.IsNullOrEmpty(s))
                .ToList();
            if (others.Count > 0) extra = string.Join("\n", others);
        }
        // Selection mode ends before the form opens. Today's date is used, and the current project
        // is passed, where the calendar drop passes null.
        Vm.IsSelectionMode = false;
        var host = (Window.GetWindow(this) as MainWindow)
                   ?? (Application.Current.MainWindow as MainWindow);
        if (host != null)
            await host.CalendarPanel.AddEventFromExternalAsync(DateTime.Today, text, extra, Vm.SelectedProject);
    }
}
