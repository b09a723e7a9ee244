/*
 * Shows the view model's sticky notes as a vertical list of cards built in code, filtered by a
 * search query and reorderable by dragging. RebuildList compares the filtered notes with the
 * Border children of NoteList by note Id, reuses cards it already has and builds the missing ones.
 * BuildCard ties each card's preview, color dot, pin icon and menu text to the note's
 * PropertyChanged events, and records every handler in _noteHandlers so it can be detached later.
 * A press and release on a card toggles floating, while moving past the system drag distance
 * starts a ReorderDrag. When that drag commits, its callback maps the drop index onto the full
 * note list and reorders the notes through the view model.
 */
using TalkRemind_WPF.Helpers;
using TalkRemind_WPF.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TalkRemind_WPF.Views;
using UserControl = System.Windows.Controls.UserControl;

namespace TalkRemind_WPF.Views;

/// <summary>
/// StickyNotePanelView.xaml에 대한 상호 작용 논리
/// </summary>
public partial class StickyNotePanelView : UserControl
{
    /// <summary>
    /// Null until Initialize runs; every handler checks it and does nothing while it is null.
    /// </summary>
    private StickyNotePanelViewModel? _vm;

    /// <summary>사이드 패널 닫기 요청 — MainWindow가 처리.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// While true, CollectionChanged from the view model is ignored, so a load or a reorder commit
    /// causes at most one rebuild afterwards instead of one per change.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Mouse position of the last left press on a card, relative to the window root, used to
    /// measure the drag threshold.
    /// </summary>
    private Point _pressOrigin;
    /// <summary>
    /// Note whose card was pressed but is not yet dragged or clicked; compared by reference and
    /// cleared once a drag starts, a click toggles, or a drag finishes.
    /// </summary>
    private Models.StickyNote? _pendingDragNote;
    /// <summary>
    /// Non-null only while a reorder drag is running; the root-level mouse handlers act only when
    /// it is set.
    /// </summary>
    private ReorderDrag<Models.StickyNote>? _drag;
    /// <summary>
    /// Every PropertyChanged handler that BuildCard attached to a note, keyed by note Id; each card
    /// build appends four handlers to its note's list.
    /// </summary>
    private readonly Dictionary<string, List<PropertyChangedEventHandler>> _noteHandlers = [];
    /// <summary>
    /// An empty query turns the filter off, so all notes show in view model order.
    /// </summary>
    private string _query = "";

    public StickyNotePanelView()
    {
        InitializeComponent();

        // The callback stores the new query and rebuilds the list, so typing filters the cards.
        new PanelSearch(SearchBox, q => { _query = q; RebuildList(); }, 180);

        // 드래그 이벤트는 항상 여기서 처리. LostMouseCapture는 FinishDragAsync 중·후에도
        // 발생하므로, 실제로 드래그가 진행 중일 때만 취소하도록 가드한다.
        PreviewMouseMove += Root_PreviewMouseMove;
        PreviewMouseLeftButtonUp += Root_PreviewMouseLeftButtonUp;
        LostMouseCapture += Root_LostMouseCapture;
    }

    public void Initialize(StickyNotePanelViewModel vm)
    {
        _vm = vm;
        // Changes to the note collection rebuild the list, except while a load or reorder sets
        // _isLoading.
        vm.Notes.CollectionChanged += (_, _) =>
        {
            if (!_isLoading) RebuildList();
        };

        RebuildList();
    }

    public async Task LoadAsync()
    {
        if (_vm is null) return;
        _isLoading = true;
        try
        {
            // If loading throws, the finally block still clears the flag, but the rebuild below is
            // skipped because the exception propagates.
            await _vm.LoadAsync();
        }
        finally
        {
            _isLoading = false;
        }
        RebuildList();
    }

    // ── 목록 구성 ─────────────────────────────────────────────────────────────

