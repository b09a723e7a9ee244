/*
 * Shows the shared tag list, lets the user filter by clicking a card, add, edit or delete tags,
 * and reorder them by dragging. The control switches between a list panel and an edit panel.
 * _editingItem holds the tag being edited, or null when a new tag is being added, and TrySave
 * writes through TagService before returning to the list. Reordering takes three steps: a card
 * press records the item, a move past the system drag distance starts a ReorderDrag and captures
 * the mouse to the whole control, and the root preview handlers then feed moves to it and finish
 * it on release or lost capture. Header drags move nothing here; they are only reported to the
 * host as deltas.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using Brushes  = System.Windows.Media.Brushes;
using Cursors  = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;

namespace TalkRemind_WPF.Views;

public partial class TagPanelView : UserControl
{
    /// <summary>
    /// Preset swatch colors. Each hex string becomes a swatch's Tag, which SelectColor compares
    /// against, so a tag color outside this list leaves no swatch highlighted.
    /// </summary>
    private static readonly (string Hex, string Name)[] Presets =
    [
        ("#E53535","빨강"), ("#EAB308","노랑"), ("#22C55E","초록"), ("#3399FF","파랑"),
        ("#A78BFA","보라"), ("#F97316","주황"), ("#EC4899","분홍"), ("#888888","회색"),
    ];

    public event EventHandler? CloseRequested;
    public event Action<TagItem>? TagSelected;
    /// <summary>
    /// Header movement since the last mouse move, in device-independent units (screen pixels
    /// divided by the DPI scale), for the host to apply.
    /// </summary>
    public event Action<double, double>? HeaderDragDelta;

    /// <summary>
    /// Color used by the next save. It is reset to the gray preset when adding a new tag and set to
    /// the tag's color when editing one.
    /// </summary>
    private string      _selectedColor = "#888888";
    /// <summary>
    /// Tag shown in the edit panel, or null while adding. Its IsEditing flag is true only while it
    /// is held here.
    /// </summary>
    private TagItem?    _editingItem;
    private bool        _headerDragging;
    /// <summary>
    /// Last screen position of a header drag, in physical pixels, so each move reports only the
    /// increment since the previous one.
    /// </summary>
    private System.Windows.Point _headerDragLastScreen;

    // 태그 재정렬 드래그 상태
    private System.Windows.Point _pressOrigin;
    /// <summary>
    /// Card that was pressed but not yet dragged. A move only starts a drag on this same card, and
    /// the field is cleared once a start has been tried.
    /// </summary>
    private TagItem? _pendingDragItem;
    /// <summary>
    /// Active reorder drag. While it is non-null, card clicks are ignored and the root handlers
    /// route mouse input to it.
    /// </summary>
    private ReorderDrag<TagItem>? _drag;

    public TagPanelView()
    {
        InitializeComponent();
        TagService.EnsureLoaded();
        TagList.ItemsSource = TagService.Items;
        // The list binds directly to the service collection, so the count text and empty state are
        // refreshed on every collection change, not just at construction.
        TagService.Items.CollectionChanged += (_, _) => UpdateCounter();
        UpdateCounter();
        // Registered on the control itself so that, once the mouse is captured here in SubTree
        // mode, moves and the release anywhere in the panel reach the active drag.
        PreviewMouseMove         += Root_PreviewMouseMove;
        PreviewMouseLeftButtonUp += Root_PreviewMouseLeftButtonUp;
        LostMouseCapture         += Root_LostMouseCapture;

        PopupImeFocus.Attach(this);
        // 편집 화면에서 Ctrl+S로 저장
        PreviewKeyDown += (_, e) =>
        {
            // Ctrl+S saves only while the edit panel is visible; in the list view the key passes
            // through unhandled.
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control
                && EditPanel.Visibility == Visibility.Visible)
            {
                TrySave();
                e.Handled = true;
            }
        };

        // Swatches are built once here; SelectColor later only restyles them in place.
        BuildColorPalette();
    }

    // ── 카운터 업데이트 ────────────────────────────────────────────────────────

    private void UpdateCounter()
    {
        var count = TagService.Items.Count;
        CountText.Text = $"{count}건";
        EmptyState.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── 닫기 버튼 ─────────────────────────────────────────────────────────────
    private void CloseBtn_Click(object sender, RoutedEventArgs e)
        => CloseRequested?.Invoke(this, EventArgs.Empty);

    // ── 헤더바 드래그 ─────────────────────────────────────────────────────────
    private void HeaderBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _headerDragging = true;
        // Screen coordinates are used so the measured motion does not shift as the host moves the
        // panel in response to the reported deltas.
        _headerDragLastScreen = PointToScreen(e.GetPosition(this));
        HeaderBar.CaptureMouse();
        e.Handled = true;
    }

    private void HeaderBar_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_headerDragging) return;
        var cur  = PointToScreen(e.GetPosition(this));
        // At 150% scaling, for example, a 30-pixel move is reported as 20 units.
        var dpi  = VisualTreeHelper.GetDpi(this);
        HeaderDragDelta?.Invoke((cur.X - _headerDragLastScreen.X) / dpi.DpiScaleX,
                                (cur.Y - _headerDragLastScreen.Y) / dpi.DpiScaleY);
        _headerDragLastScreen = cur;
    }

    private void HeaderBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_headerDragging) return;
        _headerDragging = false;
        HeaderBar.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Losing capture ends the header drag, so no further deltas are raised.
    /// </summary>
    private void HeaderBar_LostMouseCapture(object sender, MouseEventArgs e)
        => _headerDragging = false;

    // ── 태그 추가 ─────────────────────────────────────────────────────────────
    private void AddBtn_Click(object sender, RoutedEventArgs e) => EnterEditMode(null);

    // ── 태그 카드 클릭 (필터) ─────────────────────────────────────────────────
    private void Card_Click(object sender, MouseButtonEventArgs e)
    {
        // A press that turned into a reorder drag must not also act as a filter click.
        if (_drag != null) return; // 재정렬 드래그 중
        if (sender is Border { Tag: TagItem item })
            TagSelected?.Invoke(item);
    }

    // ── 태그 수정 ─────────────────────────────────────────────────────────────
    private void EditTag_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: TagItem item })
            EnterEditMode(item);
    }

    // ── 태그 삭제 ─────────────────────────────────────────────────────────────
    private void DeleteTag_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: TagItem item }) return;
        if (!ConfirmDialog.Show("태그 삭제", $"'{item.Name}' 태그를 삭제하시겠습니까?", "삭제", "IconTrash2", true))
            return;
        TagService.Remove(item);
    }

    // ── 편집 모드 ─────────────────────────────────────────────────────────────
    private void EnterEditMode(TagItem? item)
    {
        // Clears the flag on a tag still marked from an earlier edit before switching to the new
        // one.
        if (_editingItem != null) _editingItem.IsEditing = false;
        _editingItem = item;

        if (item != null)
        {
            item.IsEditing         = true;
            EditTitleText.Text     = "태그 수정";
            EditNameBox.Text       = item.Name;
            SelectColor(item.Color);
        }
        else
        {
            EditTitleText.Text = "태그 추가";
            EditNameBox.Text   = "";
            SelectColor("#888888");
        }

        EditNameError.Visibility = Visibility.Collapsed;
        // Resets any error border left from a previous failed save.
        EditNameFrame.BorderBrush = (System.Windows.Media.Brush)FindResource("LineBrush");
        ListPanel.Visibility = Visibility.Collapsed;
        EditPanel.Visibility = Visibility.Visible;
        // Focusing and selecting all means typing replaces the existing name.
        EditNameBox.Focus();
        EditNameBox.SelectAll();
    }

    private void ExitEditMode()
    {
        if (_editingItem != null)
        {
            _editingItem.IsEditing = false;
            _editingItem = null;
        }
        EditPanel.Visibility = Visibility.Collapsed;
        ListPanel.Visibility = Visibility.Visible;
    }

    // 팝업이 다시 열릴 때 목록 화면으로 되돌린다
    public void ResetToList() => ExitEditMode();

    // ── 뒤로(←) 버튼 ──────────────────────────────────────────────────────────
    private void BackBtn_Click(object sender, RoutedEventArgs e) => ExitEditMode();

    // ── 저장 버튼 ─────────────────────────────────────────────────────────────
    private void SaveEditBtn_Click(object sender, RoutedEventArgs e) => TrySave();

    private void TrySave()
    {
        var name = EditNameBox.Text.Trim();
        // A name that is empty after trimming, including whitespace only, is rejected, and the
        // panel stays open with the error shown.
        if (string.IsNullOrEmpty(name))
        {
            EditNameFrame.BorderBrush = (System.Windows.Media.Brush)FindResource("DangerBrush");
            EditNameError.Text        = "태그명을 입력해주세요.";
            EditNameError.Visibility  = Visibility.Visible;
            EditNameBox.Focus();
            return;
        }

        // A null _editingItem means the panel was opened by the add button, so a new tag is
        // created instead of updating one.
        if (_editingItem != null)
            TagService.Update(_editingItem, name, _selectedColor);
        else
            TagService.Add(new TagItem { Name = name, Color = _selectedColor });

        ExitEditMode();
    }

    // ── 편집 입력란 Focus 효과 ─────────────────────────────────────────────────
    private void EditNameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Typing hides a pending error and restores the normal border, which uses the primary
        // color while the box has keyboard focus.
        EditNameError.Visibility = Visibility.Collapsed;
        EditNameFrame.BorderBrush = EditNameBox.IsKeyboardFocusWithin
            ? (System.Windows.Media.Brush)FindResource("PrimaryBrush")
            : (System.Windows.Media.Brush)FindResource("LineBrush");
    }

    private void EditNameBox_GotFocus(object sender, RoutedEventArgs e)
        => EditNameFrame.BorderBrush = (System.Windows.Media.Brush)FindResource("PrimaryBrush");

    private void EditNameBox_LostFocus(object sender, RoutedEventArgs e)
        => EditNameFrame.BorderBrush = (System.Windows.Media.Brush)FindResource("LineBrush");

    private void EditNameBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter saves from the name box as well as Ctrl+S.
        if (e.Key == Key.Enter || (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control))
        {
            TrySave();
            e.Handled = true;
        }
    }

    // ── 색상 팔레트 ───────────────────────────────────────────────────────────
    private void BuildColorPalette()
    {
        EditColorPalette.Children.Clear();
        foreach (var (hex, name) in Presets)
        {
            var swatch = BuildThemeSwatch(hex, name);
            var capturedHex = hex;
            // Each swatch's click handler selects its own preset hex.
            swatch.MouseLeftButtonUp += (_, _) => SelectColor(capturedHex);
            EditColorPalette.Children.Add(swatch);
        }
    }

    private void SelectColor(string hex)
    {
        _selectedColor = hex;
        // Colors are compared as parsed Color values rather than strings, so "#888888" and
        // "#FF888888" match. The matching swatch gets a 1.5 primary border and all others a 1 line
        // border.
        foreach (Border swatch in EditColorPalette.Children)
        {
            var swatchHex = (string)swatch.Tag;
            var swatchColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(swatchHex);
            var targetColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            swatch.BorderThickness = swatchColor == targetColor ? new Thickness(1.5) : new Thickness(1);
            swatch.BorderBrush = swatchColor == targetColor
                ? (System.Windows.Media.Brush)FindResource("PrimaryBrush")
                : (System.Windows.Media.Brush)FindResource("LineBrush");
        }
    }

    private Border BuildThemeSwatch(string hex, string label)
    {
        var wpfColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
        // Tag keeps the hex for SelectColor. The background is the color at 20% opacity, with a
        // solid 12-pixel dot centered on it.
        return new Border
        {
            Tag             = hex,
            Width           = 28,
            Height          = 28,
            CornerRadius    = new CornerRadius(8),
            Background      = new SolidColorBrush(wpfColor) { Opacity = 0.2 },
            BorderBrush     = (System.Windows.Media.Brush)FindResource("LineBrush"),
            BorderThickness = new Thickness(1),
            Margin          = new Thickness(0, 0, 8, 0),
            Cursor          = Cursors.Hand,
            ToolTip         = label,
            Child           = new System.Windows.Shapes.Ellipse
            {
                Width  = 12, Height = 12,
                Fill   = new SolidColorBrush(wpfColor),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
            },
        };
    }

    // ══════════════════════════════════════════════════════════════════════
    //  태그 재정렬 드래그
    // ══════════════════════════════════════════════════════════════════════

    private void Card_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border { Tag: TagItem item }) return;
        // Recorded relative to the root element so that later moves are measured in the same
        // frame.
        _pressOrigin = e.GetPosition(null);
        _pendingDragItem = item;
    }

    private void Card_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not Border sourceCard || sourceCard.Tag is not TagItem source) return;
        // No new drag starts while one is running, without the left button held, or on a card
        // other than the one pressed.
        if (_drag != null || e.LeftButton != MouseButtonState.Pressed ||
            !ReferenceEquals(_pendingDragItem, source)) return;

        var delta = _pressOrigin - e.GetPosition(null);
        // A drag starts only once the pointer passes the system minimum on either axis; if both
        // minimums are 4, a 3-by-3 move stays a click.
        if (Math.Abs(delta.X) <= SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) <= SystemParameters.MinimumVerticalDragDistance) return;

        if (TryStartDrag(sourceCard, source))
        {
            _drag?.Update(e); // 즉시 첫 순서 갱신
            e.Handled = true;
        }
        // Cleared whether or not the start succeeded, so a failed start is not retried on every
        // later move of the same press.
        _pendingDragItem = null;
    }

    private bool TryStartDrag(Border sourceCard, TagItem source)
    {
        try
        {
            // 레이아웃 갱신 후 GetCards()로 만든 카드 스냅샷을 넘긴다.
            sourceCard.UpdateLayout();
            var cards = GetCards();
            // Presenter of the dragged item. If its container is missing or could not be
            // positioned, no drag starts.
            var present = cards.FirstOrDefault(r => ReferenceEquals(r.Item, source)).Presenter;
            if (present == null) return false;

            // The callback moves the item in the service to its new index and ignores the third
            // argument.
            _drag = ReorderDrag<TagItem>.TryStart(
                TagList,
                cards.Select(r => (r.Item, (FrameworkElement)r.Presenter)),
                source,
                present,
                (src, newIdx, _) =>
                {
                    TagService.Reorder(src, newIdx);
                    return Task.CompletedTask;
                },
                sourceCard: sourceCard, raiseZIndex: true);

            if (_drag == null) return false;
            // SubTree capture keeps the control's own elements receiving input while routing moves
            // outside it to this control.
            Mouse.Capture(this, CaptureMode.SubTree);
            return true;
        }
        catch { _drag = null; return false; }
    }

    /// <summary>
    /// Builds a snapshot of realized item containers. It skips items whose container is missing or
    /// cannot be placed relative to the list, and sorts the rest by their top edge, so the order
    /// follows the screen even if it differs from the collection order.
    /// </summary>
    private List<(ContentPresenter Presenter, TagItem Item)> GetCards()
    {
        var list = new List<(ContentPresenter Presenter, TagItem Item, double Y)>();
        foreach (var item in TagService.Items)
        {
            var container = TagList.ItemContainerGenerator
                .ContainerFromItem(item) as ContentPresenter;
            if (container == null) continue;
            double y;
            try
            {
                y = container.TransformToAncestor(TagList)
                             .Transform(new System.Windows.Point(0, 0)).Y;
            }
            catch { continue; }
            list.Add((container, item, y));
        }
        list.Sort((a, b) => a.Y.CompareTo(b.Y));
        return list.Select(r => (r.Presenter, r.Item)).ToList();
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
        // Marked handled before awaiting so the release does not also reach the card beneath as a
        // click.
        e.Handled = true;
        await FinishDragAsync(commit: true);
    }

    private void Root_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (Mouse.Captured == this) return; // 정상: 캡처를 다시 잡음
        // Any other loss of capture ends the drag without committing, and the returned task is not
        // awaited.
        if (_drag != null) _ = FinishDragAsync(false);
    }

    private async Task FinishDragAsync(bool commit)
    {
        // The field is cleared before awaiting. As a result, further mouse events and the
        // LostMouseCapture raised by releasing capture below find no active drag, so the drag is
        // finished only once.
        var drag = _drag;
        _drag = null;
        _pendingDragItem = null;
        if (Mouse.Captured == this)
            Mouse.Capture(null);
        if (drag != null)
            await drag.FinishAsync(commit);
    }
}
