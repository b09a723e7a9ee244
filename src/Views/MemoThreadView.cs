/*
 * Runs the memo input area's formatting toolbar, code-mode switching, snippet popup and hashtag
 * popups. Bold and color buttons read and apply properties on the selection of the active format
 * target, which falls back to InputBox. The _preserveFormatState flag keeps button toggles made on
 * an empty document with a collapsed caret from being overwritten by the next state refresh. Code
 * mode hides the rich input and shows a plain code input, moving text between the two. SetCodeMode
 * writes fenced text to the view model's NewMemoText with _suppressSync raised, and
 * ApplyNewMemoTextToUI maps view-model text back to whichever input fits it. Popups fade with
 * opacity animations, and the hashtag dropdown keeps a filter, a selected index and the typed
 * token length so activation can remove the token.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views;

public partial class MemoThreadView
{
    // ── 포맷 버튼 상태 업데이트 ──────────────────────────────────────────────

    private void UpdateFormatButtonState()
    {
        // Code mode disables the format buttons, so there is no rich selection to reflect.
        if (_codeMode) return;

        var rtb = _activeFormatTarget ?? InputBox;
        // Preserved state only makes sense while the document has no text, so typing anything
        // hands control back to the real selection.
        if (_preserveFormatState && !IsDocumentEmptyText(rtb))
            _preserveFormatState = false;
        // With a collapsed caret in an empty document there is no formatted run to read, and
        // reading one would undo the user's toggles.
        if (_preserveFormatState && rtb.Selection.IsEmpty)
            return;

        if (!rtb.Selection.IsEmpty)
            _preserveFormatState = false;

        // 볼드
        var weight = rtb.Selection.GetPropertyValue(TextElement.FontWeightProperty);
        // A selection with mixed weights yields a non-FontWeight value, so the button shows
        // unchecked.
        BoldBtn.IsChecked = weight is FontWeight fw && fw == FontWeights.Bold;

        // 색상
        var fg = rtb.Selection.GetPropertyValue(TextElement.ForegroundProperty);
        // Anything that is not a SolidColorBrush, such as a mixed selection, counts as no tag and
        // checks the default button.
        string? curTag = fg is System.Windows.Media.SolidColorBrush scb ? BrushToColorTag(scb) : null;
        // At most one color button ends checked; a tag outside r/g/b/y leaves all five unchecked.
        ColorDefaultBtn.IsChecked = curTag == null;
        ColorRedBtn.IsChecked    = curTag == "r";
        ColorGreenBtn.IsChecked  = curTag == "g";
        ColorBlueBtn.IsChecked   = curTag == "b";
        ColorYellowBtn.IsChecked = curTag == "y";
    }

    private void BoldFormatBtn_Click(object sender, RoutedEventArgs e)
    {
        var rtb = _activeFormatTarget ?? InputBox;
        // Raised around Focus and ApplyPropertyValue, then lowered before the buttons are set
        // directly below.
        _suppressFormatStateUpdate = true;
        rtb.Focus();

        // On an empty document the caret is moved to the last insertion position, so the typing
        // format applies where text will appear.
        bool wasEmptyDocument = rtb.Selection.IsEmpty && IsDocumentEmptyText(rtb);
        if (wasEmptyDocument)
        {
            var insertionPosition = rtb.Document.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
            if (insertionPosition != null)
                rtb.CaretPosition = insertionPosition;
        }

        bool sel = rtb.Selection.IsEmpty;
        // An empty document has no text to inspect, so the current state comes from the button
        // itself. A mixed selection reads as not bold, so the click makes all of it bold.
        bool isBold = wasEmptyDocument
            ? BoldBtn.IsChecked == true
            : rtb.Selection.GetPropertyValue(TextElement.FontWeightProperty) is FontWeight fw && fw == FontWeights.Bold;

        rtb.Selection.ApplyPropertyValue(TextElement.FontWeightProperty,
            isBold ? FontWeights.Normal : FontWeights.Bold);
        _suppressFormatStateUpdate = false;
        // A collapsed selection only changes the format for upcoming typing, so the button is set
        // by hand and preserved. A real selection is re-read instead.
        if (sel)
        {
            _preserveFormatState = true;
            BoldBtn.IsChecked = !isBold;
        }
        else UpdateFormatButtonState();
    }

    private void ColorDefaultBtn_Click(object sender, RoutedEventArgs e) => ApplyColor(null);
    private void ColorRedBtn_Click(object sender, RoutedEventArgs e)     => ApplyColor("r");
    private void ColorGreenBtn_Click(object sender, RoutedEventArgs e)   => ApplyColor("g");
    private void ColorBlueBtn_Click(object sender, RoutedEventArgs e)    => ApplyColor("b");
    private void ColorYellowBtn_Click(object sender, RoutedEventArgs e)  => ApplyColor("y");

    /// <summary>
    /// Same flow as BoldFormatBtn_Click: focus, caret placement on an empty document, reading the
    /// current state, applying it, then updating the buttons.
    /// </summary>
    private void ApplyColor(string? tag)
    {
        var rtb = _activeFormatTarget ?? InputBox;
        _suppressFormatStateUpdate = true;
        rtb.Focus();

        bool wasEmptyDocument = rtb.Selection.IsEmpty && IsDocumentEmptyText(rtb);
        if (wasEmptyDocument)
        {
            var insertionPosition = rtb.Document.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
            if (insertionPosition != null)
                rtb.CaretPosition = insertionPosition;
        }

        bool sel = rtb.Selection.IsEmpty;
        // On an empty document the current color comes from the checked button; otherwise it comes
        // from the selection's brush.
        string? curTag = wasEmptyDocument
            ? (ColorRedBtn.IsChecked == true ? "r" :
               ColorGreenBtn.IsChecked == true ? "g" :
               ColorBlueBtn.IsChecked == true ? "b" :
               ColorYellowBtn.IsChecked == true ? "y" : null)
            : (rtb.Selection.GetPropertyValue(TextElement.ForegroundProperty) is System.Windows.Media.SolidColorBrush scb
                ? BrushToColorTag(scb)
                : null);
        // Clicking the active color toggles it off. With curTag "r", tag "r" gives null (default),
        // while tag "g" gives "g"; a null tag always means default.
        string? newTag = tag == null ? null : (curTag == tag ? null : tag);

        // The default color is looked up in the application's resources; FindResource throws if
        // "TextBrush" is missing.
        var brush = newTag switch
        {
            "r" => _brushRed,
            "g" => _brushGreen,
            "b" => _brushBlue,
            "y" => _brushYellow,
            _   => (System.Windows.Media.Brush)Application.Current.FindResource("TextBrush")
        };
        rtb.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
        _suppressFormatStateUpdate = false;
        if (sel)
        {
            _preserveFormatState = true;
            ColorDefaultBtn.IsChecked = newTag == null;
            ColorRedBtn.IsChecked    = newTag == "r";
            ColorGreenBtn.IsChecked  = newTag == "g";
            ColorBlueBtn.IsChecked   = newTag == "b";
            ColorYellowBtn.IsChecked = newTag == "y";
        }
        else UpdateFormatButtonState();
    }

    // Replace-all path: parse fenced ``` blocks so code mode stays in sync with the text.
    private void ApplyNewMemoTextToUI(string newText)
    {
        // Empty text clears the input without changing the mode, so code mode stays on with an
        // empty code box and placeholder.
        if (string.IsNullOrEmpty(newText))
        {
            ClearAllSelectedTags();
            if (_codeMode)
            {
                SetCodeInputText("", raiseEvents: false);
                CodeInputPlaceholder.Visibility = Visibility.Visible;
            }
            else
            {
                SetDocumentFromMarkup(InputBox, "");
                // The caret goes to the document start, which is also its end once the document is
                // empty.
                var pos = InputBox.Document.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
                if (pos != null) InputBox.CaretPosition = pos;
            }
            return;
        }
        // Non-empty text is parsed for a fenced block. applyToVm is false on both branches because
        // the text came from the view model.
        var parsed = Behaviors.CodeBlockParser.TryParse(newText);
        if (parsed.IsCode)
        {
            _codeLanguage = parsed.Language;
            SetCodeMode(on: true, applyToVm: false);
            SetCodeInputText(parsed.Body, raiseEvents: true);
            MoveCodeInputCaretToEnd();
            // A fence with an empty body still enters code mode but shows the placeholder.
            CodeInputPlaceholder.Visibility =
                string.IsNullOrEmpty(parsed.Body) ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            SetCodeMode(on: false, applyToVm: false);
            SetDocumentFromMarkup(InputBox, newText);
            FocusInputBoxAtEnd();
        }
    }

    private void FocusInputBoxAtEnd()
    {
        InputBox.Focus();
        // content 끝으로 캐럿 이동
        var pos = InputBox.Document.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
        if (pos != null) InputBox.CaretPosition = pos;
    }

    public void FocusInput() => InputBox.Focus();

    // ── mdcode 언어 선택 ──────────────────────────────────────────────────────

    private void CodeLanguageBtn_Click(object sender, RoutedEventArgs e)
    {
        RefreshLanguageMenuChecks();
        CodeLanguagePopup.IsOpen = true;
    }

    private void CodeLanguageItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // Only these three button names map to a language; any other sender picks "code".
        string lang = btn.Name switch
        {
            "LangItemSql"  => "sql",
            "LangItemJson" => "json",
            "LangItemXml"  => "xml",
            _              => "code"
        };

        CodeLanguagePopup.IsOpen = false;

        // Picking the active language again leaves code mode. With keepLanguage false, the
        // language also resets to "code".
        if (_codeMode && lang == _codeLanguage)
        {
            // Toggling the active type off switches back to normal text
            SetCodeMode(on: false, applyToVm: true);
            InputBox.Focus();
            return;
        }

        _codeLanguage = lang;
        UpdateCodeLanguageLabel();
        // Turning code mode on also pushes the fenced text to the view model inside SetCodeMode.
        if (!_codeMode)
        {
            SetCodeMode(on: true, applyToVm: true);
            CodeInputBox.Focus();
        }
        else if (DataContext is IRoomVm vm)
        {
            var body = GetCodeInputText();
            // The flag brackets only this write, so a sync that the property change triggers does
            // not echo back into the inputs.
            _suppressSync = true;
            vm.NewMemoText = string.IsNullOrEmpty(body)
                ? ""
                : Behaviors.CodeBlockParser.Format(_codeLanguage, body);
            _suppressSync = false;
            SetCodeInputText(body, raiseEvents: true);
            MoveCodeInputCaretToEnd();
        }
    }

    /// <summary>keepLanguage: 코드 모드를 끌 때 고른 언어를 그대로 둔다(아니면 기본 "code"로).
    /// moveFocus: 켠 뒤 코드 입력, 끈 뒤 일반 입력으로 포커스를 옮긴다.</summary>
    private void SetCodeMode(bool on, bool applyToVm = true, bool keepLanguage = false, bool moveFocus = false)
    {
        // The language reset runs even when the mode is already off.
        if (!on && !keepLanguage) _codeLanguage = "code";
        // Focus is queued on the dispatcher, so it runs after this method has finished its
        // visibility changes.
        if (moveFocus) Dispatcher.BeginInvoke(() => (on ? CodeInputBox : (UIElement)InputBox).Focus(),
            System.Windows.Threading.DispatcherPriority.Input);
        // With no mode change, only the label is refreshed and no text moves between the inputs.
        if (_codeMode == on) { UpdateCodeLanguageLabel(); return; }
        AnchorMemoScrollToBottomEdge();
        _codeMode = on;
        if (on)
        {
            // Codes are mutually exclusive with sheets, todos and timers.
            if (_sheetMode) SetSheetMode(false);
            if (_todoMode)  SetTodoMode(false);
            if (_timerMode) SetTimerMode(false);

            InputBox.Visibility = Visibility.Collapsed;
            InputPlaceholder.Visibility = Visibility.Collapsed;
            CodeInputContainer.Visibility = Visibility.Visible;
            SetFormatButtonsEnabled(false);
            CodeLanguageBtn.Tag = "active";

            // 코드 입력이 비어 있으면 일반 입력에 적힌 텍스트를 코드 입력으로 옮김
            if (string.IsNullOrEmpty(GetCodeInputText()))
            {
                string plain = new TextRange(
                    InputBox.Document.ContentStart, InputBox.Document.ContentEnd).Text.TrimEnd();
                if (!string.IsNullOrEmpty(plain))
                {
                    SetCodeInputText(plain, raiseEvents: true);
                    MoveCodeInputCaretToEnd();
                    InputBox.Document.Blocks.Clear();
                }
            }

            // The view model receives the fenced body, or "" when the body is empty.
            if (applyToVm && DataContext is IRoomVm vm)
            {
                var body = GetCodeInputText();
                _suppressSync = true;
                vm.NewMemoText = string.IsNullOrEmpty(body)
                    ? ""
                    : Behaviors.CodeBlockParser.Format(_codeLanguage, body);
                _suppressSync = false;
            }
            CodeInputPlaceholder.Visibility =
                string.IsNullOrEmpty(GetCodeInputText()) ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            CodeInputContainer.Visibility = Visibility.Collapsed;
            InputBox.Visibility = Visibility.Visible;
            SetFormatButtonsEnabled(true);
            CodeLanguageBtn.ClearValue(FrameworkElement.TagProperty); // revert to default template

            // Code is turned back into rich text only when applyToVm is set. Otherwise InputBox
            // keeps whatever it held, and the code input is still cleared below.
            if (applyToVm && DataContext is IRoomVm vm)
            {
                _suppressSync = true;
                string code = GetCodeInputText();
                if (!string.IsNullOrEmpty(code))
                {
                    // Rebuild the rich-text view from the plain code text so plain code is visible
                    InputBox.Document.Blocks.Clear();
                    var para = new Paragraph { Margin = new Thickness(0) };
                    // Each '\n' line becomes a Run, with a LineBreak between lines and a trailing
                    // '\r' removed. For example, "a\r\nb" becomes Run "a", LineBreak, Run "b".
                    var lines = code.Split('\n');
                    for (int i = 0; i < lines.Length; i++)
                    {
                        // Runs are added even for empty lines, so only the first line comes
                        // without a preceding break.
                        if (para.Inlines.Count > 0)
                            para.Inlines.Add(new LineBreak());
                        para.Inlines.Add(new Run(lines[i].TrimEnd('\r')));
                    }
                    InputBox.Document.Blocks.Add(para);
                }
                // The markup is read after the rebuild, so the view model gets the code as plain
                // text.
                vm.NewMemoText = GetMarkupFromDocument(InputBox);
                _suppressSync = false;
            }
            SetCodeInputText("", raiseEvents: false);
        }
        UpdateCodeLanguageLabel();
        UpdateOuterSelectedTagsVisibility();
    }

    // ── 스니펫 팝업 ───────────────────────────────────────────────────────────

    private void SnippetBtn_Click(object sender, RoutedEventArgs e)
    {
        if (SnippetPopup.IsOpen) { CloseSnippetPopupAnimated(); return; }
        OpenSnippetPopupAnimated();
    }

    public void OpenSnippetPopup()
    {
        // Reopens when the popup is closed or while a close fade is still running.
        if (!SnippetPopup.IsOpen || _snippetPopupClosing)
            OpenSnippetPopupAnimated();
    }

    private void OpenSnippetPopupAnimated()
    {
        // Clearing the flag makes a pending fade-out's Completed handler skip closing the popup.
        _snippetPopupClosing = false;
        SnippetPopupPanel.ResetToList();
        UpdateSnippetPopupMinHeight(SnippetPopupPanel.CurrentPopupMinHeight);
        if (SnippetPopup.PlacementTarget == null)
            SnippetPopup.PlacementTarget = Window.GetWindow(this);
        // Shifted by 24 so it does not cover the tag popup. The offsets are only ever added to, so
        // repeated opens keep moving it further.
        if (HashTagPopup.IsOpen)
        {
            SnippetPopup.HorizontalOffset += 24;
            SnippetPopup.VerticalOffset += 24;
        }
        // Passing null removes the running animation; otherwise it would keep overriding the local
        // Opacity of 0.
        SnippetPopupBorder.BeginAnimation(UIElement.OpacityProperty, null);
        SnippetPopupBorder.Opacity = 0;
        SnippetPopup.IsOpen = true;
        SnippetBtn.Tag = "active";
        SnippetPopupBorder.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    private void CloseSnippetPopupAnimated()
    {
        if (!SnippetPopup.IsOpen || _snippetPopupClosing) return;
        _snippetPopupClosing = true;
        SnippetBtn.Tag = null;
        // The fade starts from the current opacity, so closing during a fade-in does not jump.
        var fadeOut = new DoubleAnimation(SnippetPopupBorder.Opacity, 0, TimeSpan.FromMilliseconds(100));
        fadeOut.Completed += (_, _) =>
        {
            // A reopen clears the flag, which leaves the popup open.
            if (!_snippetPopupClosing) return;   // reopened in the meantime
            _snippetPopupClosing = false;
            SnippetPopup.IsOpen = false;
        };
        SnippetPopupBorder.BeginAnimation(UIElement.OpacityProperty, fadeOut);
    }

    private void UpdateSnippetPopupMinHeight(double minHeight)
    {
        SnippetPopupBorder.MinHeight = minHeight;
        // The height is raised to the new minimum but never lowered.
        if (SnippetPopupBorder.Height < minHeight)
            SnippetPopupBorder.Height = minHeight;
    }

    private void SnippetResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // Width is kept between MinWidth and 720 and height between MinHeight and 800. The popup
        // offset moves by half the actual change; for example, width 400 dragged by 50 becomes 450
        // and the offset moves by 25.
        double w = Math.Clamp(SnippetPopupBorder.Width + e.HorizontalChange,
                              SnippetPopupBorder.MinWidth, 720);
        double h = Math.Clamp(SnippetPopupBorder.Height + e.VerticalChange,
                              SnippetPopupBorder.MinHeight, 800);
        SnippetPopup.HorizontalOffset += (w - SnippetPopupBorder.Width) / 2.0;
        SnippetPopup.VerticalOffset += (h - SnippetPopupBorder.Height) / 2.0;
        SnippetPopupBorder.Width = w;
        SnippetPopupBorder.Height = h;
    }

    /// <summary>
    /// Setting Text on a zero-length range at the caret inserts plain text there. The caret then
    /// moves past the insertion, and the target is always InputBox.
    /// </summary>
    private void InsertSnippetIntoInput(string content)
    {
        InputBox.Focus();
        var range = new TextRange(InputBox.CaretPosition, InputBox.CaretPosition) { Text = content };
        InputBox.CaretPosition = range.End;
    }

    // ── 슬래시 스니펫 ─────────────────────────────────────────────────────────

    private void RebuildSlashSnippetButtons()
    {
        SlashSnippetHost.Children.Clear();
        _slashSnippetButtons.Clear();
        _slashSnippetItems.Clear();
        // The button list and the item list are filled in step, so a button's index is also its
        // item's index.
        foreach (var s in Services.SnippetService.Items)
        {
            var btn = BuildSnippetMenuButton(s);
            btn.Click += SlashCommandItem_Click;
            _slashSnippetButtons.Add(btn);
            _slashSnippetItems.Add(s);
            SlashSnippetHost.Children.Add(btn);
        }
        // An open slash popup would hold stale buttons, so it is closed; _slashCmdIdx >= 0 is the
        // test for open.
        if (_slashCmdIdx >= 0) CloseSlashPopup();
    }

    private Button BuildSnippetMenuButton(Services.SnippetItem s)
    {
        var shortcutTb = new TextBlock { Text = s.DisplayShortcut, FontWeight = FontWeights.SemiBold, MinWidth = 52 };
        var previewTb = new TextBlock
        {
            Text = s.Preview,
            Margin = new Thickness(8, 0, 0, 0),
            MaxWidth = 280,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // A resource reference, so the preview color follows theme changes.
        previewTb.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(shortcutTb);
        panel.Children.Add(previewTb);
        // FindResource throws if the "SlashMenuItem" style is missing.
        var btn = new Button { Style = (Style)FindResource("SlashMenuItem"), Content = panel };
        return btn;
    }

    /// <summary>
    /// Code mode and empty text never trigger. The commit pattern is tested before the inline one.
    /// The token length is the query plus two characters for a commit and plus one inline; query
    /// "work" gives 6 and 5. The last field marks a commit.
    /// </summary>
    internal static HashTagTriggerState GetHashTagTriggerState(string textBeforeCaret, bool codeMode)
    {
        if (codeMode || string.IsNullOrEmpty(textBeforeCaret))
            return new HashTagTriggerState(false, "", 0, false);

        var commitMatch = _hashTagCommitRegex.Match(textBeforeCaret);
        if (commitMatch.Success)
        {
            string committedQuery = commitMatch.Groups[1].Value;
            return new HashTagTriggerState(true, committedQuery, committedQuery.Length + 2, true);
        }

        var inlineMatch = _hashTagInlineRegex.Match(textBeforeCaret);
        if (!inlineMatch.Success)
            return new HashTagTriggerState(false, "", 0, false);

        string query = inlineMatch.Groups[1].Value;
        return new HashTagTriggerState(true, query, query.Length + 1, false);
    }

    // ── # 태그 팝업 ───────────────────────────────────────────────────────────

    private void HashBtn_Click(object sender, RoutedEventArgs e)
    {
        if (HashTagPopup.IsOpen) { CloseHashTagPopup(); return; }
        // An inline dropdown is closed before the full tag popup opens.
        if (_hashTagDropdownOpen) CloseHashTagDropdown();
        OpenHashTagPopup();
    }

    private void OpenHashTagPopup()
    {
        if (HashTagPopup.PlacementTarget == null)
            HashTagPopup.PlacementTarget = Window.GetWindow(this);
        TagPanelPanel.ResetToList();
        // Same 24-pixel shift as the snippet popup, also cumulative.
        if (SnippetPopup.IsOpen)
        {
            HashTagPopup.HorizontalOffset += 24;
            HashTagPopup.VerticalOffset += 24;
        }
        HashTagPopupBorder.BeginAnimation(UIElement.OpacityProperty, null);
        HashTagPopupBorder.Opacity = 0;
        HashTagPopup.IsOpen = true;
        HashBtn.Tag = "active";
        HashTagPopupBorder.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    /// <summary>
    /// Only this wrapper clears the button's active look; the core just fades the popup.
    /// </summary>
    private void CloseHashTagPopup()
    {
        HashBtn.Tag = null;
        CloseHashTagPopupCore();
    }

    private void CloseHashTagPopupCore()
    {
        if (!HashTagPopup.IsOpen) return;
        var fadeOut = new DoubleAnimation(HashTagPopupBorder.Opacity, 0, TimeSpan.FromMilliseconds(100));
        fadeOut.Completed += (_, _) => { HashTagPopup.IsOpen = false; };
        HashTagPopupBorder.BeginAnimation(UIElement.OpacityProperty, fadeOut);
    }

    private void FilterHashDropdown(string query)
    {
        // When not editing a message, the dropdown is anchored just above the input card. When
        // editing, the placement is left as set elsewhere.
        if (_editingTagMessage == null)
        {
            HashTagDropdownPopup.PlacementTarget = InputCard;
            HashTagDropdownPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            HashTagDropdownPopup.HorizontalOffset = 0;
            HashTagDropdownPopup.VerticalOffset = -3;
        }

        _hashTagDropdownOpen = true;
        _hashTagCurrentFilter = query;
        // The dropdown replaces the full popup, so the hash button loses its active look.
        HashBtn.Tag = null;
        RebuildHashTagButtons(query);
        if (!HashTagDropdownPopup.IsOpen)
        {
            HashTagDropdownBorder.Opacity = 0;
            HashTagDropdownPopup.IsOpen = true;
            HashTagDropdownBorder.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(100)));
        }

        SetHashTagDropdownSelection(GetDefaultHashTagDropdownSelectionIndex());
    }

    private void CloseHashTagDropdown()
    {
        // All state is reset before the open check, so it is cleared even when the popup is
        // already closed.
        _hashTagDropdownOpen = false;
        _editingTagMessage = null;
        _hashTagInlineEditBox = null;
        _hashTagCmdIdx = -1;
        _hashTagCurrentFilter = "";
        _hashTagActiveTokenLength = 0;
        foreach (Button btn in _hashTagDropdownBtns)
            btn.Tag = null;
        // Closing the popup is deferred to the fade's end, so it stays briefly visible but inert.
        if (!HashTagDropdownPopup.IsOpen) return;
        var fadeOut = new DoubleAnimation(HashTagDropdownBorder.Opacity, 0, TimeSpan.FromMilliseconds(80));
        fadeOut.Completed += (_, _) => { HashTagDropdownPopup.IsOpen = false; };
        HashTagDropdownBorder.BeginAnimation(UIElement.OpacityProperty, fadeOut);
    }

    private void SetHashTagDropdownSelection(int idx)
    {
        _hashTagCmdIdx = idx;
        for (int i = 0; i < _hashTagDropdownBtns.Count; i++)
            _hashTagDropdownBtns[i].Tag = i == idx ? "selected" : null;
    }

    /// <summary>
    /// The default is the first tag not yet selected, or 0 if all are; -1 when empty. Items [A
    /// selected, B, C] give 1.
    /// </summary>
    private int GetDefaultHashTagDropdownSelectionIndex()
    {
        if (_hashTagDropdownBtns.Count == 0) return -1;
        int firstUnselectedTagIndex = _hashTagDropdownItems.FindIndex(t => !IsHashTagSelected(t.Id));
        return firstUnselectedTagIndex >= 0 ? firstUnselectedTagIndex : 0;
    }

    /// <summary>
    /// The message-edit path toggles the tag, removes any typed token, saves, and only then closes
    /// the dropdown. The input path neither saves nor closes it.
    /// </summary>
    private async void ActivateHashTagDropdown(int idx)
    {
        if (idx < 0 || idx >= _hashTagDropdownItems.Count) return;
        var item = _hashTagDropdownItems[idx];
        if (_editingTagMessage != null)
        {
            ToggleEditingTag(_editingTagMessage, item);
            // The token is removed only when the dropdown was opened by typing, which is when its
            // length is nonzero.
            if (_hashTagActiveTokenLength > 0 && _hashTagInlineEditBox != null)
                RemoveHashTagTokenFromInlineEditBox(_hashTagInlineEditBox, _hashTagActiveTokenLength);
            await SaveInlineEditTagsAsync(_editingTagMessage);
            CloseHashTagDropdown();
        }
        else
        {
            ApplySelectedTag(item);
            if (_hashTagActiveTokenLength > 0)
                RemoveHashTagTokenFromInputBox(_hashTagActiveTokenLength);
            InputBox.Focus();
        }
    }

    private void HashTagDropdownItem_Click(object sender, RoutedEventArgs e)
    {
        // An unknown sender gives -1 and is ignored; the cast throws if the sender is not a
        // Button.
        int idx = _hashTagDropdownBtns.IndexOf((Button)sender);
        if (idx >= 0) ActivateHashTagDropdown(idx);
    }
}
