/*
 * Shared helpers for the memo thread view: window-level keys and clicks, a drawn IME caret during
 * composition, paste filtering, the code input box with syntax highlighting, hashtag token
 * removal, to-do item navigation and bubble menu actions. The RichTextBox is the only store of
 * code text. It is read out through GetRichPlainText and written back by rebuilding the whole
 * document in FillRich, with the _suppress flags raised so that TextChanged does not sync or
 * highlight again. Menu actions gather MemoMessage items and pass ids to the view model, asking
 * for confirmation before deletes. Clipboard and share work shows its progress as toasts.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TalkRemind_WPF.Behaviors;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views;

/// <summary>말풍선 동작, IME 캐럿, 붙여넣기, 코드 입력, 할 일 포커스 등 다른 조각들이 부르는 도우미.</summary>
public partial class MemoThreadView : UserControl
{
    // ── 창 레벨 키/클릭 ─────────────────────────────────────────────────────

    /// <summary>Esc: 선택 모드 해제. Delete: 선택 모드에서 선택한 메모 삭제 (입력칸에 포커스가 없을 때).</summary>
    private void Root_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Both keys act only in selection mode; outside it the event passes through untouched.
        if (DataContext is not ViewModels.IRoomVm vm || !vm.IsSelectionMode) return;
        if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
        {
            vm.IsSelectionMode = false;
            e.Handled = true;
        }
        else if (e.Key == Key.Delete && Keyboard.FocusedElement is not TextBoxBase
                 && (DateTime.Now - _lastContextMenuCloseTime).TotalMilliseconds >= 300)
        {
            // Delete gets here only when no text box has focus and at least 300 ms have passed
            // since _lastContextMenuCloseTime. An empty selection returns without marking the key
            // handled.
            var selected = vm.MemoMessages.Where(m => m.IsSelected).ToList();
            if (selected.Count == 0) return;
            e.Handled = true;
            DeleteMemos(selected);
        }
    }

    /// <summary>입력 카드 밖(팝업 안은 제외)을 누르면 입력창의 '/', '#', 스니펫 제안 목록을 닫는다.</summary>
    private void Root_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Walks from the clicked element to the root with HitWalkParent. Reaching InputCard means
        // the click was inside the card, so the lists stay open. Otherwise top ends as the root of
        // the tree the click came from.
        DependencyObject? top = null;
        for (var node = e.OriginalSource as DependencyObject; node != null; node = HitWalkParent(node))
        {
            if (node == InputCard) return;
            top = node;
        }
        // 팝업 안의 클릭은 자기 비주얼 트리(PopupRoot)에서 올라온다 — 목록 항목 클릭이므로 그대로 둔다.
        if (top is not Window) return;
        // Only clicks whose root is the Window close the lists. A _suggestIdx below 0 means no
        // snippet list is open.
        CloseAllInlineDropdowns();
        if (_suggestIdx >= 0) CloseSnippetSuggest();
    }

    // ── IME 조합 중 캐럿 ────────────────────────────────────────────────────

    private void ShowImeCaret(RichTextBox box)
    {
        // Switching to another box first removes the adorner from the old one, so at most one IME
        // caret exists.
        if (_imeCaretTarget != box) HideImeCaret();
        // The adorner is created only when the box has an adorner layer. Without a layer
        // _imeCaretAdorner stays null, and the scheduled update returns early.
        if (_imeCaretAdorner == null && AdornerLayer.GetAdornerLayer(box) is { } layer)
        {
            _imeCaretAdorner = new ImeCaretAdorner(box);
            _imeCaretTarget = box;
            layer.Add(_imeCaretAdorner);
        }
        ScheduleImeCaretUpdate();
    }

    private void HideImeCaret()
    {
        if (_imeCaretAdorner == null) return;
        // The layer is looked up through _imeCaretTarget, so the adorner is removed before both
        // fields are cleared together.
        _imeCaretAdorner.Stop();
        AdornerLayer.GetAdornerLayer(_imeCaretTarget)?.Remove(_imeCaretAdorner);
        _imeCaretAdorner = null;
        _imeCaretTarget = null;
    }

    /// <summary>조합 글자가 그려진 뒤 캐럿 위치를 다시 잰다.</summary>
    private void ScheduleImeCaretUpdate()
    {
        // Queued at Input priority so the measurement happens after the composed text is laid out.
        // The callback rechecks both fields because HideImeCaret may run before it.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (_imeCaretAdorner == null || _imeCaretTarget == null) return;
            _imeCaretAdorner.Update(_imeCaretTarget.CaretPosition.GetCharacterRect(LogicalDirection.Forward));
        });
    }

    private void RefreshImeCaretAfterFontSizeChange()
    {
        // When no IME caret is showing, there is nothing to move.
        if (_imeCaretAdorner != null) ScheduleImeCaretUpdate();
    }

    // ── 붙여넣기 ───────────────────────────────────────────────────────────

    /// <summary>
    /// 파일/이미지는 첨부 대기열로(이미지는 임시 PNG로 저장), 글은 서식 없이 평문으로 붙여넣는다.
    /// </summary>
    private void OnRichTextBoxPasting(object sender, DataObjectPastingEventArgs e)
    {
        var data = e.DataObject;
        // File drops are taken only outside special rooms. The paste is cancelled, and only paths
        // that still exist are queued.
        if (!IsSpecialRoom() && data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
        {
            e.CancelCommand();
            AddPendingFiles(files.Where(File.Exists));
            return;
        }
        // A bitmap is taken only when no Unicode text comes with it, so a clipboard that offers
        // both pastes as text.
        if (!IsSpecialRoom() && !data.GetDataPresent(DataFormats.UnicodeText)
            && data.GetData(DataFormats.Bitmap) is BitmapSource bmp)
        {
            e.CancelCommand();
            // The file name uses local time down to milliseconds, so two pastes in the same second
            // get different names. The file is left in the temp folder.
            var path = Path.Combine(Path.GetTempPath(), $"paste_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png");
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            // The using block closes the stream before the path is queued, so the PNG is fully
            // written by then.
            using (var fs = File.Create(path)) enc.Save(fs);
            AddPendingFiles(new[] { path });
            return;
        }
        // Everything else, including files and images pasted in special rooms, goes through the
        // plain-text path.
        PasteAsPlainText(e);
    }

    private void OnCodeInputBoxPasting(object sender, DataObjectPastingEventArgs e) => PasteAsPlainText(e);

    private static void PasteAsPlainText(DataObjectPastingEventArgs e)
    {
        // Replacing the DataObject with one that holds only Unicode text drops every rich format.
        // With no text at all, the paste is cancelled.
        if (e.DataObject.GetData(DataFormats.UnicodeText) is string text)
            e.DataObject = new DataObject(DataFormats.UnicodeText, text);
        else
            e.CancelCommand();
    }

    // ── 코드 입력 (RichTextBox + 구문 강조) ─────────────────────────────────

    private string GetCodeInputText() => GetRichPlainText(CodeInputBox);

    /// <summary>raiseEvents=false 면 TextChanged 의 VM 동기화·강조 예약을 건너뛴다.</summary>
    private void SetCodeInputText(string text, bool raiseEvents)
    {
        // The current flags are saved and restored in finally rather than forced to false. A call
        // made inside another suppressed section therefore leaves that section suppressed.
        bool prevHighlight = _suppressCodeHighlight, prevSync = _suppressSync;
        if (!raiseEvents) { _suppressCodeHighlight = true; _suppressSync = true; }
        try { FillRich(CodeInputBox, text, _codeLanguage); }
        finally { _suppressCodeHighlight = prevHighlight; _suppressSync = prevSync; }
    }

    private void MoveCodeInputCaretToEnd()
    {
        // Moves the caret to the document end and scrolls so it stays in view.
        CodeInputBox.CaretPosition = CodeInputBox.Document.ContentEnd;
        CodeInputBox.ScrollToEnd();
    }

    private void ApplyCodeHighlighting()
    {
        // Highlighting is suppressed while repainting because FillRich replaces the document,
        // which raises TextChanged.
        _suppressCodeHighlight = true;
        try { RehighlightRich(CodeInputBox, _codeLanguage); }
        finally { _suppressCodeHighlight = false; }
    }

    /// <summary>글은 그대로 두고 구문 강조만 다시 칠한다. 캐럿은 같은 글자 위치로 되돌린다.</summary>
    private void RehighlightRich(RichTextBox box, string language)
    {
        var text = GetRichPlainText(box);
        // The caret is saved as a character count from the start, with CRLF folded to one
        // character. For "ab" and "cd" in two paragraphs with the caret after c, the range text
        // "ab\r\nc" becomes "ab\nc", so the count is 4.
        int caret = new TextRange(box.Document.ContentStart, box.CaretPosition).Text.Replace("\r\n", "\n").Length;
        FillRich(box, text, language);
        var pos = box.Document.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
        // Moves one insertion position forward per counted character. If the new document is
        // shorter, the caret stops at the last position reached.
        for (int i = 0; i < caret && pos != null; i++)
        {
            var next = pos.GetNextInsertionPosition(LogicalDirection.Forward);
            if (next == null) break;
            pos = next;
        }
        if (pos != null) box.CaretPosition = pos;
    }

    private static void FillRich(RichTextBox box, string text, string language)
    {
        // The whole document becomes one zero-margin paragraph of highlighted inlines, so earlier
        // blocks and formatting are dropped and the caret is not kept. RehighlightRich restores
        // the caret afterwards.
        var para = new Paragraph { Margin = new Thickness(0) };
        para.Inlines.AddRange(CodeHighlighter.BuildInlines(text, language).ToList());
        box.Document.Blocks.Clear();
        box.Document.Blocks.Add(para);
    }

    /// <summary>
    /// Outside code mode the button shows a generic code label; in code mode it shows the chosen
    /// language.
    /// </summary>
    private void UpdateCodeLanguageLabel()
        => CodeLanguageBtn.Content = _codeMode ? CodeBlockParser.DropdownLabel(_codeLanguage) : "</>";

    private void RefreshLanguageMenuChecks()
    {
        // Tag "selected" marks the current language's menu item. With code mode off, every item is
        // cleared.
        foreach (var (btn, lang) in new[] { (LangItemCode, "code"), (LangItemSql, "sql"), (LangItemJson, "json"), (LangItemXml, "xml") })
            btn.Tag = _codeMode && _codeLanguage == lang ? "selected" : null;
    }

    private void SetFormatButtonsEnabled(bool enabled)
    {
        foreach (var b in new[] { BoldBtn, ColorDefaultBtn, ColorRedBtn, ColorGreenBtn, ColorBlueBtn, ColorYellowBtn })
            b.IsEnabled = enabled;
    }

    // ── RichTextBox 도우미 ─────────────────────────────────────────────────

    private static bool IsDocumentEmptyText(RichTextBox box)
        => new TextRange(box.Document.ContentStart, box.Document.ContentEnd).Text.TrimEnd('\r', '\n').Length == 0;

    /// <summary>선택을 지우고 캐럿 자리에서 문단을 나눈 뒤 캐럿을 새 문단 앞에 둔다 (Ctrl/Shift+Enter).</summary>
    private static void BreakParagraphWithCaretAnchor(RichTextBox box)
    {
        // Any selection is deleted first, so the break replaces it. InsertParagraphBreak returns
        // the position where the caret is placed.
        if (!box.Selection.IsEmpty) box.Selection.Text = "";
        box.CaretPosition = box.CaretPosition.InsertParagraphBreak();
        box.CaretPosition.Paragraph?.BringIntoView();
    }

    /// <summary>문서 글을 "\n" 줄바꿈으로 (마지막 문단 끝 줄바꿈은 뺀다).</summary>
    private static string GetRichPlainText(RichTextBox box)
        => GetRichPlainText(new TextRange(box.Document.ContentStart, box.Document.ContentEnd).Text);

    private static string GetRichPlainText(string rangeText)
    {
        // For two paragraphs "a" and "b", the range text "a\r\nb\r\n" becomes "a\nb". Only one
        // trailing newline is removed, so a trailing empty paragraph still leaves one: "a\r\n\r\n"
        // becomes "a\n".
        var t = rangeText.Replace("\r\n", "\n");
        return t.EndsWith('\n') ? t[..^1] : t;
    }

    // ── 해시태그 ───────────────────────────────────────────────────────────

    private static TagItem? FindExactHashTag(string query)
        => TagService.Items.FirstOrDefault(t => string.Equals(t.Name, query, StringComparison.OrdinalIgnoreCase));

    /// <summary>캐럿 앞에 입력된 '#토큰'(tokenLength 글자)을 지운다.</summary>
    private void RemoveHashTagTokenFromInputBox(int tokenLength)
    {
        var end = InputBox.CaretPosition;
        var start = end;
        // Steps back tokenLength insertion positions from the caret and stops early at the
        // document start. The span is then deleted and the caret set where it began. With the
        // caret after "#abc" and length 4, those four characters go.
        for (int i = 0; i < tokenLength; i++)
        {
            var prev = start.GetNextInsertionPosition(LogicalDirection.Backward);
            if (prev == null) break;
            start = prev;
        }
        new TextRange(start, end).Text = "";
        InputBox.CaretPosition = start;
    }

    private void RemoveHashTagTokenFromInlineEditBox(TextBox box, int tokenLength)
    {
        int caret = box.CaretIndex;
        // Clamped at 0, so a length longer than the text before the caret removes only back to the
        // start. With caret 5 and length 3, characters 2 to 4 are removed and the caret moves to
        // 2.
        int start = Math.Max(0, caret - tokenLength);
        box.Text = box.Text.Remove(start, caret - start);
        box.CaretIndex = start;
    }

    // ── '/' 명령 ───────────────────────────────────────────────────────────

    private void SlashCommandItem_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's position in SlashItems is the command index. A sender that is not
        // in the array does nothing.
        int idx = Array.IndexOf(SlashItems, sender as Button);
        if (idx >= 0) ActivateSlashCommand(idx);
    }

    // ── 편집/할 일 도우미 ───────────────────────────────────────────────────

    /// <summary>위로 올라가며 처음 만나는 메모(편집 중인 말풍선)의 MemoMessage.</summary>
    private static MemoMessage? FindEditingMessage(FrameworkElement fe)
    {
        // Climbs with HitWalkParent, starting at fe, and returns the first DataContext that is a
        // MemoMessage.
        for (DependencyObject? d = fe; d != null; d = HitWalkParent(d))
            if (d is FrameworkElement f && f.DataContext is MemoMessage m) return m;
        return null;
    }

    private bool IsSpecialRoom()
    {
        // True only for a selected room that is the browser room, the notepad room, a usable
        // coding-agent room or a usable AI chat room. Pasting files and images is refused there.
        var id = Vm?.SelectedThreadRoom?.Id;
        return id != null && (SettingsService.IsBrowserRoom(id) || SettingsService.IsCodingAgentRoomUsable(id)
                              || SettingsService.IsNotepadRoom(id) || SettingsService.IsAiChatRoomUsable(id));
    }

    /// <summary>목록의 index 번째 항목 입력칸에 포커스 (레이아웃이 끝난 뒤).</summary>
    private void FocusTodoItemBox(ItemsControl list, int index)
    {
        // Deferred to Loaded priority because a newly inserted item has no container yet.
        // UpdateLayout forces generation before the container and its first TextBox are looked up.
        // If either is missing, focus does not move.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            list.UpdateLayout();
            if (list.ItemContainerGenerator.ContainerFromIndex(index) is DependencyObject c
                && FindVisualChildren<TextBox>(c).FirstOrDefault() is { } tb)
            {
                tb.Focus();
                tb.CaretIndex = tb.Text.Length;
            }
        });
    }

    private static DependencyObject? FindTodoEditRoot(DependencyObject from)
    {
        for (DependencyObject? d = from; d != null; d = HitWalkParent(d))
            if (d is FrameworkElement { Name: "TodoEditRoot" }) return d;
        return null;
    }

    private static ItemsControl? FindDescendantItemsControl(DependencyObject? root)
        => FindVisualChildren<ItemsControl>(root).FirstOrDefault();

    private static ItemsControl? FindAncestorItemsControl(DependencyObject from)
    {
        // Starts at the parent, so an ItemsControl passed in is never returned as its own
        // ancestor.
        for (DependencyObject? d = HitWalkParent(from); d != null; d = HitWalkParent(d))
            if (d is ItemsControl ic) return ic;
        return null;
    }

    /// <summary>할 일 항목 칸: Enter 는 아래에 새 항목, Ctrl+S 는 보내기/저장.</summary>
    private async void TodoItemBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb || tb.DataContext is not TodoEditItem item) return;
        var list = FindAncestorItemsControl(tb);
        if (list?.ItemsSource is not ObservableCollection<TodoEditItem> coll) return;
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            // The new item goes right after the current one. With items A and B and the cursor in
            // A, it lands at index 1 between them and gets focus.
            int idx = coll.IndexOf(item) + 1;
            coll.Insert(idx, new TodoEditItem());
            FocusTodoItemBox(list, idx);
        }
        else if (IsTodoSaveKey(e))
        {
            e.Handled = true;
            // The bottom input list sends a new to-do. Any other list belongs to a bubble being
            // edited, and that message is saved.
            if (list == TodoInputItemsList) await SendTodoAsync();
            else if (FindEditingMessage(tb) is { } m) await SaveInlineTodoAsync(m);
        }
    }

    // ── 말풍선 메뉴 동작 ───────────────────────────────────────────────────

    private static bool IsCopyable(MemoMessage m) => m.Attachment == null && !m.IsTimerBlock;

    /// <summary>
    /// Tables copy as TSV rows and to-dos as formatted text. Everything else goes through the
    /// code-block clipboard conversion.
    /// </summary>
    private static string ToCopyText(MemoMessage m)
        => m.IsTableBlock ? TableBlockParser.ToTsv(TableBlockParser.TryParse(m.Content).Rows)
         : m.IsTodoBlock ? TodoBlockParser.ToFormattedText(m.Content)
         : CodeBlockParser.ToClipboardText(m.Content);

    /// <summary>선택 모드에서 선택된 메모를 눌렀으면 선택된 메모 전부(목록 순서), 아니면 그 메모 하나 — 복사할 수 있는 것만.</summary>
    private List<MemoMessage> CollectCopyableConsecutiveMessages(ItemsControl ic, MemoMessage? msg)
    {
        if (msg == null) return new List<MemoMessage>();
        // In selection mode, clicking a selected memo copies every selected memo in MemoMessages
        // order; otherwise only the clicked memo is copied. Attachments and timer blocks are
        // dropped in both cases, so the result may be empty.
        var source = Vm.IsSelectionMode && msg.IsSelected
            ? Vm.MemoMessages.Where(m => m.IsSelected)
            : new[] { msg };
        return source.Where(IsCopyable).ToList();
    }

    private void CopyMemosToClipboard(List<MemoMessage> msgs)
    {
        // Memos are joined with single newlines. The copy and its toast run later, at Background
        // priority.
        var text = string.Join("\n", msgs.Select(ToCopyText));
        Dispatcher.InvokeAsync(() => CopyTextWithToast(text), DispatcherPriority.Background);
    }

    private void CopyMemoToClipboard(MemoMessage msg) => CopyMemosToClipboard(new List<MemoMessage> { msg });

    private async void SetMemosChecked(List<MemoMessage> msgs, bool isChecked)
    {
        // Only memos whose state differs are sent. Selection mode is left before the bulk update
        // starts.
        var targets = msgs.Where(m => m.Checked != isChecked).ToList();
        Vm.IsSelectionMode = false;
        await Vm.BulkSetCheckedAsync(targets, isChecked);
    }

    private async void DeleteMemos(List<MemoMessage> msgs)
    {
        if (msgs.Count == 0) return;
        // Nothing changes unless the user confirms, and selection mode ends only after
        // confirmation.
        if (!ConfirmDialog.Show("선택 삭제", $"선택한 {msgs.Count}개의 메모를 삭제하시겠습니까?", "삭제", iconKey: "IconTrash2", danger: true)) return;
        Vm.IsSelectionMode = false;
        await Vm.BulkDeleteMemosAsync(msgs.Select(m => m.Id));
    }

    private async void DeleteMemo(MemoMessage msg)
    {
        if (!ConfirmDialog.Show("삭제 확인", "이 메모를 삭제하시겠습니까?", "삭제", iconKey: "IconTrash2", danger: true)) return;
        await Vm.DeleteMemoCommand.ExecuteAsync(msg.Id);
    }

    private void CopyImageToClipboard(string imageUrl)
    {
        Dispatcher.InvokeAsync(async () =>
        {
            ShowToast("복사 중...");
            try
            {
                // The download runs on a worker thread. Any failure in the download, decoding or
                // clipboard step shows a single failure toast.
                var bytes = await Task.Run(() => _downloadClient.GetByteArrayAsync(imageUrl));
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = new MemoryStream(bytes);
                // OnLoad decodes the image fully at EndInit, and Freeze makes the bitmap usable
                // outside the thread that created it.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                Clipboard.SetImage(bmp);
                ShowToast("복사되었습니다");
            }
            catch { ShowToast("복사 실패"); }
        }, DispatcherPriority.Background);
    }

    private void OpenLargeView(MemoMessage msg)
        => MessageViewerDialog.Show(msg.Content, Vm.BubbleFontSize, msg, Vm.EditMemoCommand);

    private void CopySharedUrl(MemoMessage msg)
    {
        if (!string.IsNullOrEmpty(msg.SharedUrl)) CopyTextWithToast(msg.SharedUrl);
    }

    /// <summary>첨부의 만료 시각이 붙은 공유 링크를 만든다 (R2UploadService.PresignAsync).</summary>
    private async void ShareAttachment(MemoMessage msg)
    {
        var url = msg.Attachment?.Url;
        // Returns when there is no URL, a link already exists, or a request is in flight.
        // IsSharing blocks a second request until the first ends, and finally clears it.
        if (string.IsNullOrEmpty(url) || msg.HasSharedUrl || msg.IsSharing) return;
        msg.IsSharing = true;
        try
        {
            var signed = await R2UploadService.PresignAsync(url);
            // A null result leaves SharedUrl unset. On success the link, its expiry read from the
            // URL and a saved copy keyed by the memo id are all stored.
            if (signed == null) { ShowToast("URL 생성 실패"); return; }
            msg.SharedUrl = signed;
            msg.SharedUrlExpiry = GetExpFromUrl(signed);
            SettingsService.SaveSignedFileUrl(msg.Id, signed);
        }
        catch { ShowToast("URL 생성 실패"); }
        finally { msg.IsSharing = false; }
    }

    private async void ToggleMemoChecked(MemoMessage msg) => await Vm.ToggleCheckCommand.ExecuteAsync(msg.Id);

    private void TogglePin(MemoMessage msg) => Vm.PinMemoCommand.Execute(msg.Id);

    private async void SplitMemo(MemoMessage msg) => await Vm.SplitMemoByLinesAsync(msg.Id);

    private void BeginEditMemo(MemoMessage msg) => StartInlineEdit(msg);
}
