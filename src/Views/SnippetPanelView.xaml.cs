using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views;

/// <summary>
/// 스니펫 모음 팝업.
/// 목록 관리(추가·수정·삭제·순서 변경)만 담당하고, 카드를 클릭하면 해당 스니펫을
/// <see cref="InsertRequested"/> 이벤트로 알린다 — 실제 삽입은 팝업 소유자가 맡는다.
/// </summary>
public partial class SnippetPanelView : UserControl
{
    /// <summary>
    /// 목록 화면의 팝업 최소 높이.
    /// </summary>
    private const double ListPopupMinHeight = 320;

    /// <summary>
    /// 편집 화면의 팝업 최소 높이. 단축어·내용 입력 두 칸에 안내 문구까지
    /// 들어가는 값이다 — 목록보다 높게 잡아 편집창이 잘리지 않게 한다.
    /// </summary>
    private const double EditPopupMinHeight = 412;

    public event EventHandler? CloseRequested;
    public event Action<SnippetItem>? InsertRequested;
    public event Action<double>? PopupMinHeightChanged;

    public SnippetPanelView()
    {
        InitializeComponent();

        // 디스크에서 스니펫을 읽는 (멱등한) 지점.
        // ItemsSource는 SnippetService.Items 컬렉션을 구독해 자동 갱신된다.
        global::TalkRemind_WPF.Services.SnippetService.EnsureLoaded();
        SnippetList.ItemsSource = global::TalkRemind_WPF.Services.SnippetService.Items;
        // The count and the empty state follow every add, remove and reorder in the shared
        // collection.
        global::TalkRemind_WPF.Services.SnippetService.Items.CollectionChanged += (_, _) => UpdateCounter();
        UpdateCounter();

        // 드래그 순서 변경 이벤트는 루트에서 받는다.
        PreviewMouseMove += Root_PreviewMouseMove;
        PreviewMouseLeftButtonUp += Root_PreviewMouseLeftButtonUp;
        LostMouseCapture += Root_LostMouseCapture;

        global::TalkRemind_WPF.Services.PopupImeFocus.Attach(this);
    }

    /// <summary>스니펫 목록이 바뀐 뒤(삽입·수정 등) 호출자가 건수 표시를 갱신할 수 있도록 노출한다.</summary>
    public void Reload()
    {
        UpdateCounter();
    }

    /// <summary>
    /// 현재 표시 중인 화면(목록·편집)에 맞는 팝업 최소 높이.
    /// </summary>
    public double CurrentPopupMinHeight => EditPanel.Visibility == Visibility.Visible
        ? EditPopupMinHeight
        : ListPopupMinHeight;

    private void UpdateCounter()
    {
        int count = global::TalkRemind_WPF.Services.SnippetService.Items.Count;
        // For example, three items show as "3건".
        CountText.Text = $"{count}건";
        EmptyState.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // 닫기(×) 버튼 — 팝업 전체를 닫는다 (팝업 소유자가 받아 처리)
    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>상단 제목 바 직접 드래그 신호</summary>
    public event Action<double, double>? HeaderDragDelta;

    #region 창 이동(팝업)

    // 제목 표시줄 직접 드래그로 팝업 이동
    private bool _headerDragging;
    private System.Windows.Point _headerDragLastScreen;

    private void HeaderBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _headerDragging = true;
        // Screen coordinates are used because the popup moves under the cursor. A position taken
        // relative to this control would shift with every move and feed back into the next delta.
        _headerDragLastScreen = PointToScreen(e.GetPosition(this));
        HeaderBar.CaptureMouse();
        e.Handled = true;
    }

