/*
 * Shared rich-text notepad for a chat room, built on the RichTextBox `Editor`. ShowNotepadAsync
 * loads RTF through the app's Supabase service. Each user edit restarts a 500 ms timer, and its
 * tick serializes the document back to RTF and saves it. Checkboxes and images live in the
 * document as InlineUIContainers. Serialization therefore swaps them for text markers (☐/☑ and
 * ⟦IMG|url|w|h⟧), and loading turns those markers back into controls. The `_loading` flag keeps
 * these internal rewrites from scheduling saves. The slash menu, color palette popup, heading and
 * size buttons, and image paste/drop/upload with click-to-select and drag-to-resize all share the
 * one editor and its mouse and key handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TalkRemind_WPF.Views;

/// <summary>
/// 공용 노트(채팅방 공유 서식 문서). 본문은 RTF로 Supabase에 저장된다.
/// </summary>
public partial class NotepadView : UserControl
{
    /// <summary>
    /// Null means no room is active. TextChanged, pasting, uploads and SaveNow all return early
    /// while it is null.
    /// </summary>
    private string? _currentRoomId;
    /// <summary>
    /// True while this code rewrites the document itself: loading, or the marker swaps during
    /// serialization. Editor_TextChanged ignores changes made while it is set.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Created on the first edit and reused. While it is running a save is pending, which
    /// FlushPendingSave tests through IsEnabled.
    /// </summary>
    private DispatcherTimer? _saveTimer;

    // 글자색/형광펜 팔레트(빨강 주황 노랑 초록 파랑 보라 청록 핑크 회색 네이비)
    private static readonly Color[] TextColors =
    {
        Color.FromRgb(231, 76, 60),
        Color.FromRgb(230, 126, 34),
        Color.FromRgb(241, 196, 15),
        Color.FromRgb(39, 174, 96),
        Color.FromRgb(41, 128, 185),
        Color.FromRgb(142, 68, 173),
        Color.FromRgb(22, 160, 133),
        Color.FromRgb(232, 77, 147),
        Color.FromRgb(127, 140, 141),
        Color.FromRgb(52, 73, 94),
    };

    /// <summary>
    /// Has the same ten entries as TextColors. It fills the highlight popup and is the keep-list
    /// for loaded backgrounds in NormalizeThemeColors.
    /// </summary>
    private static readonly Color[] HighlightColors =
    {
        Color.FromRgb(253, 226, 224),
        Color.FromRgb(252, 233, 208),
        Color.FromRgb(251, 243, 201),
        Color.FromRgb(212, 240, 221),
        Color.FromRgb(211, 230, 247),
        Color.FromRgb(230, 216, 242),
        Color.FromRgb(205, 238, 231),
        Color.FromRgb(251, 220, 236),
        Color.FromRgb(255, 241, 158),
        Color.FromRgb(223, 227, 232),
    };

    /// <summary>
    /// Lookup sets used right after an RTF load. A loaded foreground or background whose color is
    /// not in the matching set is cleared, so only palette colors survive a save/load round trip.
    /// </summary>
    private static readonly HashSet<Color> _paletteText = new(TextColors);
    private static readonly HashSet<Color> _paletteHighlight = new(HighlightColors);

    /// <summary>
    /// The most recently opened palette popup, kept so a swatch or the clear button can close it.
    /// </summary>
    private Popup? _colorPopup;

    // ── 슬래시 명령 메뉴 ──
    private bool _slashActive;
    /// <summary>
    /// `_slashItems`, `_slashActions` and SlashMatch are parallel: index i in each refers to the
    /// same command, so their orders must stay aligned.
    /// </summary>
    private Button[]? _slashItems;
    private Action[]? _slashActions;
    // 필터용 키워드(메뉴와 동일 순서)
    private static readonly string[] SlashMatch =
    {
        "본문 텍스트 단락 text t",
        "제목1 제목 큰 h1 title heading",
        "제목2 제목 중간 h2 title heading",
        "제목3 제목 작은 h3 title heading",
        "글머리기호 순서없는 목록 bullet list",
        "번호목록 순서있는 목록 number ordered list",
        "체크리스트 할일 목록 체크 check todo",
    };
    /// <summary>
    /// Index of the highlighted slash item, or -1 when the menu is hidden or nothing is
    /// highlighted.
    /// </summary>
    private int _slashIdx = -1;

    // ── 이미지 ──
    private Grid? _selectedImageGrid;
    /// <summary>
    /// Baseline for ReconcileImageDeletions. It is reset after each load and each save, and any URL
    /// in it that has since left the document counts as deleted.
    /// </summary>
    private readonly HashSet<string> _knownImageUrls = new();   // 마지막으로 알려진 이미지 URL
    /// <summary>
    /// Compared against the lower-cased file extension in IsImageFile.
    /// </summary>
    private static readonly string[] _imgExt = { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp" };
    /// <summary>
    /// Non-null only during a resize drag. `_resizeStart` and the start width and height record the
    /// pointer position and image size at mouse-down, so the new size is the start size plus the
    /// pointer delta.
    /// </summary>
    private Image? _resizeImg;
    private Point _resizeStart;
    private double _resizeStartW, _resizeStartH;

    /// <summary>
    /// These handlers are attached in code so they run ahead of the editor's own paste, drag-over,
    /// drop and mouse-up handling.
    /// </summary>
    public NotepadView()
    {
        InitializeComponent();
        DataObject.AddPastingHandler(Editor, OnEditorPasting);
        Editor.AllowDrop = true;
        Editor.PreviewDragOver += Editor_PreviewDragOver;
        Editor.PreviewDrop += Editor_PreviewDrop;
        Editor.PreviewMouseLeftButtonUp += Editor_PreviewMouseLeftButtonUp;
    }

    /// <summary>선택한 채팅방의 공용 노트를 불러온다.</summary>
    public async System.Threading.Tasks.Task ShowNotepadAsync(string roomId)
    {
        // Runs while `_currentRoomId` still holds the previous room, so a pending edit is saved to
        // the room it was typed in.
        FlushPendingSave();                       // 이전 방 작성분 저장
        // Clearing the id across the await makes edits, pastes and saves return early until the
        // new room's content is in place.
        _currentRoomId = null;

        // A null, blank or non-RTF result is handled by SetRtf, which then leaves the editor
        // empty.
        var rtf = await ((App)Application.Current).Supabase.LoadNotepadContentAsync(roomId);
        _currentRoomId = roomId;

        // Loading clears and refills the document and rebuilds checkboxes and images. The flag
        // keeps all of that from counting as a user edit and triggering a save.
        _loading = true;
        SetRtf(rtf);
        _loading = false;

        // Hides any status text left over from the previous room.
        SaveStatus.Opacity = 0;

        // 이미지 상태 초기화 (로딩 직후 알려진 이미지 기준으로)
        _knownImageUrls.Clear();
        // The baseline must come from the freshly loaded content. Without this reset, the previous
        // room's URLs would count as removed on the first save.
        foreach (var u in CollectImageUrls())
            _knownImageUrls.Add(u);
    }

    /// <summary>현재 노트를 RTF 문자열로 직렬화한다.</summary>
    public string GetRtfSnapshot() => GetRtf();

    /// <summary>에디터 문서를 RTF 바이트 → UTF-8 문자열로. 체크박스·이미지 IUC는 텍스트로 대체해 직렬화.</summary>
    private string GetRtf()
    {
        // The previous value is restored at the end, so a caller that already set `_loading` keeps
        // it set. Setting it here keeps the in-place swaps below from scheduling a save.
        bool prev = _loading;
        _loading = true;

        // Checkboxes are Border containers and images are Grid containers, so the two passes touch
        // different inlines. After both passes the RTF carries them as plain text that SetRtf can
        // recognize.
        var swapped = CheckboxIUCToText();
        var imgSwapped = ImageIUCToText();

        var range = new TextRange(Editor.Document.ContentStart, Editor.Document.ContentEnd);
        using var ms = new MemoryStream();
        // Only text and formatting reach the RTF. The controls are swapped out at this point and
        // put back just after the save.
        range.Save(ms, DataFormats.Rtf);
        // SetRtf encodes with UTF-8 before loading, so this decode and that encode form a matching
        // pair.
        var result = Encoding.UTF8.GetString(ms.ToArray());

        // TextToCheckboxIUC only swaps each run back to its container, so it restores the image
        // list as well. The same container objects go back in, keeping live state such as image
        // selection and size.
        TextToCheckboxIUC(imgSwapped);
        TextToCheckboxIUC(swapped);
        _loading = prev;

        return result;
    }

    /// <summary>체크박스 InlineUIContainer를 ☑(U+2611)/☐(U+2610) 텍스트로 잠시 바꾸고, 되돌릴 목록을 돌려준다.</summary>
    private List<(Paragraph para, InlineUIContainer iuc, Run run)> CheckboxIUCToText()
    {
        // Each entry records the paragraph, the removed container and the run that replaced it.
        // TextToCheckboxIUC needs all three to undo the swap.
        var found = new List<(Paragraph, InlineUIContainer, Run)>();
        foreach (var block in Editor.Document.Blocks.ToList())
        {
            if (block is not Paragraph para) continue;
            // ToList copies the matches first, since inserting into and removing from para.Inlines
            // while enumerating it would throw. Only top-level Paragraph blocks are visited.
            foreach (var iuc in para.Inlines.OfType<InlineUIContainer>().Where(i => i.Child is Border { Tag: string }).ToList())
            {
                // A "checked" Tag becomes ☑, and any other string Tag becomes ☐.
                var run = new Run(((iuc.Child as Border)?.Tag as string) == "checked" ? "☑" : "☐");
                // Inserting before and then removing keeps the run exactly where the container
                // was.
                para.Inlines.InsertBefore(iuc, run);
                para.Inlines.Remove(iuc);
                found.Add((para, iuc, run));
            }
        }
        return found;
    }

    /// <summary>치환 목록의 텍스트를 원래 InlineUIContainer로 되돌린다.</summary>
    private static void TextToCheckboxIUC(IReadOnlyList<(Paragraph para, InlineUIContainer iuc, Run run)> list)
    {
        // Each run is still in its paragraph here, because only range.Save runs between the swap
        // and this restore.
        foreach (var (para, iuc, run) in list)
        {
            para.Inlines.InsertBefore(run, iuc);
            para.Inlines.Remove(run);
        }
    }

    /// <summary>에디터에 RTF를 불러오고 테마 불일치 색을 정규화한다.</summary>
    private void SetRtf(string? rtf)
    {
        // Clearing first means every exit below, including blank, non-RTF or failed input, leaves
        // an empty document rather than the previous room's text.
        Editor.Document.Blocks.Clear();

        // Text that does not begin with "{\rtf" after leading whitespace is treated as not being
        // RTF, and the editor stays empty.
        if (string.IsNullOrWhiteSpace(rtf)) return;

        // RTF가 아닌 본문은 무시한다
        if (!rtf.TrimStart().StartsWith("{\\rtf")) return;

        // Loading malformed RTF can throw, and the catch resets to an empty document instead of a
        // half-loaded one.
        try
        {
            var range = new TextRange(Editor.Document.ContentStart, Editor.Document.ContentEnd);
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(rtf));
            range.Load(ms, DataFormats.Rtf);
            // Colors are normalized first, then checkbox markers and image markers are turned back
            // into controls.
            NormalizeThemeColors();
            RestoreCheckboxesFromText();
            RestoreImagesFromText();
        }
        catch
        {
            Editor.Document.Blocks.Clear();
        }
    }

    /// <summary>RTF는 기본 색도 RGB로 명시 저장하므로, 불러온 뒤 팔레트 밖 색은 지워 기본으로 되돌린다.</summary>
    private void NormalizeThemeColors()
    {
        // Visits every context position and looks at the element that begins there. ReadLocalValue
        // sees only values set directly on that element, so inherited theme colors are untouched.
        var doc = Editor.Document;
        for (var pos = doc.ContentStart; pos != null && pos.CompareTo(doc.ContentEnd) < 0;
             pos = pos.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (pos.GetAdjacentElement(LogicalDirection.Forward) is not TextElement elem) continue;

            // Example: a run loaded with an explicit foreground of RGB (0,0,0) is not in
            // TextColors. Its local Foreground is cleared and it inherits the editor's color
            // again, while a run in (41,128,185) keeps its color.
            if (elem.ReadLocalValue(TextElement.ForegroundProperty) is SolidColorBrush fg
                && !_paletteText.Contains(fg.Color))
                elem.ClearValue(TextElement.ForegroundProperty);

            // The same rule applies to backgrounds. For example, (251,243,201) is kept, and any
            // background outside HighlightColors is removed.
            if (elem.ReadLocalValue(TextElement.BackgroundProperty) is SolidColorBrush bg
                && !_paletteHighlight.Contains(bg.Color))
                elem.ClearValue(TextElement.BackgroundProperty);
        }
    }

    /// <summary>불러온 문서에서 ☐/☑ 기호로 시작하는 텍스트를 체크박스 컨트롤로 바꾼다.</summary>
    private void RestoreCheckboxesFromText()
    {
        // Only top-level Paragraph blocks are scanned, so paragraphs inside List or other
        // container blocks keep their marker text.
        foreach (var block in Editor.Document.Blocks.ToList())
        {
            if (block is not Paragraph para) continue;
            foreach (var inline in para.Inlines.ToList())
            {
                Run? run = inline as Run;
                // An RTF load can wrap a run in a Span. A Span holding exactly one Run is
                // therefore inspected through that Run.
                if (run == null && inline is Span sp && sp.Inlines.Count == 1 && sp.Inlines.FirstInline is Run r) run = r;
                if (run == null || string.IsNullOrEmpty(run.Text)) continue;

                // Only the first character is tested. Example: the run "☑ buy milk" becomes a
                // checked box followed by the run " buy milk".
                var first = run.Text[0];
                if (first != '☐' && first != '☑') continue;

                // The box goes before the whole inline, which is the Span when the run is wrapped.
                para.Inlines.InsertBefore(inline, CreateCheckboxIUC(first == '☑'));
                // A run that is only the marker character is removed entirely, leaving just the
                // box.
                if (run.Text.Length > 1)
                    run.Text = run.Text.Substring(1);
                else
                    para.Inlines.Remove(inline);
            }
        }
    }

    // ── 저장 ──

    private void Editor_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Also called directly with null arguments after a checkbox toggle, an image removal and
        // the end of a resize, because those change the document without raising TextChanged. The
        // event arguments are never read.
        if (_loading || _currentRoomId == null) return;

        // The slash menu is refiltered on every user edit, because the token before the caret may
        // have changed.
        UpdateSlashMenu();

        SaveStatus.Text = "저장 중...";
        SaveStatus.Opacity = 1;

        // Stop then Start restarts the 500 ms countdown, so continuous typing saves only once, 500
        // ms after the last change.
        _saveTimer ??= CreateSaveTimer();
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private DispatcherTimer CreateSaveTimer()
    {
        // Stopping in the tick makes the timer fire once per burst of edits. IsEnabled then reads
        // false, telling FlushPendingSave that nothing is pending.
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            SaveNow();
        };
        return t;
    }

    /// <summary>대기 중인 저장이 있으면 즉시 저장한다.</summary>
    private void FlushPendingSave()
    {
        // Stopping first keeps the timer from firing a second save for the same edit.
        if (_saveTimer is { IsEnabled: true })
        {
            _saveTimer.Stop();
            SaveNow();
        }
    }

    /// <summary>
    /// Async void, so callers start it without awaiting. A failed save is reported only through
    /// SaveStatus.
    /// </summary>
    private async void SaveNow()
    {
        if (_currentRoomId == null) return;

        // The document is captured before any await, so the saved RTF is the state at tick time.
        var rtf = GetRtf();
        var saveTask = ((App)Application.Current).Supabase.SaveNotepadContentAsync(_currentRoomId, rtf);
        // Runs right after the save starts, not after it completes. It updates the image baseline
        // immediately and deletes attachments for images no longer in the document.
        ReconcileImageDeletions();

        try
        {
            await saveTask;
        }
        catch
        {
            // The failure text stays visible, because no hide timer is started on this path.
            SaveStatus.Text = "저장 실패";
            SaveStatus.Opacity = 1;
            return;
        }

        SaveStatus.Text = "저장됨";
        // A new one-shot timer is started for each successful save. The sender cast lets the tick
        // stop its own timer before fading the status out two seconds later.
        var hide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        hide.Tick += (s, _) =>
        {
            ((DispatcherTimer)s!).Stop();
            SaveStatus.Opacity = 0;
        };
        hide.Start();
    }

    // ── 서식 버튼 ──

    private void Strikethrough_Click(object sender, RoutedEventArgs e)
    {
        // For a mixed selection, GetPropertyValue returns an unset marker rather than a
        // collection, so current is null and strikethrough is applied.
        var current = Editor.Selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
        bool on = current != null && current.Any(d => d.Location == TextDecorationLocation.Strikethrough);
        // When strikethrough is already present, the property is set to null, which removes every
        // text decoration in the selection, not only strikethrough.
        Editor.Selection.ApplyPropertyValue(Inline.TextDecorationsProperty, on ? null : TextDecorations.Strikethrough);
        Editor.Focus();
    }

    private void Heading_Click(object sender, RoutedEventArgs e)
    {
        // The button's string Tag picks the level. A missing Tag falls back to "0", which is body
        // text.
        ApplyHeading((sender as Button)?.Tag as string ?? "0");
        Editor.Focus();
    }

    /// <summary>제목 단계("1"~"3") 또는 본문("0")의 크기와 굵기를 적용한다.</summary>
    private void ApplyHeading(string tag)
    {
        // Example: "2" gives 21 and bold. "0" gives 14 and normal. Any other tag gets 14 but bold,
        // because only "0" selects normal weight.
        double size = tag switch
        {
            "1" => 26,
            "2" => 21,
            "3" => 17,
            _ => 14,
        };
        var weight = tag == "0" ? FontWeights.Normal : FontWeights.Bold;

        Editor.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, size);
        Editor.Selection.ApplyPropertyValue(TextElement.FontWeightProperty, weight);

        // With an empty selection, ApplyPropertyValue affects only text typed next. The caret's
        // paragraph is also set so the whole line takes the heading size and weight.
        if (Editor.Selection.IsEmpty)
        {
            var para = Editor.CaretPosition?.Paragraph;
            if (para != null)
            {
                para.FontSize = size;
                para.FontWeight = weight;
            }
        }
    }

    private void FontSizeIncrease_Click(object sender, RoutedEventArgs e)
    {
        ChangeFontSize(2);
        Editor.Focus();
    }

    private void FontSizeDecrease_Click(object sender, RoutedEventArgs e)
    {
        ChangeFontSize(-2);
        Editor.Focus();
    }

    private void ChangeFontSize(double delta)
    {
        var value = Editor.Selection.GetPropertyValue(TextElement.FontSizeProperty);
        // A selection mixing sizes does not yield a double, so the editor's base FontSize is used
        // as the starting point.
        double size = value is double d && !double.IsNaN(d) ? d : Editor.FontSize;
        // Clamped to 8–72. Example: 71 + 2 gives 72, and 9 − 2 gives 8.
        size = Math.Max(8, Math.Min(72, size + delta));

        Editor.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, size);

        // Same reasoning as ApplyHeading: an empty selection would only change text typed next, so
        // the paragraph size is set as well.
        if (Editor.Selection.IsEmpty)
        {
            var para = Editor.CaretPosition?.Paragraph;
            if (para != null)
                para.FontSize = size;
        }
    }

    /// <summary>현재 위치에 체크리스트 항목을 넣는다.</summary>
    private void Checklist_Click(object sender, RoutedEventArgs e)
    {
        InsertChecklist();
        Editor.Focus();
    }

    /// <summary>현재 커서 위치에 새 체크리스트 항목(체크박스 컨트롤 + 텍스트 공간)을 만든다.</summary>
    private void InsertChecklist()
    {
        // With no caret position there is nowhere to insert, and nothing happens.
        var caret = Editor.CaretPosition;
        if (caret == null) return;

        var para = caret.Paragraph;

        // 첫 문단이 비어 있으면 그 문단에 넣고, 그 외에는 현재 문단 뒤에 새 문단을 만든다
        var iuc = CreateCheckboxIUC(false);
        // Reusing an empty first paragraph avoids leaving a blank line above the first checklist
        // item.
        if (para != null && para == Editor.Document.Blocks.FirstBlock &&
            string.IsNullOrWhiteSpace(new TextRange(para.ContentStart, para.ContentEnd).Text))
        {
            para.Inlines.Add(iuc);
            para.Inlines.Add(new Run(""));
            // Putting the caret at ContentEnd means typing goes after the box, into the empty run
            // added for that purpose.
            Editor.CaretPosition = para.ContentEnd;
            return;
        }

        var newPara = new Paragraph();
        newPara.Inlines.Add(iuc);
        newPara.Inlines.Add(new Run(""));

        // The new paragraph can go directly after the current one only when that paragraph sits at
        // the document's top level. Otherwise, for example in a list item or when there is no
        // paragraph, it is appended at the end of the document.
        if (para?.Parent is FlowDocument doc)
        {
            doc.Blocks.InsertAfter(para, newPara);
        }
        else
        {
            Editor.Document.Blocks.Add(newPara);
        }

        Editor.CaretPosition = newPara.ContentEnd;
    }

    /// <summary>직접 그린 완료/미완료 박스. 체크되면 채워진 체크 표시, 기본은 테두리만 있는 박스.</summary>
    private InlineUIContainer CreateCheckboxIUC(bool isChecked)
    {
        // The string Tag holds the state and is also how every other method recognizes a checkbox:
        // an InlineUIContainer whose child is a Border with a string Tag. The box is not
        // focusable, so clicking it does not take keyboard focus.
        var box = new Border
        {
            Width = 15, Height = 15,
            CornerRadius = new CornerRadius(3),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 1, 5, 0),
            Cursor = Cursors.Hand,
            Focusable = false,
            Tag = isChecked ? "checked" : "unchecked",
        };
        // The same method restyles the box when a click toggles it.
        ApplyCheckboxVisual(box, isChecked);

        // Centering on the baseline lines the box up with the text after it.
        var iuc = new InlineUIContainer(box) { BaselineAlignment = BaselineAlignment.Center };
        return iuc;
    }

    /// <summary>
    /// Rebuilds the whole look from isChecked. Child is replaced or cleared each time, so toggling
    /// back and forth leaves no stale check mark.
    /// </summary>
    private void ApplyCheckboxVisual(Border box, bool isChecked)
    {
        if (isChecked)
        {
            // Uses the app's PrimaryBrush resource when it exists and the listed RGB color
            // otherwise. The unchecked case likewise falls back from TextMutedBrush to DimGray.
            box.Background = Application.Current.TryFindResource("PrimaryBrush") as Brush
                             ?? new SolidColorBrush(Color.FromRgb(99, 102, 241));
            box.BorderThickness = new Thickness(0);
            // Uniform stretch scales the path geometry to fit the 9×8 area inside the 15×15 box.
            box.Child = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 0 4.5 L 3.5 8 L 10 0"),
                Stroke = Brushes.White,
                StrokeThickness = 1.6,
                Stretch = Stretch.Uniform,
                Width = 9,
                Height = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
            };
        }
        else
        {
            box.Background = Brushes.Transparent;
            box.BorderBrush = Application.Current.TryFindResource("TextMutedBrush") as Brush
                              ?? Brushes.DimGray;
            box.BorderThickness = new Thickness(1.5);
            box.Child = null;
        }
    }

    /// <summary>
    /// Sets the cursor in priority order: an active resize, then hovering the selected image's
    /// handle, then hovering a checkbox.
    /// </summary>
    private void Editor_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // While a resize is active, the drag takes over: the event is handled and nothing else
        // runs.
        if (_resizeImg is not null)
        {
            var cur = e.GetPosition(Editor);
            // Example: an editor 700 wide gives a maximum of 610. It never goes below 120 on
            // narrow editors.
            double maxW = Math.Max(120, Editor.ActualWidth - 90);
            // Width is the start width plus horizontal movement, kept between 40 and the maximum.
            // Example: start 300, drag +400 on a 700-wide editor gives 610.
            _resizeImg.Width = Math.Max(40, Math.Min(maxW, _resizeStartW + (cur.X - _resizeStart.X)));
            // Height has a 40 minimum but no maximum. It changes independently of width, and Fill
            // stretch lets the aspect ratio change.
            _resizeImg.Height = Math.Max(40, _resizeStartH + (cur.Y - _resizeStart.Y));
            Editor.Cursor = Cursors.SizeNWSE;
            e.Handled = true;
            return;
        }

        var pos = e.GetPosition(Editor);
        // The resize cursor shows as soon as the pointer is over the handle, before any press.
        if (_selectedImageGrid is not null && TryGetThumbRect(_selectedImageGrid, out var thumb) && thumb.Contains(pos))
        {
            Editor.Cursor = Cursors.SizeNWSE;
            return;
        }

        // With snapToText false, points away from text give null, and the cursor resets to the
        // default.
        var tp = Editor.GetPositionFromPoint(pos, snapToText: false);
        Editor.Cursor = tp != null && IsOnCheckboxIUC(tp) ? Cursors.Hand : null;
    }

    /// <summary>
    /// Checks run in priority order: the selected image's resize handle, then a checkbox, then an
    /// image. A click on anything else clears the image selection.
    /// </summary>
    private void Editor_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var pos = e.GetPosition(Editor);

        // 선택된 이미지의 크기 조절 핸들을 누르면 리사이즈 시작
        if (_selectedImageGrid is not null && TryGetThumbRect(_selectedImageGrid, out var thumb) && thumb.Contains(pos))
        {
            // An image with no explicit Width or Height (NaN) uses its rendered size as the
            // starting point.
            if (_selectedImageGrid.Children.OfType<Image>().FirstOrDefault() is { } im)
            {
                _resizeImg = im;
                _resizeStart = pos;
                _resizeStartW = double.IsNaN(im.Width) ? im.ActualWidth : im.Width;
                _resizeStartH = double.IsNaN(im.Height) ? im.ActualHeight : im.Height;
                // Fill makes the image follow both dragged dimensions, even if it was created with
                // auto height and Uniform stretch.
                im.Stretch = Stretch.Fill;        // 리사이즈 중에는 지정한 크기대로 늘린다
                // The caret is hidden during the drag. Editor_PreviewMouseLeftButtonUp restores it
                // from the TextBrush resource.
                Editor.CaretBrush = Brushes.Transparent;
                // Capturing the mouse keeps move and release events arriving even if the pointer
                // leaves the editor mid-drag.
                Editor.CaptureMouse();
                e.Handled = true;
                return;
            }
        }

        // 체크박스 클릭 — 문서의 체크박스 컨테이너를 직접 훑어 클릭 위치를 찾는다.
        foreach (var block in Editor.Document.Blocks)
        {
            if (block is not Paragraph p) continue;
            foreach (var iuc in p.Inlines.OfType<InlineUIContainer>())
            {
                // Only Borders tagged "checked" or "unchecked" count, which is what
                // CreateCheckboxIUC produces.
                if (iuc.Child is not Border b || b.Tag is not string tag || (tag != "checked" && tag != "unchecked")) continue;
                try
                {
                    // TransformToAncestor throws for an element that is not in the editor's visual
                    // tree. Such boxes are skipped by the catch.
                    var origin = b.TransformToAncestor(Editor).TransformBounds(new Rect(b.RenderSize));
                    // The target is widened by 4 px on each side, so a 15×15 box accepts clicks in
                    // a 23×23 area.
                    var hit = new Rect(origin.X - 4, origin.Y - 4, origin.Width + 8, origin.Height + 8);
                    if (!hit.Contains(pos)) continue;
                }
                catch { continue; }

                // The Tag is updated along with the visual, because serialization reads the Tag to
                // choose ☑ or ☐.
                var next = tag != "checked";
                b.Tag = next ? "checked" : "unchecked";
                ApplyCheckboxVisual(b, next);
                e.Handled = true;
                // Handling the click stops the RichTextBox from moving the caret. The direct call
                // is needed because changing a control's Tag raises no TextChanged.
                Editor_TextChanged(Editor, null!);   // 체크 상태 저장 예약
                return;
            }
        }

        // 이미지 선택/해제
        foreach (var block in Editor.Document.Blocks)
        {
            if (block is not Paragraph pi) continue;
            foreach (var iuc in pi.Inlines.OfType<InlineUIContainer>())
            {
                // A Grid with a string Tag is an image container, and the Tag is its URL.
                if (iuc.Child is not Grid g || g.Tag is not string) continue;
                try
                {
                    var hit = g.TransformToAncestor(Editor).TransformBounds(new Rect(g.RenderSize));
                    if (!hit.Contains(pos)) continue;
                    SelectImage(g);
                    e.Handled = true;
                    return;
                }
                catch { }
            }
        }

        // The event is left unhandled, so the editor still places the caret normally.
        SelectImage(null);                     // 빈 영역 클릭 → 선택 해제
    }

    /// <summary>
    /// A pointer counts as on a checkbox when a checkbox container sits directly before or after
    /// it.
    /// </summary>
    private static bool IsOnCheckboxIUC(TextPointer pos)
    {
        foreach (var dir in new[] { LogicalDirection.Forward, LogicalDirection.Backward })
        {
            if (pos.GetAdjacentElement(dir) is InlineUIContainer iuc && iuc.Child is Border b && b.Tag is string)
                return true;
        }
        return false;
    }

    // ── 글자색 / 형광펜 팔레트 ──

    private void TextColor_Click(object sender, RoutedEventArgs e)
        => ShowColorPopup(ColorBtn, TextColors, isHighlight: false);

    private void Highlight_Click(object sender, RoutedEventArgs e)
        => ShowColorPopup(HighlightBtn, HighlightColors, isHighlight: true);

    /// <summary>팔레트 팝업을 연다. 버튼 아래에 고정 위치.</summary>
    private void ShowColorPopup(UIElement target, Color[] palette, bool isHighlight)
    {
        // A new popup is built each time it opens. Swatches take 30 px each (24 plus 3 px
        // margins), so the 168-wide panel fits five per row and ten colors fill two rows.
        var panel = new WrapPanel { Width = 168, Margin = new Thickness(4) };
        foreach (var c in palette)
        {
            var swatch = new Border
            {
                Width = 24, Height = 24, Margin = new Thickness(3),
                CornerRadius = new CornerRadius(5),
                Background = new SolidColorBrush(c),
                BorderBrush = (Brush)FindResource("LineBrush"), BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
            };
            var captured = c;
            // Each swatch's handler applies that swatch's color, then closes the popup.
            swatch.MouseLeftButtonDown += (_, _) => { ApplyColor(captured, isHighlight); ClosePopup(); };
            panel.Children.Add(swatch);
        }

        // 색 지우기
        var clear = new Button
        {
            Style = TryFindResource("SlashMenuItem") as Style,
            Content = isHighlight ? "형광펜 지우기" : "글자색 지우기",
            Margin = new Thickness(0, 2, 0, 0),
        };
        // Passing null removes the property from the selection instead of setting a color.
        clear.Click += (_, _) => { ApplyColor(null, isHighlight); ClosePopup(); };

        var stack = new StackPanel();
        stack.Children.Add(panel);
        stack.Children.Add(clear);

        var border = new Border
        {
            Background = (Brush)FindResource("PanelBrush"),
            BorderBrush = (Brush)FindResource("LineBrush"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(4),
            Child = stack,
        };

        // StaysOpen false closes the popup when the user clicks elsewhere. The field is
        // overwritten, so only the latest popup is tracked.
        _colorPopup = new Popup
        {
            PlacementTarget = target,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = border,
            IsOpen = true,
        };
    }

    private void ClosePopup()
    {
        if (_colorPopup != null) _colorPopup.IsOpen = false;
    }

    /// <summary>선택 텍스트에 글자색(forecolor) 또는 배경/형광펜(background)을 적용한다.</summary>
    private void ApplyColor(Color? color, bool isHighlight)
    {
        // On an empty selection, the color applies to text typed next.
        var prop = isHighlight ? TextElement.BackgroundProperty : TextElement.ForegroundProperty;
        if (color == null)
            Editor.Selection.ApplyPropertyValue(prop, null);
        else
            Editor.Selection.ApplyPropertyValue(prop, new SolidColorBrush(color.Value));
        Editor.Focus();
    }

    // ── 슬래시(/) 명령 메뉴 ──

    private void InitSlashItems()
    {
        // Builds the arrays once, on first use. Later calls return immediately.
        if (_slashItems != null) return;

        // These are the menu buttons, in the same order as SlashMatch and `_slashActions`.
        _slashItems = new[] { SlashText, SlashH1, SlashH2, SlashH3, SlashBullet, SlashNumber, SlashCheck };
        _slashActions = new Action[]
        {
            () => ApplyHeading("0"),
            () => ApplyHeading("1"),
            () => ApplyHeading("2"),
            () => ApplyHeading("3"),
            () => EditingCommands.ToggleBullets.Execute(null, Editor),
            () => EditingCommands.ToggleNumbering.Execute(null, Editor),
            InsertChecklist,
        };
    }

    /// <summary>
    /// 캐럿 앞에서, 문단 시작 또는 공백 뒤에 오는 '/키워드' 토큰을 찾는다.
    /// </summary>
    private (string text, int length)? CurrentSlashToken()
    {
        // Takes the text from the start of the caret's paragraph up to the caret.
        var caret = Editor.CaretPosition;
        var start = caret?.Paragraph?.ContentStart;
        if (caret == null || start == null) return null;

        var prefix = new TextRange(start, caret).Text;
        // The slash must be at the start or after whitespace, followed only by non-space,
        // non-slash characters up to the caret. Example: "note /h2" matches "/h2". "a/b" does not
        // match, and a lone "/" matches with an empty keyword.
        var m = Regex.Match(prefix, @"(?:^|\s)(/[^\s/]*)$");
        if (!m.Success) return null;

        var token = m.Groups[1].Value;
        // The length includes the slash, so ActivateSlash can delete the whole token. "/h2"
        // returns ("h2", 3).
        return (token.Substring(1), token.Length);
    }

    /// <summary>입력 변경 시 슬래시 메뉴 표시/필터/위치 갱신.</summary>
    private void UpdateSlashMenu()
    {
        // With no token before the caret, the menu closes.
        var token = CurrentSlashToken();
        if (token == null) { HideSlashMenu(); return; }

        InitSlashItems();
        // The keyword is matched case-insensitively as a substring of each SlashMatch entry.
        var keyword = token.Value.text.ToLowerInvariant();

        bool anyHeading = false, anyPara = false, anyList = false;
        for (int i = 0; i < _slashItems!.Length; i++)
        {
            // An empty keyword shows every item. Example: "h" matches the three heading entries
            // and also the checklist entry through "check", while text, bullet and number are
            // hidden.
            bool match = keyword.Length == 0 || SlashMatch[i].Contains(keyword);
            _slashItems[i].Visibility = match ? Visibility.Visible : Visibility.Collapsed;
            if (match)
            {
                // Indices 0–3 (body text and headings) form the upper group, and 4–6 (lists and
                // checklist) form the lower group.
                if (i <= 3) anyHeading = true;
                else anyList = true;
            }
        }

        anyPara = _slashItems[0].Visibility == Visibility.Visible;

        // A keyword with no match, such as "/zzz", closes the menu.
        if (!(anyHeading || anyPara || anyList)) { HideSlashMenu(); return; }

        // 본문·제목 쪽과 목록 쪽이 모두 보일 때만 구분선을 표시한다.
        bool separatorNeeded = anyHeading && anyList;
        // For "/h", both groups have visible items, so the separator is shown.
        SlashSeparator.Visibility = separatorNeeded ? Visibility.Visible : Visibility.Collapsed;

        PositionSlashPopup();

        // A freshly opened menu highlights its first visible item. An open menu keeps its
        // highlight unless filtering has hidden that item.
        if (SlashMenuBorder.Visibility != Visibility.Visible)
        {
            SlashMenuBorder.Visibility = Visibility.Visible;
            SetSlashSelection(FirstVisibleSlash());
        }
        else if (_slashIdx < 0 || _slashItems[_slashIdx].Visibility != Visibility.Visible)
        {
            SetSlashSelection(FirstVisibleSlash());
        }

        // This flag makes PreviewKeyDown capture navigation keys and SelectionChanged track the
        // caret.
        _slashActive = true;
    }

    /// <summary>
    /// Places the menu 4 px below the caret's character box, converted from editor coordinates to
    /// SlashCanvas coordinates.
    /// </summary>
    private void PositionSlashPopup()
    {
        var caret = Editor.CaretPosition;
        var rect = caret.GetCharacterRect(LogicalDirection.Forward);
        var at = Editor.TranslatePoint(new Point(rect.Left, rect.Bottom + 4), SlashCanvas);
        Canvas.SetLeft(SlashMenuBorder, at.X);
        Canvas.SetTop(SlashMenuBorder, at.Y);
    }

    /// <summary>선택 하이라이트를 이동한다. (활성화 표시 = Tag "selected", 스타일의 트리거가 배경색을 바꿈)</summary>
    private void SetSlashSelection(int idx)
    {
        // Tag "selected" marks the highlighted item for its style, and every other item's Tag is
        // cleared.
        _slashIdx = idx;
        for (int i = 0; i < _slashItems!.Length; i++)
            _slashItems[i].Tag = i == idx ? "selected" : null;
    }

    /// <summary>
    /// Returns 0 when nothing is visible. UpdateSlashMenu hides the menu before that case can reach
    /// it.
    /// </summary>
    private int FirstVisibleSlash()
    {
        for (int i = 0; i < _slashItems!.Length; i++)
            if (_slashItems[i].Visibility == Visibility.Visible) return i;
        return 0;
    }

    /// <summary>
    /// Moves forward with wrap-around. Example: with seven items, from 6 it checks 0, then 1, and
    /// so on. From -1 it starts at 0. If nothing is visible, it returns from.
    /// </summary>
    private int NextVisibleSlash(int from)
    {
        int n = _slashItems!.Length;
        for (int step = 1; step <= n; step++)
        {
            int i = (from + step) % n;
            if (_slashItems[i].Visibility == Visibility.Visible) return i;
        }
        return from;
    }

    /// <summary>
    /// Moves backward with wrap-around. Adding n keeps the modulo non-negative, so from 0 it checks
    /// 6, and from -1 it starts at 5.
    /// </summary>
    private int PrevVisibleSlash(int from)
    {
        int n = _slashItems!.Length;
        for (int step = 1; step <= n; step++)
        {
            int i = (from - step + n) % n;
            if (_slashItems[i].Visibility == Visibility.Visible) return i;
        }
        return from;
    }

    /// <summary>
    /// Also works before InitSlashItems has run, because the null check skips the tag reset.
    /// </summary>
    private void HideSlashMenu()
    {
        _slashActive = false;
        _slashIdx = -1;
        if (_slashItems != null)
            foreach (var b in _slashItems) b.Tag = null;
        SlashMenuBorder.Visibility = Visibility.Collapsed;
    }

    private void SlashItem_Click(object sender, RoutedEventArgs e)
    {
        // Maps the clicked button back to its index, which also indexes `_slashActions`.
        if (sender is not Button b || _slashItems == null) return;
        for (int i = 0; i < _slashItems.Length; i++)
            if (_slashItems[i] == b) { ActivateSlash(i); return; }
    }

    /// <summary>'/키워드' 토큰을 지우고 선택한 명령을 적용한다.</summary>
    private void ActivateSlash(int idx)
    {
        // The token is read before the menu is hidden, so its length is known when deleting it.
        var token = CurrentSlashToken();
        HideSlashMenu();

        if (token != null)
        {
            var caret = Editor.CaretPosition;
            // Steps back by the token length from the caret. Example: "/h2" removes 3 positions,
            // so the command applies to a paragraph without the token text.
            var start = caret.GetPositionAtOffset(-token.Value.length);
            if (start != null)
                new TextRange(start, caret).Text = string.Empty;
        }
        // Runs after the deletion, so a heading or list applies to the cleaned paragraph.
        _slashActions?[idx].Invoke();
        Editor.Focus();
    }

    /// <summary>메뉴가 열려 있을 때만 화살표/Enter/Esc를 가로챈다. 나머지는 일반 편집으로 전달.</summary>
    private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // 선택된 이미지 Delete 로 삭제.
        if (_selectedImageGrid is not null && (e.Key == Key.Delete || e.Key == Key.Back))
        {
            // With an image selected, Delete or Backspace removes the image and does not edit
            // text.
            RemoveImageGrid(_selectedImageGrid);
            e.Handled = true;
            return;
        }

        // Only navigation keys are captured. Other keys reach the editor, so typing keeps
        // refiltering through TextChanged.
        if (_slashActive && _slashItems != null)
        {
            switch (e.Key)
            {
                case Key.Down:
                    SetSlashSelection(NextVisibleSlash(_slashIdx));
                    e.Handled = true;
                    return;
                case Key.Up:
                    SetSlashSelection(PrevVisibleSlash(_slashIdx));
                    e.Handled = true;
                    return;
                case Key.Enter:
                case Key.Tab:
                    // With nothing highlighted, Enter or Tab only closes nothing and is swallowed,
                    // so no line break is inserted.
                    if (_slashIdx >= 0) ActivateSlash(_slashIdx);
                    e.Handled = true;
                    return;
                case Key.Escape:
                    HideSlashMenu();
                    e.Handled = true;
                    return;
            }
        }

        if (e.Key == Key.Enter)
        {
            var p = Editor.CaretPosition?.Paragraph;
            // Enter in an empty paragraph larger than 14 (a heading or enlarged text) does not
            // break the line; it turns that paragraph back into body size and weight. The 14
            // matches body text in ApplyHeading and the XAML.
            if (p != null && p.FontSize > 14 && new TextRange(p.ContentStart, p.ContentEnd).IsEmpty)
            {
                // The paragraph and its content range are both reset, because a local FontSize on
                // a run overrides the paragraph's value. The selection is reset too, so text typed
                // next is body size.
                p.FontSize = 14;
                p.FontWeight = FontWeights.Normal;
                var r = new TextRange(p.ContentStart, p.ContentEnd);
                r.ApplyPropertyValue(TextElement.FontSizeProperty, 14.0);
                r.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
                Editor.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, 14.0);
                Editor.Selection.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
                e.Handled = true;
            }
        }

        // 제목 문단에서 Enter로 새 문단이 생기면, 다음 틱에 새 문단을 본문 크기와 굵기로 되돌린다.
        if (e.Key == Key.Enter)
        {
            // If the block above has just reset the paragraph, its FontSize is now 14 and nothing
            // is queued here.
            var prevParagraph = Editor.CaretPosition?.Paragraph;
            if (prevParagraph != null && prevParagraph.FontSize > 14)
            {
                // Queued at Input priority so it runs after the editor has handled Enter and
                // created the new paragraph. Example: Enter at the end of a 26 pt heading gives a
                // new paragraph that is then set to 14 and normal weight.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var curPara = Editor.CaretPosition?.Paragraph;
                    // If the caret is still in the same paragraph, no new paragraph was made, and
                    // nothing is changed.
                    if (curPara == null || curPara == prevParagraph) return;
                    curPara.FontSize = 14;
                    curPara.FontWeight = FontWeights.Normal;
                    Editor.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, 14.0);
                    Editor.Selection.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
    }

    private void Editor_SelectionChanged(object sender, RoutedEventArgs e)
    {
        // Caret moves matter only while the menu is open. Moving away from the '/keyword' spot
        // closes it; otherwise the menu follows the caret.
        if (!_slashActive) return;
        // 캐럿이 이동만 해도 '/+키워드' 지점을 벗어났을 수 있으므로 필터 위치를 다시 계산
        if (CurrentSlashToken() == null) { HideSlashMenu(); return; }
        PositionSlashPopup();
    }

    // ───────── 이미지 (붙여넣기/드래그&드롭/삽입) ─────────

    private static bool IsImageFile(string path)
        => _imgExt.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// Every unlisted extension maps to image/jpeg. After IsImageFile filtering, that covers .jpg
    /// and .jpeg.
    /// </summary>
    private static string MimeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        _ => "image/jpeg",
    };

    /// <summary>
    /// True only when a file list is present and at least one entry has an image extension. Other
    /// files in the same list are filtered out later.
    /// </summary>
    private static bool HasImageFiles(IDataObject d)
        => d.GetDataPresent(DataFormats.FileDrop) &&
           ((string[])d.GetData(DataFormats.FileDrop)).Any(IsImageFile);

    /// <summary>붙여넣기: 이미지가 있으면 텍스트 붙여넣기는 취소하고 이미지로 삽입.</summary>
    private void OnEditorPasting(object sender, DataObjectPastingEventArgs e)
    {
        // Without an active room, nothing can be uploaded, so the normal paste runs.
        if (_currentRoomId == null) return;

        var d = e.DataObject;
        // 화면 캡처 이미지는 PNG/Bitmap/DIB 중 일부 형식만 있을 수 있다
        bool hasBitmap = d.GetDataPresent("PNG") || d.GetDataPresent(DataFormats.Bitmap) || d.GetDataPresent(DataFormats.Dib);
        bool hasFiles = HasImageFiles(d);
        if (!hasBitmap && !hasFiles) return;        // 이미지가 없으면 기본 붙여넣기

        // Cancelling stops the RichTextBox's own paste, so the image does not land as local
        // content or a file path.
        e.CancelCommand();

        // When both are present, files are used instead of bitmap data.
        if (hasFiles)
        {
            // 붙여넣기 처리 중 재진입을 피하려 디스패처로 넘긴다.
            var files = ((string[])d.GetData(DataFormats.FileDrop))
                .Where(IsImageFile).ToArray();
            // Background priority runs the upload after the paste command has fully unwound.
            Dispatcher.BeginInvoke(new Func<System.Threading.Tasks.Task>(() => InsertImagesFromFilesAsync(files)),
                System.Windows.Threading.DispatcherPriority.Background);
        }
        else
        {
            // PasteClipboardImage reads from the Clipboard itself, not from this event's data
            // object.
            Dispatcher.BeginInvoke(new Action(PasteClipboardImage),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>이미지 파일을 드래그 중이면 복사 효과를 표시한다.</summary>
    private void Editor_PreviewDragOver(object sender, DragEventArgs e)
    {
        // Only image file drags show the copy effect. Other drags keep the editor's default
        // behavior.
        if (HasImageFiles(e.Data))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    /// <summary>이미지 파일을 드롭하면 드롭된 위치(마우스 좌표)에 캐럿을 옮기고 거기에 삽입한다.</summary>
    private void Editor_PreviewDrop(object sender, DragEventArgs e)
    {
        if (!HasImageFiles(e.Data)) return;

        e.Handled = true;   // 기본 드롭 동작 차단

        // snapToText gives the nearest text position. If none is found, the caret stays where it
        // is.
        var pos = Editor.GetPositionFromPoint(e.GetPosition(Editor), snapToText: true);
        if (pos != null) Editor.CaretPosition = pos;

        var files = ((string[])e.Data.GetData(DataFormats.FileDrop))
            .Where(IsImageFile).ToArray();
        // Not awaited, so the drop handler returns while uploads continue.
        InsertImagesFromFilesAsync(files);
    }

    private async System.Threading.Tasks.Task InsertImagesFromFilesAsync(string[] files)
    {
        // Files are awaited one at a time. Each insert puts its image below the caret paragraph
        // and moves the caret past it, so images appear in list order.
        foreach (var f in files)
            await InsertImageFromPathAsync(f, Path.GetFileName(f), MimeOf(f), deleteAfter: false);
    }

    /// <summary>로컬 이미지 파일 하나를 업로드해 문서에 삽입한다.</summary>
    private async System.Threading.Tasks.Task InsertImageFromPathAsync(string path, string fileName, string mime, bool deleteAfter)
    {
        // The room id is captured before any await, so the upload and attachment message target
        // the room active when the insert began.
        if (_currentRoomId == null) return;
        var roomId = _currentRoomId;

        // Size and length are read before the upload, because the finally below may delete a
        // temporary file. If decoding fails, the fallback is 320 wide with automatic height.
        double width;
        double height;                 // NaN = 자동(비율 유지)
        try { (width, height) = ComputeDisplaySize(path); }
        catch { width = 320; height = double.NaN; }
        long fileSize = 0;
        // The file size stays 0 if the file cannot be read.
        try { fileSize = new FileInfo(path).Length; } catch { }

        SaveStatus.Text = "이미지 업로드 중...";
        SaveStatus.Opacity = 1;

        string url;
        try
        {
            // A storage quota error gets its own message. Both failure texts stay visible and
            // nothing is inserted.
            url = await Services.R2UploadService.UploadAsync(path, roomId, mime);
        }
        catch (Services.StorageQuotaExceededException)
        {
            SaveStatus.Text = "저장 공간 부족 — 업로드 실패";
            return;
        }
        catch
        {
            SaveStatus.Text = "이미지 업로드 실패";
            return;
        }
        finally
        {
            // The temporary file is deleted whether the upload succeeded or failed.
            if (deleteAfter) { try { File.Delete(path); } catch { } }
        }

        // 업로드한 이미지를 채팅방의 첨부 메시지로도 남긴다.
        try
        {
            // Without a key, no attachment message is posted. Any failure here is ignored and the
            // image is still inserted, so the image can exist in the note without a matching
            // message.
            var key = ((App)Application.Current).KeyStore.GetKey();
            if (key != null)
            {
                // DeleteImageAttachmentsAsync later finds this message by the URL stored inside
                // it.
                var info = Models.AttachmentInfo.Format(url, fileName, mime, fileSize, string.Empty);
                var content = Services.CryptoService.Encrypt(key, info);
                await ((App)Application.Current).Supabase.AddMemoAsync(roomId, content, false, true, fileSize);
            }
        }
        catch { }

        // The insert happens after the awaits, at wherever the caret is at that moment.
        InsertImageAtCaret(url, width, height);
    }

    /// <summary>에디터 폭에 맞춰 표시 크기를 줄인다. 작은 이미지는 확대하지 않음.</summary>
    private (double width, double height) ComputeDisplaySize(string path)
    {
        // OnLoad reads the image fully at this point. Zero pixel dimensions fall back to 320×240.
        var frame = BitmapFrame.Create(new Uri(path), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        double pw = frame.PixelWidth > 0 ? frame.PixelWidth : 320;
        double ph = frame.PixelHeight > 0 ? frame.PixelHeight : 240;
        // Example: an editor 700 wide gives 610. Narrow editors still allow 120.
        double maxWidth = Math.Max(120, Editor.ActualWidth - 90);
        // Only downscaled, keeping the aspect ratio. Example: 1600×1200 on a 700-wide editor gives
        // 610×457.5. A 200×100 image stays 200×100.
        double w = Math.Min(pw, maxWidth);
        double h = ph * (w / pw);
        return (w, h);
    }

    /// <summary>
    /// 캐럿 문단 뒤에 이미지 문단을 넣고, 그 다음에 빈 문단을 추가해 캐럿을 옮긴다.
    /// </summary>
    private void InsertImageAtCaret(string url, double width, double height)
    {
        // The image gets its own paragraph after the caret's paragraph rather than being placed
        // inside the text.
        var doc = Editor.Document;
        var iuc = CreateImageIUC(url, width, height);

        var imagePara = new Paragraph();
        imagePara.Inlines.Add(iuc);

        var caretPara = Editor.CaretPosition?.Paragraph;
        if (caretPara != null)
        {
            // InsertAfter on the document's top-level blocks places the image paragraph directly
            // after the caret paragraph.
            doc.Blocks.InsertAfter(caretPara, imagePara);
        }
        else
        {
            doc.Blocks.Add(imagePara);
        }

        var afterPara = new Paragraph();
        doc.Blocks.InsertAfter(imagePara, afterPara);

        // The empty paragraph after the image receives the caret, so typing continues below the
        // picture.
        Editor.CaretPosition = afterPara.ContentStart;
        Editor.Focus();
    }

    /// <summary>클립보드 이미지(화면 캡처 등)를 임시 PNG 파일로 저장한 뒤 파일 삽입과 같은 경로로 넣는다.</summary>
    private void PasteClipboardImage()
    {
        // Any exception in reading or converting the clipboard image ends the paste silently.
        try
        {
            BitmapSource? source = null;

            // PNG 형식이 있으면 우선 사용
            var dataObj = Clipboard.GetDataObject();
            // The "PNG" stream is tried before Clipboard.GetImage.
            if (dataObj != null && dataObj.GetDataPresent("PNG"))
            {
                using var ps = dataObj.GetData("PNG") as Stream;
                if (ps != null)
                    source = BitmapDecoder.Create(ps, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            }

            if (source == null && Clipboard.ContainsImage())
                source = Clipboard.GetImage();

            if (source == null) return;

            int pxW = source.PixelWidth;
            int pxH = source.PixelHeight;
            if (pxW <= 0 || pxH <= 0) return;

            // Bits are rounded up to whole bytes per row. Example: 100 px at 32 bpp gives 400
            // bytes, and at 24 bpp gives (2400+7)/8 = 300 bytes.
            int srcStride = (pxW * source.Format.BitsPerPixel + 7) / 8;
            var srcPixels = new byte[pxH * srcStride];
            source.CopyPixels(srcPixels, srcStride, 0);

            // The output is always four bytes per pixel.
            int dstStride = pxW * 4;
            byte[] dstPixels;
            // Bgr32 already has four bytes per pixel with the same stride, so its buffer is
            // reused. The unused fourth byte is set to 255 so the PNG is opaque.
            if (source.Format == PixelFormats.Bgr32)
            {
                // X 채널을 불투명 알파로 채운다
                dstPixels = srcPixels;
                for (int i = 3; i < dstPixels.Length; i += 4)
                    dstPixels[i] = 255;
            }
            else if (source.Format == PixelFormats.Bgra32)
            {
                // 알파가 0인데 색이 있는 픽셀은 알파가 누락된 것으로 보고 불투명하게 만든다.
                dstPixels = srcPixels;
                // Bgra32 bytes run B, G, R, A, so i−3 to i−1 are the color channels. Example:
                // (10,20,30,0) becomes (10,20,30,255), while (0,0,0,0) stays fully transparent.
                for (int i = 3; i < dstPixels.Length; i += 4)
                {
                    if (dstPixels[i] == 0 && (dstPixels[i - 1] | dstPixels[i - 2] | dstPixels[i - 3]) != 0)
                        dstPixels[i] = 255;
                }
            }
            else
            {
                // 그 밖의 형식은 BGRA32로 변환
                var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
                // Other formats are converted to Bgra32 into a new buffer with the 4-byte stride.
                dstPixels = new byte[pxH * dstStride];
                converted.CopyPixels(dstPixels, dstStride, 0);
            }

            // The bitmap is written at 96 DPI and frozen before encoding.
            var wb = new WriteableBitmap(pxW, pxH, 96, 96, PixelFormats.Bgra32, null);
            wb.WritePixels(new Int32Rect(0, 0, pxW, pxH), dstPixels, dstStride, 0);
            wb.Freeze();

            // Temporary files go in a subfolder of the system temp path, each with a unique name
            // from a Guid.
            var tempDir = Path.Combine(Path.GetTempPath(), "TalkRemind");
            Directory.CreateDirectory(tempDir);
            var file = Path.Combine(tempDir, $"npaste_{Guid.NewGuid():N}.png");

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(wb));
            using (var fs = File.Create(file))
                encoder.Save(fs);

            // 업로드가 끝나면 임시 파일 삭제.
            InsertImageFromPathAsync(file, "screenshot.png", "image/png", deleteAfter: true);
        }
        catch
        {
            // 클립보드 읽기 실패 — 무시
        }
    }

    /// <summary>Image + 선택 테두리 + 크기 조절 핸들을 담은 Grid를 InlineUIContainer로 만든다.</summary>
    private InlineUIContainer CreateImageIUC(string url, double width, double height)
    {
        // With NaN height, Uniform stretch and automatic height keep the aspect ratio. An explicit
        // height uses Fill to exactly width × height.
        var img = new Image
        {
            Stretch = double.IsNaN(height) ? Stretch.Uniform : Stretch.Fill,
            StretchDirection = StretchDirection.Both,
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        if (!double.IsNaN(height)) img.Height = height;

        // 캐시를 거쳐 이미지를 불러온다.
        Behaviors.CachedImage.SetSource(img, url);

        // 선택 테두리
        var outlineBrush = Application.Current.TryFindResource("PrimaryBrush") as Brush ?? Brushes.DodgerBlue;
        // Drawn 2 px outside the image edges. IsHitTestVisible false lets clicks pass through, and
        // SetImageSelected relies on that property to tell this Border apart from others.
        var outline = new Border
        {
            BorderBrush = outlineBrush,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(-2),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };

        // 오른쪽 아래 크기 조절 핸들.
        var thumb = new Thumb
        {
            Width = 14, Height = 14,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -7, -7),
            Cursor = Cursors.SizeNWSE,
            Background = outlineBrush,
            Focusable = false,
            IsHitTestVisible = false,      // 드래그는 에디터의 마우스 이벤트에서 직접 처리
            Visibility = Visibility.Collapsed,
            Template = BuildThumbTemplate(),
        };

        // The URL in Tag marks the Grid as an image for every document scan and is the URL written
        // into the serialized marker. The children are image, outline and handle, in that order.
        var grid = new Grid { Tag = url, HorizontalAlignment = HorizontalAlignment.Left };
        grid.Children.Add(img);
        grid.Children.Add(outline);
        grid.Children.Add(thumb);

        // Bottom baseline alignment sits the image on the text line.
        var iuc = new InlineUIContainer(grid) { BaselineAlignment = BaselineAlignment.Bottom };
        return iuc;
    }

    /// <summary>
    /// The handle template is built in code: a rounded Border with a white edge whose Background is
    /// bound to the Thumb's own Background, which is the outline brush.
    /// </summary>
    private static ControlTemplate BuildThumbTemplate()
    {
        var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(3));
        border.SetValue(System.Windows.Controls.Border.BorderBrushProperty, Brushes.White);
        border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1.5));
        border.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
            new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });

        return new ControlTemplate(typeof(Thumb)) { VisualTree = border };
    }

    /// <summary>이미지 선택 설정/해제 — 테두리와 크기 조절 핸들의 Visibility만 바꾼다.</summary>
    private void SelectImage(Grid? grid)
    {
        // Selecting the image that is already selected does nothing. Otherwise the old selection
        // is hidden first, and null just clears it.
        if (ReferenceEquals(_selectedImageGrid, grid)) return;

        if (_selectedImageGrid is not null)
            SetImageSelected(_selectedImageGrid, false);

        _selectedImageGrid = grid;

        if (grid is not null)
            SetImageSelected(grid, true);
    }

    private static void SetImageSelected(Grid grid, bool selected)
    {
        var v = selected ? Visibility.Visible : Visibility.Collapsed;
        foreach (var child in grid.Children)
        {
            // The outline is found by its IsHitTestVisible false setting. The Thumb's visibility
            // also gates TryGetThumbRect, so the resize handle responds only while its image is
            // selected.
            if (child is Border b && !b.IsHitTestVisible) b.Visibility = v;   // 선택 테두리
            else if (child is Thumb th) th.Visibility = v;
        }
    }

    /// <summary>현재 에디터 문서의 모든 이미지 URL.</summary>
    private HashSet<string> CollectImageUrls()
    {
        // Only top-level paragraphs are scanned. The set removes duplicates, so deleting one of
        // two copies of the same image does not count as a removal.
        var urls = new HashSet<string>();
        foreach (var block in Editor.Document.Blocks)
        {
            if (block is not Paragraph para) continue;
            foreach (var iuc in para.Inlines.OfType<InlineUIContainer>())
            {
                if (iuc.Child is Grid g && g.Tag is string url)
                    urls.Add(url);
            }
        }
        return urls;
    }

    /// <summary>노트에서 사라진 이미지를 찾아 첨부 메시지와 저장 파일을 지운다.</summary>
    private async void ReconcileImageDeletions()
    {
        if (_currentRoomId == null) return;
        var roomId = _currentRoomId;

        // Example: known {a, b} with current {b, c} gives removed {a}, and the baseline becomes
        // {b, c}.
        var current = CollectImageUrls();
        var removed = _knownImageUrls.Where(u => !current.Contains(u)).ToList();

        // The baseline is updated before the await, so a later save compares against the new set
        // even while deletions are still running.
        _knownImageUrls.Clear();
        foreach (var u in current) _knownImageUrls.Add(u);

        if (removed.Count == 0) return;

        await DeleteImageAttachmentsAsync(roomId, removed);
    }

    /// <summary>지워진 URL에 해당하는 채팅방 첨부 메시지와 R2 파일을 지운다.</summary>
    private async System.Threading.Tasks.Task DeleteImageAttachmentsAsync(
        string roomId, List<string> urls)
    {
        // Decryption is attempted on each message when a key exists. If it fails, the raw content
        // is parsed instead. Messages whose attachment URL is in the set are deleted one at a
        // time, and individual failures are ignored.
        var set = new HashSet<string>(urls);
        try
        {
            var rows = await ((App)Application.Current).Supabase.LoadMemoRowsAsync(roomId);
            var key = ((App)Application.Current).KeyStore.GetKey();
            foreach (var r in rows)
            {
                var content = r.Content;
                if (key != null)
                    try { content = Services.CryptoService.Decrypt(key, r.Content); } catch { }

                var att = Models.AttachmentInfo.TryParse(content);
                if (att != null && set.Contains(att.Url))
                {
                    try { await ((App)Application.Current).Supabase.DeleteMemoAsync(r.Id); } catch { }
                }
            }
        }
        catch { }

        // Storage deletes are started without awaiting. They run even when loading the messages
        // failed.
        foreach (var u in urls)
            _ = Services.R2UploadService.DeleteAsync(u);
    }

    #region 이미지 삭제/리사이즈

    /// <summary>
    /// Finds the container by reference. Only the first match is removed, because of the break.
    /// </summary>
    private void RemoveImageGrid(Grid grid)
    {
        foreach (var block in Editor.Document.Blocks.ToList())
        {
            if (block is not Paragraph para) continue;
            var iuc = para.Inlines.OfType<InlineUIContainer>().FirstOrDefault(i => i.Child == grid);
            if (iuc == null) continue;

            // A paragraph left empty is removed too, unless it is the document's only block.
            para.Inlines.Remove(iuc);

            // 이미지만 있던 문단은 비면 함께 지운다(마지막 문단은 남김).
            if (para.Inlines.Count == 0 && Editor.Document.Blocks.Count > 1)
                Editor.Document.Blocks.Remove(para);
            break;
        }

        // Clears the selection and schedules a save, since removing a control does not go through
        // user typing.
        SelectImage(null);
        if (!_loading) Editor_TextChanged(Editor, null!);       // 수정됨 → 저장 예약
    }

    /// <summary>크기 조절 핸들(Thumb)의 히트 영역(여유 포함).</summary>
    private bool TryGetThumbRect(Grid grid, out Rect rect)
    {
        // False when the grid has no Thumb, the handle is hidden, or the transform throws.
        rect = default;
        var thumb = grid.Children.OfType<Thumb>().FirstOrDefault();
        if (thumb is null || thumb.Visibility != Visibility.Visible) return false;
        try
        {
            var r = thumb.TransformToAncestor(Editor).TransformBounds(new Rect(thumb.RenderSize));
            // The 14×14 handle is widened by 7 px on each side into a 28×28 target.
            rect = new Rect(r.X - 7, r.Y - 7, r.Width + 14, r.Height + 14);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Ends a resize. Without an active resize, the release passes to the editor unchanged.
    /// </summary>
    private void Editor_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_resizeImg is null) return;

        _resizeImg = null;
        Editor.ReleaseMouseCapture();
        Editor.Cursor = null;
        // Restores the caret color hidden at drag start, using the TextBrush resource.
        Editor.SetResourceReference(TextBoxBase.CaretBrushProperty, "TextBrush");
        e.Handled = true;
        // The new Width and Height are written into the image marker, so the resize is saved like
        // an edit.
        if (!_loading) Editor_TextChanged(Editor, null!);       // 크기 변경됨 → 저장
    }

    #endregion

    #region 이미지 저장/복원 — 직렬화 스왑

    /// <summary>GetRtf()에서 이미지 InlineUIContainer를 텍스트 마커(⟦IMG|url|w|h⟧)로 치환하고, 되돌릴 목록을 돌려준다.</summary>
    private List<(Paragraph para, InlineUIContainer iuc, Run run)> ImageIUCToText()
    {
        // Builds the marker ⟦IMG|url|w|h⟧, which RestoreImagesFromText parses back.
        var found = new List<(Paragraph, InlineUIContainer, Run)>();
        foreach (var block in Editor.Document.Blocks.ToList())
        {
            if (block is not Paragraph para) continue;
            foreach (var iuc in para.Inlines.OfType<InlineUIContainer>()
                         .Where(i => i.Child is Grid { Tag: string }).ToList())
            {
                var grid = (Grid)iuc.Child;
                var img = grid.Children.OfType<Image>().FirstOrDefault();
                // A NaN (automatic) size is replaced by the rendered size. An image with automatic
                // height therefore gets an explicit height after a save and reload.
                double w = img == null ? 0 : (double.IsNaN(img.Width) ? img.ActualWidth : img.Width);
                double h = img == null ? 0 : (double.IsNaN(img.Height) ? img.ActualHeight : img.Height);
                // Sizes are rounded to whole numbers, and 0 means unknown. Example: 610.4×457.5
                // becomes 610|458, since midpoint rounding goes to the even value.
                int iw = w > 0 ? (int)Math.Round(w) : 0;
                int ih = h > 0 ? (int)Math.Round(h) : 0;
                var run = new Run($"⟦IMG|{(string)grid.Tag}|{iw}|{ih}⟧");
                para.Inlines.InsertBefore(iuc, run);
                para.Inlines.Remove(iuc);
                found.Add((para, iuc, run));
            }
        }
        return found;
    }

    /// <summary>텍스트 마커를 다시 Grid InlineUIContainer로 복원한다.</summary>
    private void RestoreImagesFromText()
    {
        // The URL group takes any characters except | and ⟧. The width is digits, and the height
        // is optional.
        var regex = new Regex(@"⟦IMG\|([^|⟧]+)\|(\d+)(?:\|(\d+))?⟧");
        foreach (var block in Editor.Document.Blocks.ToList())
        {
            if (block is not Paragraph para) continue;
            foreach (var inline in para.Inlines.ToList())
            {
                Run? run = inline as Run;
                // As in checkbox restoring, a Span holding a single Run is read through that Run.
                if (run == null && inline is Span sp && sp.Inlines.Count == 1 && sp.Inlines.FirstInline is Run r) run = r;
                if (run == null || string.IsNullOrEmpty(run.Text)) continue;

                var text = run.Text;
                // Example: "see ⟦IMG|u|300|200⟧ end" splits into the run "see ", a 300×200 image,
                // and the run " end".
                var matches = regex.Matches(text);
                if (matches.Count == 0) continue;

                int idx = 0;
                var newItems = new List<Inline>();
                foreach (Match m in matches)
                {
                    if (m.Index > idx)
                        newItems.Add(new Run(text.Substring(idx, m.Index - idx)));

                    var url = m.Groups[1].Value;
                    // If parsing fails, for example on overflow, w is 0, which leads to the
                    // fallback width.
                    int.TryParse(m.Groups[2].Value, out var w);
                    // The fallback is the editor width minus 90, kept between 120 and 320.
                    double width = w > 0 ? w : Math.Min(320, Math.Max(120, Editor.ActualWidth - 90));
                    double height;                  // 높이가 없으면 NaN(자동).
                    // A height that is missing or 0 becomes NaN, so the image sizes automatically
                    // and keeps its aspect ratio.
                    height = (m.Groups[3].Success && int.TryParse(m.Groups[3].Value, out var h) && h > 0) ? h : double.NaN;

                    newItems.Add(CreateImageIUC(url, width, height));
                    idx = m.Index + m.Length;
                }

                // Text after the last marker is kept as its own run.
                if (idx < text.Length)
                    newItems.Add(new Run(text.Substring(idx)));

                // All pieces are inserted before the original inline, then that inline is removed,
                // so the content stays in place.
                foreach (var ni in newItems)
                    para.Inlines.InsertBefore(inline, ni);
                para.Inlines.Remove(inline);
            }
        }
    }

    #endregion
}