    /// <summary>CollectionChanged 처리 — 변경된 항목만 diff 갱신.</summary>
    private void RebuildList()
    {
        // With no view model, all tracked handlers are dropped and the list is emptied.
        if (_vm is null) { DetachAllHandlers(); NoteList.Children.Clear(); return; }

        // Keeps notes whose Title or Content contains the query, ignoring case.
        var filtered = _vm.Notes
            .Where(n => _query.Length == 0
                || n.Title.Contains(_query, StringComparison.OrdinalIgnoreCase)
                || n.Content.Contains(_query, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var filteredIds = filtered.Select(n => n.Id).ToHashSet();

        // First pass removes cards whose note left the filtered set. ToList takes a snapshot so
        // Children can be changed inside the loop.
        foreach (var existing in NoteList.Children.OfType<Border>().ToList())
        {
            if (existing.Tag is Models.StickyNote n && !filteredIds.Contains(n.Id))
            {
                DetachHandlers(n);
                NoteList.Children.Remove(existing);
            }
        }

        // Second pass makes child i the card for filtered[i]. Example: children [A,B,C] and
        // filtered [C,A]; the first pass leaves [A,C], then i=0 moves C to the front and i=1 finds
        // A already in place.
        for (int i = 0; i < filtered.Count; i++)
        {
            var note = filtered[i];

            if (NoteList.Children.Count > i
                && NoteList.Children[i] is Border b
                && b.Tag is Models.StickyNote bn && bn.Id == note.Id)
                continue;

            // Moving an existing card keeps its elements and subscriptions instead of building a
            // new one.
            var existing = NoteList.Children.OfType<Border>()
                .FirstOrDefault(b => b.Tag is Models.StickyNote n && n.Id == note.Id);
            if (existing is not null)
            {
                NoteList.Children.Remove(existing);
                NoteList.Children.Insert(i, existing);
            }
            else
            {
                // A new card registers its own handlers inside BuildCard.
                NoteList.Children.Insert(i, BuildCard(note));
            }
        }
    }

    /// <summary>
    /// Unsubscribes every handler recorded for this note's Id and drops the entry; does nothing if
    /// none were recorded.
    /// </summary>
    private void DetachHandlers(Models.StickyNote note)
    {
        if (_noteHandlers.TryGetValue(note.Id, out var handlers))
        {
            foreach (var h in handlers) note.PropertyChanged -= h;
            _noteHandlers.Remove(note.Id);
        }
    }

    /// <summary>
    /// Finds each tracked note by Id in the view model to unsubscribe its handlers, then empties
    /// the whole map.
    /// </summary>
    private void DetachAllHandlers()
    {
        foreach (var (noteId, handlers) in _noteHandlers)
        {
            var note = _vm?.Notes.FirstOrDefault(n => n.Id == noteId);
            if (note is not null)
                foreach (var h in handlers) note.PropertyChanged -= h;
        }
        _noteHandlers.Clear();
    }

    // ── 카드 표시/편집 전환 ───────────────────────────────────────────────────

    /// <summary>편집 중인 카드를 display 상태로 되돌림 (NoteList 내 위치 유지).</summary>
    private void CollapseCard(Border card, Models.StickyNote note)
    {
        // A card that is no longer in the list, for example after a rebuild removed it, is left
        // alone.
        int idx = NoteList.Children.IndexOf(card);
        if (idx < 0) return;

        // 기존 카드에 걸린 핸들러 정리
        DetachHandlers(note);

        // 동일한 데이터로 display 카드 재생성 (같은 위치에 교체)
        var newCard = BuildCard(note);
        // Removing and inserting at the same index keeps the card's place in the list.
        NoteList.Children.RemoveAt(idx);
        NoteList.Children.Insert(idx, newCard);
    }

    // ── 카드 생성 ─────────────────────────────────────────────────────────────

    private Border BuildCard(Models.StickyNote note)
    {
        // Theme values are looked up at build time, so a card keeps the brushes it was built with;
        // FindResource throws if a key is missing.
        var sansFamily = (FontFamily)FindResource("PretendardFont");
        var fs13 = (double)FindResource("Fs13");
        var fs12 = (double)FindResource("Fs12");
        var textBrush = (Brush)FindResource("TextBrush");
        var mutedBrush = (Brush)FindResource("TextMutedBrush");
        var panelBrush = (Brush)FindResource("PanelBrush");
        var panelSoftBrush = (Brush)FindResource("PanelSoftBrush");
        var lineBrush = (Brush)FindResource("LineBrush");
        var primaryBrush = (Brush)FindResource("PrimaryBrush");

        // Tag holds the note; RebuildList, GetNoteCards and the reorder commit all find cards
        // through it.
        var card = new Border
        {
            Background = panelBrush,
            BorderBrush = lineBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 0, 0, 6),
            Cursor = System.Windows.Input.Cursors.Arrow,
            Tag = note,
            ClipToBounds = true,
        };

        // Hover 효과
        card.MouseEnter += (_, _) => card.Background = panelSoftBrush;
        card.MouseLeave += (_, _) => card.Background = panelBrush;

        // 내용 블록 — 최소 3줄 높이 보장
        var contentBlock = new TextBlock
        {
            Text = ToCardPreview(note.Content),
            FontFamily = sansFamily,
            FontSize = fs12,
            Foreground = mutedBrush,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MinHeight = Math.Ceiling(fs12 * 1.4) * 3,   // 최소 3줄 높이
        };

        // 핸들러 추적용
        if (!_noteHandlers.ContainsKey(note.Id)) _noteHandlers[note.Id] = [];

        // Refreshes the trimmed preview whenever Content is set, including by the inline editor's
        // TextChanged.
        PropertyChangedEventHandler onContentChanged = (_, e) =>
        {
            if (e.PropertyName == "Content") contentBlock.Text = ToCardPreview(note.Content);
        };
        // The handler is subscribed and then recorded, so DetachHandlers can remove it when the
        // card is replaced or dropped.
        note.PropertyChanged += onContentChanged;
        _noteHandlers[note.Id].Add(onContentChanged);

        // 우하단 색상 dot — 레이아웃 영향 없도록 Grid 오버레이
        var colorDot = new Ellipse
        {
            Width = 20,
            Height = 20,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 8, 8),
            Stroke = string.IsNullOrEmpty(note.BgColor) ? mutedBrush : lineBrush,
            StrokeThickness = 1,
            Fill = string.IsNullOrEmpty(note.BgColor) ? panelSoftBrush : ResolveStickyNoteBgBrush(note.BgColor) ?? panelBrush,
            IsHitTestVisible = false,
        };
        // Repeats the initial rule: an empty key gives a muted stroke and a soft fill, and an
        // unknown key falls back to panelBrush because the resolver returns null.
        PropertyChangedEventHandler onBgChanged = (_, e) =>
        {
            if (e.PropertyName != "BgColor") return;
            colorDot.Stroke = string.IsNullOrEmpty(note.BgColor) ? mutedBrush : lineBrush;
            colorDot.Fill = string.IsNullOrEmpty(note.BgColor)
                ? panelSoftBrush
                : ResolveStickyNoteBgBrush(note.BgColor) ?? panelBrush;
        };
        note.PropertyChanged += onBgChanged;
        _noteHandlers[note.Id].Add(onBgChanged);

        // 핀 아이콘 — 노트가 플로팅 중일 때만 표시
        var pinIcon = new System.Windows.Shapes.Path
        {
            Data = (System.Windows.Media.Geometry)FindResource("IconPin"),
            Style = (Style)FindResource("LucideIcon"),
            Width = 13,
            Height = 13,
            Stretch = System.Windows.Media.Stretch.Uniform,
            Fill = primaryBrush,
            Stroke = primaryBrush,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 8, 8, 0),
            Visibility = note.IsFloating ? Visibility.Visible : Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        // The pin appears or hides as IsFloating changes.
        PropertyChangedEventHandler onIsFloatingChanged = (_, e) =>
        {
            if (e.PropertyName != "IsFloating") return;
            pinIcon.Visibility = note.IsFloating ? Visibility.Visible : Visibility.Collapsed;
        };
        note.PropertyChanged += onIsFloatingChanged;
        _noteHandlers[note.Id].Add(onIsFloatingChanged);

        // The "display" tag marks the read-only layout.
        var displayPanel = new StackPanel
        {
            Margin = new Thickness(14, 10, 14, 10),
            Tag = "display",
        };
        displayPanel.Children.Add(contentBlock);

        // In the Grid, the dot and pin are drawn over the content without taking layout space;
        // later children draw on top.
        var cardContent = new Grid();
        cardContent.Children.Add(displayPanel);
        cardContent.Children.Add(colorDot);
        cardContent.Children.Add(pinIcon);
        card.Child = cardContent;

        // ── 컨텍스트 메뉴 ────────────────────────────────────────────────────
        var contextMenu = new ContextMenu();

        // The header starts from the current IsFloating value and is kept in sync by the handler
        // below.
        var floatMenuItem = new MenuItem
        {
            Header = note.IsFloating ? "플로팅 닫기" : "플로팅 열기",
            Icon = MakeMenuIcon("IconPin"),
        };

        // IsFloating 변화 시 메뉴 텍스트도 갱신
        PropertyChangedEventHandler onFloatMenuChanged = (_, e) =>
        {
            if (e.PropertyName == "IsFloating")
                floatMenuItem.Header = note.IsFloating ? "플로팅 닫기" : "플로팅 열기";
        };
        note.PropertyChanged += onFloatMenuChanged;
        _noteHandlers[note.Id].Add(onFloatMenuChanged);

        floatMenuItem.Click += async (_, _) =>
        {
            if (_vm is not null) await _vm.ToggleFloatCommand.ExecuteAsync(note);
        };

        // A new brush is created for each card, and the same brush colors both the delete item's
        // text and its icon.
        var dangerBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44));
        var deleteMenuItem = new MenuItem
        {
            Header = "삭제",
            Foreground = dangerBrush,
            Icon = MakeMenuIcon("IconTrash2", dangerBrush),
        };
        deleteMenuItem.Click += async (_, _) =>
        {
            // Deletion goes ahead only when the confirm dialog returns true.
            if (!ConfirmDialog.Show("스티커 메모 삭제", "이 메모를 삭제하시겠습니까?",
                    "삭제", "IconTrash2", true, null, true))
                return;
            if (_vm is not null) await _vm.DeleteCommand.ExecuteAsync(note);
        };

        var paletteIcon = MakeMenuIcon("IconPalette");
        var colorMenuItem = new MenuItem { Header = "배경색", Icon = paletteIcon };
        // The picker returns null when no color is chosen; otherwise the chosen key is applied and
        // saved.
        colorMenuItem.Click += (_, _) =>
        {
            var parentWindow = Window.GetWindow(this);
            var key = ColorPickerPopup.Show(parentWindow);
            if (key is null) return;
            SetNoteColor(note, key);
        };

        contextMenu.Items.Add(floatMenuItem);
        contextMenu.Items.Add(colorMenuItem);
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(deleteMenuItem);
        card.ContextMenu = contextMenu;

        // ── 드래그 / 클릭은 공용 ReorderDrag 위임 ───────────────────────────
        card.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Each press records where it happened and replaces the pending note, so only the most
            // recently pressed card can start a drag or count as a click.
            _pressOrigin = e.GetPosition(null);
            _pendingDragNote = note;
        };

        card.PreviewMouseMove += (_, e) =>
        {
            // Ignores moves while a drag is already running or after the button is released.
            if (_drag is not null || e.LeftButton != MouseButtonState.Pressed) return;
            if (!ReferenceEquals(_pendingDragNote, note)) return;
            var diff = _pressOrigin - e.GetPosition(null);
            // The move stays a possible click only while both axes are within the system drag
            // distance; exceeding either one starts a drag. With a threshold of 4, a move of (5,0)
            // starts one.
            if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance
             && Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance) return;
            // The first Update runs right away so the drag reflects this move, and marking the
            // event handled keeps it from going further.
            if (TryStartDrag(card, note))
            {
                _drag?.Update(e);
                e.Handled = true;
            }
            // Cleared whether or not the drag started, so a failed start is not retried on every
            // move and the release is not taken as a click.
            _pendingDragNote = null;
        };

        // 단일 클릭 = 플로팅 토글.
        card.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // A release counts as a click only on the card where the press began and only when no
            // drag is running; the toggle runs without being awaited.
            if (!ReferenceEquals(_pendingDragNote, note) || _drag is not null) return;
            _pendingDragNote = null;
            if (_vm is not null) _ = _vm.ToggleFloatCommand.ExecuteAsync(note);
            e.Handled = true;
        };

        return card;
    }

    // ── 공용 드래그 어댑터 ───────────────────────────────────────────────────

    private bool TryStartDrag(Border sourceCard, Models.StickyNote source)
    {
        try
        {
            // Brings the card's layout up to date before its position is read.
            sourceCard.UpdateLayout();
            // Cards are passed in on-screen order. The callback receives the dragged note and its
            // new index among the visible cards; the third argument is ignored.
            _drag = ReorderDrag<Models.StickyNote>.TryStart(
                NoteList,
                GetNoteCards().Select(r => (r.Note, (FrameworkElement)r.Card)),
                source,
                sourceCard,
                async (src, newIdx, _) =>
                {
                    if (_vm is null) return;
                    // Suppresses CollectionChanged rebuilds while the view model reorders, because
                    // the cards are rearranged by hand below.
                    _isLoading = true;
                    try
                    {
                        // newIdx counts only the visible cards, so it is mapped onto the full note list.
                        var all = _vm.Notes.ToList();
                        var rest = all.Where(n => n.Id != src.Id).ToList();
                        var visible = rest
                            .Where(n => NoteList.Children.OfType<Border>()
                                .Any(c => c.Tag is Models.StickyNote vn && vn.Id == n.Id))
                            .ToList();
                        // Maps the drop index onto the list without the dragged note. Example: all
                        // [A,B,C,D,E], dragged B, visible rest [C,E], so rest is [A,C,D,E]. newIdx
                        // 1 gives IndexOf(E) = 3; newIdx 2 gives IndexOf(E)+1 = 4; with nothing
                        // visible, B's old index 1 is used.
                        int fullIdx = newIdx < visible.Count
                            ? rest.IndexOf(visible[newIdx])
                            : visible.Count > 0
                                ? rest.IndexOf(visible[^1]) + 1
                                : all.FindIndex(n => n.Id == src.Id);
                        await _vm.ReorderNoteCommand.ExecuteAsync((src, fullIdx));
                        // 지금 VM 순서로 카드 재배치
                        var ordered = _vm.Notes
                            .Select(n => NoteList.Children.OfType<Border>()
                                .FirstOrDefault(c => c.Tag is Models.StickyNote bn && bn.Id == n.Id))
                            .Where(c => c is not null)
                            .Cast<Border>()
                            .ToList();
                        // The same Border objects are added back in the new order, so their
                        // subscriptions stay valid.
                        NoteList.Children.Clear();
                        foreach (var c in ordered) NoteList.Children.Add(c);
                    }
                    finally { _isLoading = false; }
                },
                sourceCard: sourceCard);

            // A null result means ReorderDrag did not start a drag.
            if (_drag is null) return false;
            // SubTree capture sends mouse input to this view and its children, so the root
            // handlers keep receiving moves and the release even outside the cards.
            Mouse.Capture(this, CaptureMode.SubTree);
            return true;
        }
        catch
        {
            // Any exception while starting is swallowed and leaves no drag running.
            _drag = null;
            return false;
        }
    }

    /// <summary>
    /// Orders cards by their vertical offset inside NoteList rather than by child index; a card
    /// whose transform throws, for example one not yet connected, is skipped.
    /// </summary>
    private List<(Border Card, Models.StickyNote Note)> GetNoteCards()
    {
        var raw = new List<(Border Card, Models.StickyNote Note, double Y)>();
        foreach (var child in NoteList.Children)
        {
            if (child is not Border card || card.Tag is not Models.StickyNote note) continue;
            double y;
            try
            {
                var pos = card.TransformToAncestor(NoteList).Transform(new Point(0, 0));
                y = pos.Y;
            }
            catch { continue; }
            raw.Add((card, note, y));
        }
        raw.Sort((a, b) => a.Y.CompareTo(b.Y));
        return raw.Select(r => (r.Card, r.Note)).ToList();
    }

    private void Root_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_drag is null) return;
        _drag.Update(e);
        e.Handled = true;
    }

    private async void Root_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Setting Handled, together with FinishDragAsync clearing _drag and _pendingDragNote
        // before it first awaits, keeps the card's release handler from also toggling floating.
        if (_drag is null) return;
        e.Handled = true;
        await FinishDragAsync(commit: true);
    }

    private void Root_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // Capture can pass to an element inside this view under SubTree mode; the drag is
        // cancelled only when this view no longer holds the capture.
        if (Mouse.Captured == this) return;
        if (_drag is not null)
            _ = FinishDragAsync(commit: false);
    }

    private async Task FinishDragAsync(bool commit)
    {
        // State is cleared before releasing capture, so a LostMouseCapture raised by
        // Mouse.Capture(null) finds no drag and does not finish it again.
        var drag = _drag;
        _drag = null;
        _pendingDragNote = null;
        if (Mouse.Captured == this) Mouse.Capture(null);
        // commit=true comes from a normal release, false from lost capture.
        if (drag is not null) await drag.FinishAsync(commit);
    }

    /// <summary>인라인 편집 상태로 전환. titleMode=true면 타이틀 편집.</summary>
    private void ExpandNote(Border card, Models.StickyNote note, bool titleMode = false)
    {
        // 이미 편집 패널이면 무시
        if (card.Child is StackPanel sp && sp.Tag?.ToString() != "display") return;

        var sansFamily = (FontFamily)FindResource("PretendardFont");
        var fs12 = (double)FindResource("Fs12");
        var fs13 = (double)FindResource("Fs13");
        var textBrush = (Brush)FindResource("TextBrush");

        var panel = new StackPanel { Margin = new Thickness(14, 10, 14, 10) };

        if (titleMode)
        {
            var titleBox = new TextBox
            {
                Text = note.Title,
                AcceptsReturn = false,
                TextWrapping = TextWrapping.NoWrap,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                FontFamily = sansFamily,
                FontSize = fs13,
                FontWeight = FontWeights.SemiBold,
                Foreground = textBrush,
                Padding = new Thickness(0),
            };

            // Each keystroke writes the title to the note and hands the text to the view model's
            // scheduled title save.
            titleBox.TextChanged += (_, _) =>
            {
                note.Title = titleBox.Text;
                _vm?.ScheduleTitleSave(note, titleBox.Text);
            };

            titleBox.LostFocus += (_, _) =>
            {
                // The collapse is queued at Background priority instead of running inside the
                // LostFocus event, and it rebuilds the card in the same slot.
                _ = Dispatcher.BeginInvoke(() => CollapseCard(card, note),
                    System.Windows.Threading.DispatcherPriority.Background);
            };

            panel.Children.Add(titleBox);
            card.Child = panel;
            // Focusing and selecting all text let the user start typing over the old title at
            // once.
            titleBox.Focus();
            titleBox.SelectAll();
        }
        else
        {
            // The height stays between 60 and 160, and longer content scrolls inside the box.
            var contentBox = new TextBox
            {
                Text = note.Content,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                FontFamily = sansFamily,
                FontSize = fs12,
                Foreground = textBrush,
                MinHeight = 60,
                MaxHeight = 160,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0),
            };

            contentBox.TextChanged += (_, _) =>
            {
                // Setting Content also raises this note's onContentChanged, which updates the
                // preview used after the card collapses.
                note.Content = contentBox.Text;
                _vm?.ScheduleContentSave(note, contentBox.Text);
            };

            contentBox.LostFocus += (_, _) =>
            {
                _ = Dispatcher.BeginInvoke(() => CollapseCard(card, note),
                    System.Windows.Threading.DispatcherPriority.Background);
            };

            panel.Children.Add(contentBox);
            card.Child = panel;
            contentBox.Focus();
        }
    }

    // ── 편집 폼 ───────────────────────────────────────────────────────────────

    /// <summary>우클릭 컨텍스트 메뉴에서 배경색 선택 시 호출 — 노트에 직접 반영.</summary>
    private void SetNoteColor(Models.StickyNote note, string key)
    {
        // Setting BgColor updates the color dot through onBgChanged before the save is scheduled.
        note.BgColor = key;
        _vm?.ScheduleBgColorSave(note, key);
    }

    /// <summary>카드 미리보기용 — 끝 공백만 제거하고 내용 그대로 표시.</summary>
    private static string ToCardPreview(string content)
        => string.IsNullOrEmpty(content) ? content : content.TrimEnd();

    /// <summary>
    /// Maps the picker's color keys to brushes; any other key returns null, and callers then fall
    /// back to panelBrush.
    /// </summary>
    private static Brush? ResolveStickyNoteBgBrush(string key) => key switch
    {
        "yellow" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFDE7")),
        "orange" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF3E0")),
        "pink"   => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FCE4EC")),
        "green"  => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8F5E9")),
        "blue"   => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E3F2FD")),
        "purple" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EDE7F6")),
        _ => null,
    };

    /// <summary>
    /// Outline menu icon with a transparent fill; the stroke defaults to the muted text brush
    /// unless one is passed, as for the delete item.
    /// </summary>
    private System.Windows.Shapes.Path MakeMenuIcon(string resourceKey, Brush? stroke = null)
        => new()
        {
            Data = (System.Windows.Media.Geometry)FindResource(resourceKey),
            Width = 13,
            Height = 13,
            Stretch = System.Windows.Media.Stretch.Uniform,
            Stroke = stroke ?? (Brush)FindResource("TextMutedBrush"),
            StrokeThickness = 1.5,
            Fill = Brushes.Transparent,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };

    // ── 이벤트 핸들러 ─────────────────────────────────────────────────────────

    private async void AddBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        // Creates a note with empty text through the view model's create-and-float command.
        await _vm.CreateAndFloatCommand.ExecuteAsync("");
    }

    /// <summary>
    /// Only raises the event; closing the panel is left to the subscriber.
    /// </summary>
    private void CloseBtn_Click(object sender, RoutedEventArgs e)
        => CloseRequested?.Invoke(this, EventArgs.Empty);

}
