/*
 * Converts between a RichTextBox FlowDocument and a line-based tag markup, and runs inline editing
 * of memo messages in the thread view. SetDocumentFromMarkup and GetMarkupFromDocument are inverse
 * directions over the tags bold, r, g, b, y, code and sql, and GetInlineTag picks one tag per
 * inline. Edit state lives on each MemoMessage as IsEditing plus the EditIs* flags:
 * StartInlineEdit sets them by block kind, the save handlers read them, and CancelAnyEdit clears
 * them, with most paths then returning focus to InputBox. The file also covers the input box
 * resize grip, whose height is persisted through SettingsService, the animated room close, and
 * closing the input dropdowns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TalkRemind_WPF.Behaviors;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;
using Microsoft.Web.WebView2.Core;

namespace TalkRemind_WPF.Views
{
    public partial class MemoThreadView : UserControl
    {
        private void ResetDocumentToEmpty(RichTextBox rtb)
        {
            // _suppressSync is held true only while the blocks are cleared and the single empty
            // paragraph is placed and the caret moved, so these document edits all happen with the
            // flag set.
            _suppressSync = true;
            rtb.Document.Blocks.Clear();
            // Zero margin matches the paragraphs that SetDocumentFromMarkup builds.
            var para = new Paragraph { Margin = new Thickness(0) };
            rtb.Document.Blocks.Add(para);
            // The caret is put inside the new paragraph so the next typed text lands in it.
            rtb.CaretPosition = para.ContentStart;
            _suppressSync = false;
        }

        /// <summary>SolidColorBrush → テキストタグ名</summary>
        private static string BrushToColorTag(SolidColorBrush brush)
        {
            // Only exact opaque RGB matches map to a tag; a null brush or any other colour returns
            // null, which GetInlineTag turns into no tag.
            if (brush == null) return null;
            var c = brush.Color;
            if (c == Color.FromRgb(229,  53,  53)) return "r"; // Red
            if (c == Color.FromRgb( 34, 197,  94)) return "g"; // Green
            if (c == Color.FromRgb( 51, 153, 255)) return "b"; // Blue
            if (c == Color.FromRgb(234, 179,   8)) return "y"; // Yellow
            return null;
        }

        /// <summary>
        /// Each '\n'-separated line becomes one zero-margin Paragraph: text between regex matches
        /// becomes plain Runs, and each match becomes one Run whose text is group 2 and whose
        /// styling is chosen by the tag name in group 1.
        /// </summary>
        private void SetDocumentFromMarkup(RichTextBox rtb, string markup)
        {
            var doc = rtb.Document;
            doc.Blocks.Clear();
            // Null markup is treated as empty; Split always yields at least one element, so ""
            // gives one empty paragraph and "x\n" gives two, the second empty.
            foreach (var line in (markup ?? "").Split('\n'))
            {
                var para = new Paragraph { Margin = new Thickness(0) };
                int pos = 0;
                foreach (Match m in _markupTagRegex.Matches(line))
                {
                    // Text between the previous match end and this match is kept unstyled.
                    if (m.Index > pos)
                        para.Inlines.Add(new Run(line[pos..m.Index]));
                    var run = new Run(m.Groups[2].Value);
                    // A tag name not listed below still yields its text as a Run, just without
                    // styling.
                    switch (m.Groups[1].Value)
                    {
                        case "bold": run.FontWeight  = FontWeights.Bold; break;
                        case "r":    run.Foreground  = _brushRed;        break;
                        case "g":    run.Foreground  = _brushGreen;      break;
                        case "b":    run.Foreground  = _brushBlue;       break;
                        case "y":    run.Foreground  = _brushYellow;     break;
                        case "code": run.FontFamily  = _fontConsolas; run.Foreground = _brushCode; break;
                        case "sql":  run.FontFamily  = _fontConsolas; run.Foreground = _brushSql;  break;
                    }
                    para.Inlines.Add(run);
                    // Advance past the whole match; e.g. a match at index 3 of length 10 moves pos
                    // to 13, so the next plain slice starts there.
                    pos = m.Index + m.Length;
                }
                if (pos < line.Length)
                    para.Inlines.Add(new Run(line[pos..]));
                // An empty line still gets an empty Run so the paragraph has an inline to hold the
                // caret.
                if (para.Inlines.Count == 0)
                    para.Inlines.Add(new Run(""));
                doc.Blocks.Add(para);
            }
            if (!doc.Blocks.Any()) doc.Blocks.Add(new Paragraph(new Run("")) { Margin = new Thickness(0) });
        }

        /// <summary>
        /// Paragraphs are joined with '\n', so n blocks give n-1 separators and
        /// SetDocumentFromMarkup's Split restores n lines; non-Paragraph blocks still add their
        /// separator but no text.
        /// </summary>
        private static string GetMarkupFromDocument(RichTextBox rtb)
        {
            var sb = new System.Text.StringBuilder();
            bool first = true;
            foreach (var block in rtb.Document.Blocks)
            {
                if (!first) sb.Append('\n');
                first = false;
                if (block is Paragraph para)
                    foreach (var inline in para.Inlines)
                        AppendInline(sb, inline);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Runs are wrapped in at most one tag, Spans wrap their recursively serialized children
        /// (so tags can nest), and a LineBreak emits '\n', which becomes a new paragraph when the
        /// markup is loaded again; other inline types are dropped.
        /// </summary>
        private static void AppendInline(System.Text.StringBuilder sb, Inline inline)
        {
            if (inline is Run r)
            {
                // Empty runs are skipped entirely, so no empty tag pairs are emitted.
                if (string.IsNullOrEmpty(r.Text)) return;
                // A Foreground that is not a SolidColorBrush is passed as null, which means no
                // colour tag.
                string tag = GetInlineTag(r.FontFamily, r.FontWeight, r.Foreground as SolidColorBrush);
                if (tag.Length > 0) sb.Append($"<{tag}>");
                sb.Append(r.Text);
                if (tag.Length > 0) sb.Append($"</{tag}>");
            }
            else if (inline is Span sp)
            {
                string tag = GetInlineTag(sp.FontFamily, sp.FontWeight, sp.Foreground as SolidColorBrush);
                if (tag.Length > 0) sb.Append($"<{tag}>");
                foreach (var child in sp.Inlines) AppendInline(sb, child);
                if (tag.Length > 0) sb.Append($"</{tag}>");
            }
            else if (inline is LineBreak) sb.Append('\n');
        }

        /// <summary>
        /// One tag wins in this order: Consolas with the code colour, Consolas with the sql colour,
        /// bold, then a colour tag, else "". So a bold red run serializes as bold only. The
        /// properties read are the effective inherited values, so a Run inside a bold Span also
        /// reports bold.
        /// </summary>
        private static string GetInlineTag(FontFamily ff, FontWeight fw, SolidColorBrush fg)
        {
            // Consolas with any other foreground falls through to the bold and colour checks.
            if (ff?.Source == "Consolas")
            {
                if (fg?.Color == _brushCode.Color) return "code";
                if (fg?.Color == _brushSql.Color)  return "sql";
            }
            if (fw == FontWeights.Bold) return "bold";
            return BrushToColorTag(fg) ?? "";
        }

        // ── 入力欄 下端リサイズグリップ ──
        // 上方向ドラッグ＝高さ増。最小値とユーザー高さの保存も行う
        private void InputResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Without a view model the floor is computed for a 14pt font.
            double fs    = Vm?.BubbleFontSize ?? 14;
            // Floor tracks font size: 14 gives 14*1.45+8 = 28.3, raised to 30; 20 gives 37.
            double floor = Math.Max(30, fs * 1.45 + 8);
            // With no local MinHeight (0), dragging starts from the floor.
            double current = InputBox.MinHeight > 0 ? InputBox.MinHeight : floor;
            // VerticalChange is subtracted, so dragging upward (negative change) grows the box:
            // current 40 with change -10 gives 50, clamped between the floor and 180.
            double next = Math.Clamp(current - e.VerticalChange, floor, 180);
            // Within half a pixel of the floor counts as the floor: the local value is cleared so
            // the XAML value applies again, and 0 is saved to mean no stored height.
            if (Math.Abs(next - floor) < 0.5)
            {
                // フロア相当なら XAML 値へ戻す
                InputBox.ClearValue(System.Windows.FrameworkElement.MinHeightProperty);
                SettingsService.SaveChatInputMinHeight(0);
                return;
            }
            InputBox.MinHeight = next;
            SettingsService.SaveChatInputMinHeight(next);
        }

        /// <summary>保存済みの入力欄高さを復元する（無ければ XAML 既定）</summary>
        private void RestoreInputBoxMinHeight()
        {
            double fs    = Vm?.BubbleFontSize ?? 14;
            double floor = Math.Max(30, fs * 1.45 + 8);
            double saved = SettingsService.LoadChatInputMinHeight();
            // A stored value of 0 or less means no custom height, so the XAML value is used.
            if (saved <= 0) { InputBox.ClearValue(System.Windows.FrameworkElement.MinHeightProperty); return; }
            // Clamping against the current font's floor raises a height saved under a smaller font
            // size.
            InputBox.MinHeight = Math.Clamp(saved, floor, 180);
        }

        private async void CheckBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is MemoMessage msg)
            {
                // Check toggling is ignored while any message is being edited.
                if (Vm.MemoMessages.Any(x => x.IsEditing)) return;
                await Vm.ToggleCheckCommand.ExecuteAsync(msg.Id);
                // パネル終了処理
                if (_currentActionPanel != null) { HideActionPanel(_currentActionPanel); _currentActionPanel = null; }
            }
        }
        
        private void EditBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is MemoMessage msg)
            {
                // StartInlineEdit first cancels any other edit in progress.
                StartInlineEdit(msg);
                // パネル終了処理
                if (_currentActionPanel != null) { HideActionPanel(_currentActionPanel); _currentActionPanel = null; }
            }
        }

        // ── タイマーブロック インライン編集ハンドラ（直接入力・フィールド間移動） ──

        private static List<TextBox> GetTimerFields(TextBox tb)
        {
            // Fields are the TextBox siblings in the same Panel, in child order; if the parent is
            // not a Panel the list is empty, IndexOf gives -1 and no navigation happens.
            var parent = tb.Parent as Panel;
            return parent == null ? new List<TextBox>() : parent.Children.OfType<TextBox>().ToList();
        }

        private void InlineTimerField_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox tb) return;
            // Moves on only once the field is full (length reaches MaxLength); the last field
            // keeps focus.
            if (tb.Text.Length < tb.MaxLength) return;
            var fields = GetTimerFields(tb);
            int idx = fields.IndexOf(tb);
            if (idx >= 0 && idx < fields.Count - 1) fields[idx + 1].Focus();
        }

        private void InlineTimerBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only reacts when the box becomes visible, not when it is hidden.
            if (!(bool)e.NewValue) return;
            if (sender is not TextBox tb) return;
            // Deferred to Background priority so focus is set after the newly shown fields are
            // laid out.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var fields = GetTimerFields(tb);
                // With more than one field, focus goes to the second one (index 1) rather than
                // this box; otherwise this box.
                var target = fields.Count > 1 ? fields[1] : tb;
                target.Focus();
                target.SelectAll();
            }), DispatcherPriority.Background);
        }

        private async void InlineTimerBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (sender is not TextBox tb) return;
            if (tb.DataContext is not MemoMessage m) return;

            // Escape leaves the edit without saving anything.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                m.IsEditing = false;
                m.EditIsTimerBlock = false;
                e.Handled = true;
                InputBox.Focus();
                return;
            }
            // Only a plain Enter saves; Enter with modifiers falls through to the arrow checks,
            // which ignore it.
            if (e.Key == System.Windows.Input.Key.Enter
                && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
            {
                e.Handled = true;
                await SaveInlineTimerAsync(m);
                return;
            }

            var fields = GetTimerFields(tb);
            int idx = fields.IndexOf(tb);
            // Left at caret 0 with no selection jumps to the previous field and selects it; Right
            // at the text end does the same toward the next field.
            if (e.Key == System.Windows.Input.Key.Left && tb.CaretIndex == 0
                && tb.SelectionLength == 0 && idx > 0)
            {
                e.Handled = true;
                fields[idx - 1].Focus();
                fields[idx - 1].SelectAll();
            }
            else if (e.Key == System.Windows.Input.Key.Right && tb.CaretIndex == tb.Text.Length
                     && tb.SelectionLength == 0 && idx < fields.Count - 1)
            {
                e.Handled = true;
                fields[idx + 1].Focus();
                fields[idx + 1].SelectAll();
            }
        }

        /// <summary>タイマーブロックの編集を保存する共通処理（0秒ならタグ編集として扱う）。</summary>
        private async Task SaveInlineTimerAsync(MemoMessage m)
        {
            // A failed parse leaves 0, so blank or non-numeric fields count as zero.
            int.TryParse(m.EditTimerH, out int h);
            int.TryParse(m.EditTimerM, out int mi);
            int.TryParse(m.EditTimerS, out int s);
            // TimeSpan normalizes overflowing parts: 0 h, 90 m, 0 s becomes 1:30:00.
            var newDur = new TimeSpan(h, mi, s);

            // A zero duration keeps the existing content and saves only the tags.
            if (newDur.TotalSeconds > 0)
            {
                string newContent = TimerBlockParser.Format(newDur);
                await SaveInlineEditChangesAsync(m, newContent);
            }
            else
            {
                await SaveInlineEditTagsAsync(m);
            }
            // The edit flags are cleared and focus returned whichever save path ran.
            m.IsEditing = false;
            m.EditIsTimerBlock = false;
            InputBox.Focus();
        }

        private async void InlineTimerSave_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is MemoMessage m)
                await SaveInlineTimerAsync(m);
        }

        private async void InlineEditSaveBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            var m = FindEditingMessage(fe);
            if (m == null) return;
            if (m.EditIsTimerBlock)
            {
                await SaveInlineTimerAsync(m);
            }
            else if (m.EditIsTodoBlock)
            {
                await SaveInlineTodoAsync(m);
            }
            else if (m.EditIsTableBlock)
            {
                await SaveInlineEditTagsAsync(m);
                m.IsEditing = false;
                m.EditIsTableBlock = false;
                InputBox.Focus();
            }
            else if (m.EditIsCodeBlock)
            {
                // The rich code editor's text is used only if that editor is bound to this
                // message; otherwise EditContent is saved.
                string body = (_editingCodeRich?.DataContext == m) ? GetRichPlainText(_editingCodeRich) : m.EditContent;
                // The dropdown language label is lowercased before formatting.
                string newContent = CodeBlockParser.Format(m.EditLanguage.ToLowerInvariant(), body);
                await SaveInlineEditChangesAsync(m, newContent);
                m.IsEditing = false;
                InputBox.Focus();
            }
            else
            {
                await SaveInlineEditChangesAsync(m, m.EditContent);
                m.IsEditing = false;
                InputBox.Focus();
            }
        }

        private void InlineTimerCancel_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is MemoMessage m)
            {
                m.IsEditing = false;
                m.EditIsTimerBlock = false;
            }
            InputBox.Focus();
        }

        // ── 編集キャンセル共通 ────────────────────────────────

        /// <summary>編集状態をキャンセル。フォーカスを入力欄に戻す（ルーム切替直前等は refocus:false）</summary>
        private void CancelAnyEdit(bool refocus = true)
        {
            // With no room view model or no message in edit, nothing happens, including no
            // refocus.
            var vm = DataContext as IRoomVm;
            if (vm == null) return;
            // Only the first editing message is cleared; EditIsCodeBlock and EditIsTodoBlock are
            // left as they are, and each branch of StartInlineEdit that begins an edit sets all
            // four flags again.
            var msg = vm.MemoMessages.FirstOrDefault(m => m.IsEditing);
            if (msg == null) return;
            msg.IsEditing = false;
            msg.EditIsTableBlock = false;
            msg.EditIsTimerBlock = false;
            // 入力欄の候補もまとめて閉じる
            if (_hashTagDropdownOpen || HashTagDropdownPopup.IsOpen) CloseHashTagDropdown();
            if (refocus) InputBox.Focus();
        }

        // ── ルーム閉じる（右スライド＋フェード）──────────────

        /// <summary>ルームを右スライド＋フェードで閉じてからワークスペースへ戻る</summary>
        public void CloseRoomAnimated()
        {
            // _closingRoom blocks re-entry during the 130 ms animation, and nothing runs without
            // an open room.
            if (_closingRoom || Vm.SelectedThreadRoom == null) return;
            // Edits are cancelled without refocus because the view is leaving.
            CancelAnyEdit(refocus: false);
            _closingRoom = true;
            var slide = new TranslateTransform();
            RenderTransform = slide;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var dur  = TimeSpan.FromMilliseconds(130);
            // Fade runs 1 to 0 and slide 0 to 12 px right over the same duration, so only the
            // fade's Completed is used.
            var fade  = new DoubleAnimation(1, 0, dur) { EasingFunction = ease };
            var shift = new DoubleAnimation(0, 12, dur) { EasingFunction = ease };
            // After the close command runs, both animations are removed so the local Opacity = 1
            // and cleared RenderTransform take effect, leaving the view reset for the next open.
            fade.Completed += (_, _) =>
            {
                Vm.CloseThreadRoomCommand.Execute(null);
                BeginAnimation(OpacityProperty, null);
                slide.BeginAnimation(TranslateTransform.XProperty, null);
                Opacity = 1;
                RenderTransform = null;
                _closingRoom = false;
            };
            BeginAnimation(OpacityProperty, fade);
            slide.BeginAnimation(TranslateTransform.XProperty, shift);
        }

        private void CloseRoomMenu_Click(object sender, RoutedEventArgs e) => CloseRoomAnimated();

        /// <summary>入力欄の候補（/ コマンド・#ハッシュタグ・スニペット）が開いているか</summary>
        private bool AnyInlineDropdownOpen =>
            _slashCmdIdx >= 0 || _hashTagDropdownOpen
            || HashTagDropdownPopup.IsOpen || HashTagPopup.IsOpen || SnippetPopup.IsOpen;

        /// <summary>入力欄の候補を一括で閉じる</summary>
        private void CloseAllInlineDropdowns()
        {
            // Only the slash popup and the hashtag dropdown are closed here.
            if (_slashCmdIdx >= 0)               CloseSlashPopup();
            if (_hashTagDropdownOpen
                || HashTagDropdownPopup.IsOpen)  CloseHashTagDropdown();
        }

        /// <summary>Esc 用：入力欄の候補が開いていれば閉じる（閉じたら true。ルームは閉じない）</summary>
        public bool TryCloseInlineDropdown()
        {
            // Checks the same two dropdowns that CloseAllInlineDropdowns closes, not HashTagPopup
            // or SnippetPopup.
            if (_slashCmdIdx < 0 && !_hashTagDropdownOpen && !HashTagDropdownPopup.IsOpen) return false;
            CloseAllInlineDropdowns();
            return true;
        }

        private void StartInlineEdit(MemoMessage m)
        {
            // Any other edit is cancelled before this message's tags are prepared.
            CancelAnyEdit(refocus: false);
            PrepareEditTags(m);

            if (m.IsTableBlock)
            {
                m.EditIsTableBlock = true;
                m.EditIsTimerBlock = false;
                m.EditIsCodeBlock  = false;
                m.EditIsTodoBlock  = false;
                m.IsEditing = true;
                // Scrolling is deferred so the list has applied the edit layout first.
                Dispatcher.BeginInvoke(new Action(() => MemoList?.ScrollIntoView(m)),
                    System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            if (m.IsTimerBlock)
            {
                // 編集用にタイマーの時間を h/m/s へ展開
                var parsed = TimerBlockParser.TryParse(m.Content);
                // Unparseable timer content starts no edit, though the previous edit is already
                // cancelled and tags prepared.
                if (!parsed.IsTimer) return;
                var dur = parsed.Duration;
                // Hours come from TotalHours so durations over a day stay in the hour field:
                // 26:05:00 gives "26", "05", "00".
                m.EditTimerH = ((int)dur.TotalHours).ToString("00");
                m.EditTimerM = dur.Minutes.ToString("00");
                m.EditTimerS = dur.Seconds.ToString("00");
                m.EditIsTimerBlock = true;
                m.EditIsTableBlock = false;
                m.EditIsCodeBlock  = false;
                m.EditIsTodoBlock  = false;
                m.IsEditing = true;
                Dispatcher.BeginInvoke(new Action(() => MemoList?.ScrollIntoView(m)),
                    System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            if (m.IsTodoBlock)
            {
                // Todo ブロック → GUI（タイトル＋チェックボックス付き項目）へ展開。
                var parsed = TodoBlockParser.TryParse(m.Content);
                m.EditTodoTitle = parsed.Title;
                m.EditTodoItems.Clear();
                foreach (var it in parsed.Items)
                    m.EditTodoItems.Add(new TodoEditItem { Text = it.Text, Done = it.Done });
                if (m.EditTodoItems.Count == 0) m.EditTodoItems.Add(new TodoEditItem());
                m.EditIsTodoBlock = true;
                m.EditIsTableBlock = false;
                m.EditIsTimerBlock = false;
                m.EditIsCodeBlock  = false;
            }
            else if (m.IsCodeBlock)
            {
                var parsed = CodeBlockParser.TryParse(m.Content);
                // A trailing newline is appended to the editable body, as for plain text below.
                m.EditContent = parsed.Body + "\n";
                // The language is shown as a dropdown label; saving lowercases it again.
                m.EditLanguage = CodeBlockParser.DropdownLabel(parsed.Language);
                m.EditIsCodeBlock = true;
                m.EditIsTableBlock = false;
                m.EditIsTodoBlock = false;
                m.EditIsTimerBlock = false;
            }
            else
            {
                m.EditContent = m.Content + "\n";
                m.EditLanguage = "Code";
                m.EditIsCodeBlock = false;
                m.EditIsTableBlock = false;
                m.EditIsTodoBlock = false;
                m.EditIsTimerBlock = false;
            }
            m.IsEditing = true;
            Dispatcher.BeginInvoke(new Action(() => MemoList?.ScrollIntoView(m)),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        // 診断ログ（貼付の検証用）。%TEMP%\tellator_paste.log に追記する
        private static void PasteDbg(string msg)
        {
            // Appends one timestamped line to a log file in the temp directory; any failure is
            // swallowed so logging never interrupts pasting.
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "tellator_paste.log"),
                    $"[{DateTime.Now:HH:mm:ss.fff}] {msg}{Environment.NewLine}"); }
            catch { }
        }
    }
}