    private void HeaderBar_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_headerDragging) return;
        var now = PointToScreen(e.GetPosition(this));
        var scale = VisualTreeHelper.GetDpi(this);
        // PointToScreen gives device pixels and the owner moves the popup in DIPs, so the delta is
        // divided by the DPI scale. At 150% scaling, a 30 px mouse move becomes a 20 DIP move.
        HeaderDragDelta?.Invoke(
            (now.X - _headerDragLastScreen.X) / scale.DpiScaleX,
            (now.Y - _headerDragLastScreen.Y) / scale.DpiScaleY);
        // The reference point advances after each delta, so every event reports only the step
        // since the last one.
        _headerDragLastScreen = now;
    }

    private void HeaderBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_headerDragging) return;
        _headerDragging = false;
        HeaderBar.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// If capture is lost without a button-up, the drag must end here. Otherwise later mouse moves
    /// would keep moving the popup.
    /// </summary>
    private void HeaderBar_LostMouseCapture(object sender, MouseEventArgs e) => _headerDragging = false;

    #endregion

    #region 목록 화면

    private void AddBtn_Click(object sender, RoutedEventArgs e)
    {
        EnterEditMode(null);
    }

    // 카드 클릭 = 커서 위치에 본문 삽입 (팝업 소유자에게 이벤트로 알림)
    private void Card_Click(object sender, MouseButtonEventArgs e)
    {
        // 드래그 순서 변경이 진행 중이면 클릭 삽입은 건너뜀.
        if (_drag != null) return;
        if (sender is Border card && card.Tag is SnippetItem item)
        {
            InsertRequested?.Invoke(item);
        }
    }

    private void EditSnippet_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi || mi.Tag is not SnippetItem item) return;
        EnterEditMode(item);
    }

    private void DeleteSnippet_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi || mi.Tag is not SnippetItem item) return;
        // The snippet is removed only after the confirm dialog returns true.
        if (!ConfirmDialog.Show("스니펫 삭제", $"'{item.DisplayShortcut}' 스니펫을 삭제하시겠습니까?",
                "삭제", "IconTrash2", true, null, false))
            return;
        global::TalkRemind_WPF.Services.SnippetService.Remove(item);
    }

    #endregion

    #region 편집 화면 (추가/수정 공용)

    // 현재 편집 중인 항목 — null 이면 '추가' 모드. 단축어 중복 검사에서 본인은 제외한다.
    private SnippetItem? _editingItem;
    // 단축어 입력 칸 검증 오류 상태 — 포커스/테두리 갱신이 이 상태를 유지한다
    private bool _editShortcutHasError;

    /// <summary>
    /// 목록 → 편집 화면 진입. item 이 null 이면 추가 모드(입력칸 초기화).
    /// 편집 화면 진입 시 팝업 최소 높이를 편집 화면 값으로 알린다.
    /// </summary>
    private void EnterEditMode(SnippetItem? item)
    {
        // The previous item is un-dimmed first, so at most one card shows IsEditing.
        if (_editingItem is not null) _editingItem.IsEditing = false;
        // The editing item is assigned before the text boxes are filled. The TextChanged
        // validation then already excludes this item's own shortcut from the duplicate check.
        _editingItem = item;

        if (item is not null)
        {
            item.IsEditing = true;
            EditTitleText.Text = "스니펫 수정";
            EditShortcutBox.Text = item.Shortcut;
            EditContentBox.Text = item.Content;
        }
        else
        {
            EditTitleText.Text = "스니펫 추가";
            EditShortcutBox.Text = "";
            EditContentBox.Text = "";
        }
        // The frames are reset after the text is set, because filling the boxes runs validation
        // through TextChanged.
        ResetEditFrames();

        ListPanel.Visibility = Visibility.Collapsed;
        EditPanel.Visibility = Visibility.Visible;
        // This runs after the visibility swap because CurrentPopupMinHeight reads EditPanel's
        // visibility. Here it goes from 320 to 412.
        PopupMinHeightChanged?.Invoke(CurrentPopupMinHeight);

        EditShortcutBox.Focus();
        EditShortcutBox.SelectAll();
    }

    /// <summary>목록 화면으로 복귀하며 팝업 최소 높이를 원래대로 되돌린다.</summary>
    private void ExitEditMode()
    {
        if (_editingItem is not null)
        {
            _editingItem.IsEditing = false;
            _editingItem = null;
        }

        EditPanel.Visibility = Visibility.Collapsed;
        ListPanel.Visibility = Visibility.Visible;
        // Same ordering as entry: the height is reported after the list is visible again, so 320
        // is sent.
        PopupMinHeightChanged?.Invoke(CurrentPopupMinHeight);
    }

    /// <summary>팝업을 닫을 때 목록 화면으로 되돌린다.</summary>
    public void ResetToList() => ExitEditMode();

    private void ResetEditFrames()
    {
        _editShortcutHasError = false;
        EditShortcutError.Visibility = Visibility.Collapsed;
        EditShortcutFrame.BorderBrush = (Brush)FindResource("LineBrush");
        EditContentFrame.BorderBrush = (Brush)FindResource("LineBrush");
    }

    private void BackBtn_Click(object sender, RoutedEventArgs e) => ExitEditMode();
    private void SaveEditBtn_Click(object sender, RoutedEventArgs e) => TrySave();

    private void TrySave()
    {
        // With showEmptyMessage true, a blank shortcut blocks the save and shows a message.
        if (!ValidateEditShortcut(showEmptyMessage: true))
        {
            EditShortcutBox.Focus();
            EditShortcutBox.SelectAll();
            return;
        }
        // Whitespace-only content is rejected, but non-blank content is stored as typed,
        // untrimmed.
        if (string.IsNullOrWhiteSpace(EditContentBox.Text))
        {
            EditContentFrame.BorderBrush = (Brush)FindResource("DangerBrush");
            EditContentBox.Focus();
            return;
        }

        // The stored shortcut has no leading slashes. For example, " //hi " becomes "hi".
        string shortcut = NormalizeShortcut(EditShortcutBox.Text);
        if (_editingItem is not null)
            global::TalkRemind_WPF.Services.SnippetService.Update(_editingItem, shortcut, EditContentBox.Text);
        else
            global::TalkRemind_WPF.Services.SnippetService.Add(new SnippetItem { Shortcut = shortcut, Content = EditContentBox.Text });
        ExitEditMode();
    }

    // 단축어 입력 — GotFocus/TextChanged/LostFocus 연결은 XAML 에 있다
    private void EditShortcutBox_TextChanged(object sender, TextChangedEventArgs e) => ValidateEditShortcut();

    private void EditShortcutBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // An existing error keeps the red border even while the box has focus.
        EditShortcutFrame.BorderBrush = (Brush)FindResource(_editShortcutHasError ? "DangerBrush" : "PrimaryBrush");
    }

    private void EditShortcutBox_LostFocus(object sender, RoutedEventArgs e)
    {
        ValidateEditShortcut();
        // 오류가 없을 때만 포커스 테두리를 해제한다 — 오류 테두리는 그대로 둔다.
        if (!_editShortcutHasError)
        {
            EditShortcutFrame.BorderBrush = (Brush)FindResource("LineBrush");
        }
    }

    // Shift+Enter 저장 — PreviewKeyDown 에서 Shift 조합만 잡는다
    private void EditShortcutBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Shift+Enter saves. Handling it stops the content box, which accepts returns, from
        // also inserting a newline.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Shift)
        {
            TrySave();
            e.Handled = true;
        }
    }

    // 본문(여러 줄) 입력칸 — 테두리 강조와 Shift+Enter 저장 (GotFocus/LostFocus/PreviewKeyDown 은 XAML 에 있다)
    private void EditContentBox_GotFocus(object sender, RoutedEventArgs e) => EditContentFrame.BorderBrush = (Brush)FindResource("PrimaryBrush");
    private void EditContentBox_LostFocus(object sender, RoutedEventArgs e) => EditContentFrame.BorderBrush = (Brush)FindResource("LineBrush");

    private void EditContentBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Shift)
        {
            TrySave();
            e.Handled = true;
        }
    }

    /// <summary>
    /// 단축어 입력 칸 검증. 공백 비허용·중복 비허용이 규칙이다.
    /// 중복 검사는 SnippetService.IsShortcutAvailable 에 맡기되, 현재 편집 중인
    /// 본인은 제외한다. showEmptyMessage 가 true(저장 시도 중 호출)일 때만
    /// 빈 칸 안내를 띄우고, 입력 중 실시간 검증에서는 빈 칸을 오류로 보지 않는다.
    /// </summary>
    private bool ValidateEditShortcut(bool showEmptyMessage = false)
    {
        // Validation runs on the normalized text, so input of just "/" counts as empty.
        string raw = NormalizeShortcut(EditShortcutBox.Text);

        string? error = null;
        if (string.IsNullOrWhiteSpace(raw))
        {
            if (showEmptyMessage) error = "단축어를 입력해주세요.";
        }
        else if (!Regex.IsMatch(raw, @"^\S+$"))
        {
            error = "단축어에는 공백을 쓸 수 없습니다.";
        }
        else if (!global::TalkRemind_WPF.Services.SnippetService.IsShortcutAvailable(raw, _editingItem?.Id))
        {
            error = $"'/{raw}' 단축어가 이미 있습니다.";
        }

        _editShortcutHasError = !string.IsNullOrEmpty(error);
        EditShortcutError.Text = error ?? "";
        EditShortcutError.Visibility = _editShortcutHasError ? Visibility.Visible : Visibility.Collapsed;

        // 테두리 갱신 — 포커스 모양은 유지하고, 오류가 있으면 붉은 테두리가 우선한다
        EditShortcutFrame.BorderBrush = (Brush)FindResource(
            _editShortcutHasError ? "DangerBrush" :
            EditShortcutBox.IsKeyboardFocusWithin ? "PrimaryBrush" : "LineBrush");

        return !_editShortcutHasError;
    }

    // 단축어는 앞의 '/' 표시를 떼고 저장한다
    private static string NormalizeShortcut(string raw) => raw.Trim().TrimStart('/');

    #endregion

    #region 드래그 순서 변경

    private System.Windows.Point _pressOrigin;
    private SnippetItem? _pendingDragItem;
    private ReorderDrag<SnippetItem>? _drag;

    // XAML 에서 카드의 PreviewMouseLeftButtonDown 에 연결됨.
    private void Card_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // 카드의 Tag 에 바인딩된 SnippetItem 을 기록해 둔다 (없으면 드래그하지 않음).
        if (sender is not Border card || card.Tag is not SnippetItem item) return;
        // The position is taken relative to the window root, so the press point and later move
        // points are comparable.
        _pressOrigin = e.GetPosition(null);
        _pendingDragItem = item;
    }

    // 누른 카드에서 최소 이동 거리를 넘기면 드래그를 시작한다.
    private void Card_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not Border card || card.Tag is not SnippetItem item) return;
        if (_drag != null || e.LeftButton != MouseButtonState.Pressed) return;
        // 이 카드에서 누른 게 아니면 무시.
        if (!ReferenceEquals(_pendingDragItem, item)) return;
        // 최소 이동 거리를 넘기기 전엔 드래그로 보지 않는다.
        var diff = _pressOrigin - e.GetPosition(null);
        // A drag starts only once either axis exceeds the system drag threshold.
        if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance) return;

        if (TryStartDrag(card, item))
        {
            _drag?.Update(e);
            e.Handled = true;
        }
        // This is cleared whether or not the start succeeded. A failed start is not retried on
        // every later move of the same press.
        _pendingDragItem = null;
    }

    // 현재 보이는 카드들로 순서 변경 드래그를 시작하고, 성공하면 마우스를 캡처한다.
    private bool TryStartDrag(System.Windows.Controls.Border sourceCard, SnippetItem source)
    {
        try
        {
            // This brings the layout up to date so container positions are current before the
            // cards are measured.
            sourceCard.UpdateLayout();
            var cards = GetCards();
            var sourceContainer = cards.FirstOrDefault(r => ReferenceEquals(r.Item, source)).Container;
            // If the pressed item has no generated container, the tuple default carries a null
            // Container and no drag starts.
            if (sourceContainer == null) return false;

            _drag = ReorderDrag<SnippetItem>.TryStart(SnippetList,
                cards.Select(r => (data: r.Item, container: (System.Windows.FrameworkElement)r.Container)),
                source, sourceContainer,
                (src, newIdx, _) =>
                {
                    // On commit, the moved item is placed at the new index in the shared
                    // collection.
                    global::TalkRemind_WPF.Services.SnippetService.Reorder(src, newIdx);
                    return Task.CompletedTask;
                },
                sourceCard: sourceCard, raiseZIndex: true);
            if (_drag == null) return false;
            // Subtree capture lets the root preview handlers keep getting moves and the button-up
            // even when the pointer leaves the panel.
            Mouse.Capture(this, CaptureMode.SubTree);
            return true;
        }
        catch { _drag = null; return false; }
    }

    // 현재 보이는 카드들의 컨테이너와 대응하는 스니펫 항목을 화면상 세로 순서대로 정렬한다.
    private List<(ContentPresenter Container, SnippetItem Item)> GetCards()
    {
        var ordered = new List<(ContentPresenter Container, SnippetItem Item, double Y)>();
        foreach (var item in global::TalkRemind_WPF.Services.SnippetService.Items)
        {
            // Items without a realized container are skipped. So are containers that cannot be
            // transformed to the list.
            if (SnippetList.ItemContainerGenerator.ContainerFromItem(item) is not ContentPresenter container) continue;
            double y;
            try { y = container.TransformToAncestor(SnippetList).Transform(new System.Windows.Point(0, 0)).Y; }
            catch { continue; }
            ordered.Add((container, item, y));
        }
        // Sorting by on-screen position, not by collection order, gives the drag the order the
        // user sees.
        ordered.Sort((a, b) => a.Y.CompareTo(b.Y));
        return ordered.Select(r => (r.Container, r.Item)).ToList();
    }

    private void Root_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_drag == null) return;
        _drag.Update(e);
        e.Handled = true;
    }

    private async void Root_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_drag == null) return;
        // Handling the preview event also suppresses the card's bubbling MouseLeftButtonUp.
        // Releasing after a drag therefore does not insert the snippet.
        e.Handled = true;
        await FinishDragAsync(commit: true);
    }

    private void Root_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // This handler also runs when capture moves inside our own subtree while this control
        // still holds it. Only a real loss of capture cancels the drag.
        if (Mouse.Captured == this) return;
        if (_drag != null) _ = FinishDragAsync(commit: false);
    }

    private async Task FinishDragAsync(bool commit)
    {
        var active = _drag;
        // The drag is cleared before capture is released. Releasing capture raises
        // LostMouseCapture, and it must find no active drag, so the drag is not finished twice.
        _drag = null;
        _pendingDragItem = null;
        if (Mouse.Captured == this) Mouse.Capture(null);
        if (active != null) await active.FinishAsync(commit);
    }

    #endregion
}
