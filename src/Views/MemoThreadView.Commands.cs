using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using TalkRemind_WPF.Behaviors;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views;

public partial class MemoThreadView
{
    /// <summary>
    /// SlashItems holds the snippet buttons first, then the command buttons. Snippets match on a
    /// case-insensitive prefix of their Shortcut. Commands match the lowered query as a prefix of
    /// SlashItemNames and appear only when the room's UseCodeBlock is on. An empty query is a
    /// prefix of everything, so it shows every eligible button.
    /// </summary>
    private void FilterSlashPopup(string query)
    {
        var q = query.ToLowerInvariant();
        var items = SlashItems;
        var snippetCount = _slashSnippetItems.Count;
        var codeEnabled = this.DataContext is IRoomVm r && r.UseCodeBlock;
        var anyVisible = false;
        for (var i = 0; i < items.Length; i++)
        {
            bool match;
            if (i < snippetCount)
            {
                match = _slashSnippetItems[i].Shortcut.StartsWith(q, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                // A command button's name index is offset by the number of snippets: with 2
                // snippets, button 5 reads SlashItemNames[3].
                var name = SlashItemNames[i - snippetCount];
                match = codeEnabled && name.StartsWith(q);
                // "sheet" can also be reached through any of its aliases, so a query that misses
                // the name itself can still show it.
                if (!match && codeEnabled && name == "sheet")
                    match = SheetAliases.Any(a => a.StartsWith(q, StringComparison.OrdinalIgnoreCase));
            }
            items[i].Visibility = match ? Visibility.Visible : Visibility.Collapsed;
            if (match) anyVisible = true;
        }

        // Nothing matched, so the popup closes rather than showing an empty list.
        if (!anyVisible)
        {
            CloseSlashPopup();
            return;
        }

        // Commands are split into a first group of four and a second group of the rest. With 2
        // snippets, buttons 2–5 form the first group and buttons from 6 on form the second. Each
        // separator appears only when there are visible buttons on both of its sides.
        var snippetVisible = items.Skip(0).Take(snippetCount).Any(b => b.Visibility == Visibility.Visible);
        var firstCmdGroupVisible = items.Skip(snippetCount).Take(4).Any(b => b.Visibility == Visibility.Visible);
        var secondCmdGroupVisible = items.Skip(snippetCount + 4).Any(b => b.Visibility == Visibility.Visible);
        SlashSeparator.Visibility = (firstCmdGroupVisible && secondCmdGroupVisible) ? Visibility.Visible : Visibility.Collapsed;
        SlashSnippetSeparator.Visibility = (snippetVisible && (firstCmdGroupVisible || secondCmdGroupVisible)) ? Visibility.Visible : Visibility.Collapsed;

        // A newly opened popup fades in and highlights its first visible button. An open popup
        // keeps its highlight unless that button has just been filtered out, or nothing was
        // highlighted.
        if (!SlashCommandPopup.IsOpen)
        {
            SlashPopupBorder.Opacity = 0;
            SlashCommandPopup.IsOpen = true;
            SlashPopupBorder.BeginAnimation(OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(100)));
            SetSlashSelection(FirstVisibleSlashIdx());
        }
        else if (_slashCmdIdx < 0 || items[_slashCmdIdx].Visibility != Visibility.Visible)
        {
            SetSlashSelection(FirstVisibleSlashIdx());
        }
    }

    /// <summary>
    /// Opens the popup with every button shown, including command buttons that the filter would
    /// hide when code blocks are off, and highlights the first one.
    /// </summary>
    private void ShowSlashPopup()
    {
        foreach (var btn in SlashItems)
            btn.Visibility = Visibility.Visible;
        SlashSnippetSeparator.Visibility = _slashSnippetButtons.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
        SlashPopupBorder.Opacity = 0;
        SlashCommandPopup.IsOpen = true;
        SlashPopupBorder.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(100)));
        SetSlashSelection(0);
    }

    /// <summary>
    /// Returns 0 when no button is visible. FilterSlashPopup closes the popup in that case before
    /// this result would matter.
    /// </summary>
    private int FirstVisibleSlashIdx()
    {
        var items = SlashItems;
        for (var i = 0; i < items.Length; i++)
            if (items[i].Visibility == Visibility.Visible) return i;
        return 0;
    }

    /// <summary>
    /// Wraps around the end of the list: with 5 buttons, the next after 4 is 0. If no other button
    /// is visible, the loop stops back at from and returns it unchanged.
    /// </summary>
    private int NextVisibleSlashIdx(int from)
    {
        var items = SlashItems;
        int next = (from + 1) % items.Length;
        while (next != from && items[next].Visibility != Visibility.Visible)
            next = (next + 1) % items.Length;
        return next;
    }

    private int PrevVisibleSlashIdx(int from)
    {
        var items = SlashItems;
        // Adding Length keeps the modulo non-negative, so from 0 with 5 buttons gives 4.
        int prev = (from - 1 + items.Length) % items.Length;
        while (prev != from && items[prev].Visibility != Visibility.Visible)
            prev = (prev - 1 + items.Length) % items.Length;
        return prev;
    }

    /// <summary>
    /// The selection and the button tags are cleared at once. The popup itself stays open until the
    /// 80 ms fade finishes. The fade starts from the current opacity, so closing during a fade-in
    /// does not jump.
    /// </summary>
    private void CloseSlashPopup()
    {
        _slashCmdIdx = -1;
        foreach (var btn in SlashItems)
            btn.Tag = null;
        var anim = new System.Windows.Media.Animation.DoubleAnimation(
            SlashPopupBorder.Opacity, 0, TimeSpan.FromMilliseconds(80));
        anim.Completed += (_, _) => SlashCommandPopup.IsOpen = false;
        SlashPopupBorder.BeginAnimation(OpacityProperty, anim);
    }

    /// <summary>
    /// Passing -1 or any index outside the list clears every tag.
    /// </summary>
    private void SetSlashSelection(int idx)
    {
        _slashCmdIdx = idx;
        var items = SlashItems;
        for (var i = 0; i < items.Length; i++)
            items[i].Tag = (i == idx) ? "selected" : null;
    }

    /// <summary>
    /// Indices below the snippet count are snippets. Higher indices map into SlashItemLangs after
    /// subtracting that count, so with 3 snippets, index 5 reads SlashItemLangs[2].
    /// </summary>
    private void ActivateSlashCommand(int idx)
    {
        if (idx < _slashSnippetItems.Count)
        {
            var s = _slashSnippetItems[idx];
            CloseSlashPopup();
            // The snippet's content replaces everything in the input, including the typed slash
            // query, and the caret is placed after it.
            InputBox.Document.Blocks.Clear();
            new TextRange(InputBox.Document.ContentStart, InputBox.Document.ContentEnd).Text = s.Content;
            InputBox.CaretPosition = InputBox.Document.ContentEnd;
            InputBox.Focus();
            return;
        }
        var lang = SlashItemLangs[idx - _slashSnippetItems.Count];
        // Each mode branch clears the input first, which removes the slash query text, before
        // closing the popup and switching mode.
        if (lang == "sheet")
        {
            InputBox.Document.Blocks.Clear();
            CloseSlashPopup();
            SetSheetMode(true);
            return;
        }
        if (lang == "todo")
        {
            InputBox.Document.Blocks.Clear();
            CloseSlashPopup();
            SetTodoMode(true);
            return;
        }
        if (lang == TimerLang)
        {
            InputBox.Document.Blocks.Clear();
            CloseSlashPopup();
            SetTimerMode(true);
            return;
        }
        InputBox.Document.Blocks.Clear();
        CloseSlashPopup();
        // Any other language value is a code block language. It is stored before SetCodeMode is
        // called with keepLanguage: true, so code mode opens with this language.
        _codeLanguage = lang;
        SetCodeMode(true, keepLanguage: true);
        CodeInputBox.Focus();
    }

    // ── Sheet mode ──────────────────────────────────────────────────────

    private void SetSheetMode(bool on)
    {
        // Returns early when the mode is unchanged, so the toggle and tag updates below never run
        // twice.
        if (_sheetMode == on) return;
        AnchorMemoScrollToBottomEdge();
        _sheetMode = on;
        if (on)
        {
            // The other modes' off branches make InputBox visible and focus it. They therefore run
            // before InputBox is collapsed here, or it would be left showing.
            if (_codeMode) SetCodeMode(false, keepLanguage: true);
            if (_todoMode) SetTodoMode(false);
            if (_timerMode) SetTimerMode(false);
            InputBox.Visibility = Visibility.Collapsed;
            InputPlaceholder.Visibility = Visibility.Collapsed;
            SheetInputContainer.Visibility = Visibility.Visible;
            // Rows are loaded only on the first entry, so a draft grid survives closing and
            // reopening sheet mode.
            if (!_sheetInitialized) { SheetInput.LoadRows(); _sheetInitialized = true; }
            // Focus is queued at Input priority so it runs after the container's visibility change
            // has been processed.
            Dispatcher.BeginInvoke(() => SheetInput.FocusFirstCell(), System.Windows.Threading.DispatcherPriority.Input);
        }
        else
        {
            SheetInputContainer.Visibility = Visibility.Collapsed;
            InputBox.Visibility = Visibility.Visible;
            // The placeholder's local value is cleared instead of being set to Visible, so
            // whatever its style or binding decides applies again.
            InputPlaceholder.ClearValue(UIElement.VisibilityProperty);
            InputBox.Focus();
        }

        SheetModeToggleBtn.IsChecked = on;
        UpdateOuterSelectedTagsVisibility();
    }

    private void SheetModeToggleBtn_Click(object sender, RoutedEventArgs e) => SetSheetMode(!_sheetMode);

    /// <summary>
    /// The grid's rows, sizes and highlights are captured before sheet mode closes and LoadRows
    /// reloads the grid. The dialog then opens with that captured draft. Cancelling the dialog
    /// returns null and sends nothing.
    /// </summary>
    private async void SheetPopupBtn_Click(object sender, RoutedEventArgs e)
    {
        var rows = SheetInput.GetRows();
        var cw = SheetInput.GetColWidths();
        var rh = SheetInput.GetRowHeights();
        var hr = SheetInput.HighlightRow;
        var hc = SheetInput.HighlightCol;
        SetSheetMode(false);
        SheetInput.LoadRows();

        if (_codeMode) SetCodeMode(false, keepLanguage: true);
        Vm.NewMemoText = "";

        var content = Views.TableEditorDialog.ShowNew(rows, cw, rh, hr, hc);
        if (content == null) return;
        await Vm.SendPlainMessageAsync(content, true);
    }

    private void SheetCloseBtn_Click(object sender, RoutedEventArgs e) => SetSheetMode(false);

    /// <summary>
    /// Each TryClose method tells the caller whether a mode was open and has now been closed.
    /// </summary>
    public bool TryCloseCodeMode()
    {
        if (!_codeMode) return false;
        SetCodeMode(false, keepLanguage: true);
        InputBox.Focus();
        return true;
    }

    public bool TryCloseSheetMode()
    {
        if (!_sheetMode) return false;
        SetSheetMode(false);
        return true;
    }

    private async void SheetSendBtn_Click(object sender, RoutedEventArgs e) => await SendSheetAsync();

    /// <summary>
    /// The grid is formatted, with column widths, row heights and highlights, before LoadRows
    /// reloads it, since the reload would replace the draft.
    /// </summary>
    private async Task SendSheetAsync()
    {
        if (!_sheetMode) return;
        var rows = SheetInput.GetRows();
        var cw = SheetInput.GetColWidths();
        var rh = SheetInput.GetRowHeights();
        var content = TableBlockParser.Format(rows, cw, rh, SheetInput.HighlightRow, SheetInput.HighlightCol);
        SetSheetMode(false);
        SheetInput.LoadRows();
        await Vm.SendPlainMessageAsync(content, true);
    }

    private void SheetResetBtn_Click(object sender, RoutedEventArgs e)
    {
        // Reloads the grid and puts focus back on its first cell, as happens when the mode is
        // entered.
        SheetInput.LoadRows();
        Dispatcher.BeginInvoke(() => SheetInput.FocusFirstCell(),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    // ── Inline sheet editing ───────────────────────────────────────────────

    private async void OpenTableEditorForEdit(MemoMessage m)
    {
        // Only messages whose content parses as a table open the editor. If the dialog is
        // cancelled, the message stays in edit mode unchanged.
        var parsed = TableBlockParser.TryParse(m.Content);
        if (!parsed.IsTable) return;
        var newContent = Views.TableEditorDialog.ShowEdit(parsed);
        if (newContent == null) return;
        await SaveInlineEditChangesAsync(m, newContent);
        m.IsEditing = false;
        m.EditIsTableBlock = false;
        InputBox.Focus();
    }

    private void InlineSheetEditBtn_Click(object sender, RoutedEventArgs e)
    {
        // Finds the message being edited from the clicked element. Nothing happens if none is
        // found.
        if (sender is FrameworkElement fe) if (FindEditingMessage(fe) is { } m) OpenTableEditorForEdit(m);
    }

    // ── Todo mode ──────────────────────────────────────────────────────────

    private void SetTodoMode(bool on)
    {
        if (_todoMode == on) return;
        AnchorMemoScrollToBottomEdge();
        _todoMode = on;
        if (on)
        {
            if (_codeMode) SetCodeMode(false, keepLanguage: true);
            if (_sheetMode) SetSheetMode(false);
            if (_timerMode) SetTimerMode(false);
            InputBox.Visibility = Visibility.Collapsed;
            InputPlaceholder.Visibility = Visibility.Collapsed;
            TodoInputContainer.Visibility = Visibility.Visible;
            // Guarantees at least one empty item row when the mode opens. Closing the mode keeps
            // the items, so an unsent draft reappears.
            if (_todoInputItems.Count == 0) _todoInputItems.Add(new TodoEditItem());
            // Focus returns bool, so it is wrapped in Func<bool> to pass as a delegate to
            // BeginInvoke.
            Dispatcher.BeginInvoke(new Func<bool>(() => TodoTitleInput.Focus()),
                System.Windows.Threading.DispatcherPriority.Input);
        }
        else
        {
            TodoInputContainer.Visibility = Visibility.Collapsed;
            InputBox.Visibility = Visibility.Visible;
            InputPlaceholder.ClearValue(UIElement.VisibilityProperty);
            InputBox.Focus();
        }

        TodoModeToggleBtn.IsChecked = on;
        UpdateOuterSelectedTagsVisibility();
    }

    private void TodoModeToggleBtn_Click(object sender, RoutedEventArgs e) => SetTodoMode(!_todoMode);
    private void TodoCloseBtn_Click(object sender, RoutedEventArgs e) => SetTodoMode(false);

    private void TodoResetBtn_Click(object sender, RoutedEventArgs e)
    {
        // Resets to a blank title and a single empty item.
        TodoTitleInput.Clear();
        _todoInputItems.Clear();
        _todoInputItems.Add(new TodoEditItem());
        Dispatcher.BeginInvoke(new Func<bool>(() => TodoTitleInput.Focus()),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    public bool TryCloseTodoMode()
    {
        if (!_todoMode) return false;
        SetTodoMode(false);
        return true;
    }

    private void SetTimerMode(bool on)
    {
        if (_timerMode == on) return;
        AnchorMemoScrollToBottomEdge();
        _timerMode = on;
        if (on)
        {
            if (_codeMode) SetCodeMode(false, keepLanguage: true);
            if (_sheetMode) SetSheetMode(false);
            if (_todoMode) SetTodoMode(false);
            InputBox.Visibility = Visibility.Collapsed;
            InputPlaceholder.Visibility = Visibility.Collapsed;
            TimerInputContainer.Visibility = Visibility.Visible;
            Dispatcher.BeginInvoke(new Func<bool>(() => TimerMinInput.Focus()),
                System.Windows.Threading.DispatcherPriority.Input);
        }
        else
        {
            // Clearing the edited message means the next start from this panel sends a new timer
            // instead of editing an old one. _timerMode is already false here, so resetting the
            // fields to "00" does not trigger the auto-advance in TimerField_TextChanged.
            _editingTimerMsg = null;
            TimerInputContainer.Visibility = Visibility.Collapsed;
            TimerHourInput.Text = TimerMinInput.Text = TimerSecInput.Text = "00";
            InputBox.Visibility = Visibility.Visible;
            InputPlaceholder.ClearValue(UIElement.VisibilityProperty);
            InputBox.Focus();
        }

        TimerModeToggleBtn.IsChecked = on;
    }

    private void OnTimerStateTick(TimeSpan remaining, TimeSpan total, bool isActive, bool isPaused)
    {
        if (isActive)
        {
            // The remaining time is rounded up to whole seconds, so 4.2 s shows as 5 s and 0
            // appears only at the very end.
            ActiveTimerText = TimerBlockParser.DisplayText(TimeSpan.FromSeconds(Math.Ceiling(remaining.TotalSeconds)));
            ActiveTimerTotal = total;
            // The ratio is the elapsed fraction: with a total of 60 s and 15 s remaining it is
            // 0.75. A zero total gives 1.0 instead of dividing by zero.
            ActiveTimerRatio = total.TotalSeconds > 0
                ? Math.Clamp(1.0 - remaining.TotalSeconds / total.TotalSeconds, 0.0, 1.0)
                : 1.0;
            ActiveTimerIsActive = true;
            ActiveTimerIsPaused = isPaused;
        }
        else if (total > TimeSpan.Zero)
        {
            ActiveTimerText = TimerBlockParser.DisplayText(total);
            ActiveTimerTotal = total;
            ActiveTimerRatio = 1.0;
            ActiveTimerIsActive = false;
            ActiveTimerIsPaused = false;
        }
        else
        {
            ActiveTimerText = string.Empty;
            ActiveTimerTotal = TimeSpan.Zero;
            ActiveTimerRatio = 0.0;
            ActiveTimerIsActive = false;
            ActiveTimerIsPaused = false;
        }
    }

    private void TimerModeToggleBtn_Click(object sender, RoutedEventArgs e) => SetTimerMode(!_timerMode);
    private void TimerCloseBtn_Click(object sender, RoutedEventArgs e) => SetTimerMode(false);

    public bool TryCloseTimerMode()
    {
        if (!_timerMode) return false;
        SetTimerMode(false);
        return true;
    }

    private void TimerStartBtn_Click(object sender, RoutedEventArgs e) => StartTimerFromInput();

    private async void StartTimerFromInput()
    {
        // A field that fails to parse counts as 0. TimeSpan normalises overflow, so 0:90:00
        // becomes 1:30:00. A zero duration returns and leaves the panel open.
        int.TryParse(TimerHourInput.Text, out var h);
        int.TryParse(TimerMinInput.Text, out var m);
        int.TryParse(TimerSecInput.Text, out var s);
        var duration = new TimeSpan(h, m, s);
        if (duration <= TimeSpan.Zero) return;

        // Captured before SetTimerMode(false), because that call clears _editingTimerMsg.
        var editMsg = _editingTimerMsg;
        SetTimerMode(false);
        // The background timer starts before the message is sent or edited. When an existing timer
        // message was being edited, its text is replaced with the new duration.
        TimerPopup.StartNewBackground(duration);

        var content = TimerBlockParser.Format(duration);
        if (editMsg != null)
            await Vm.EditMemoCommand.ExecuteAsync((editMsg.Id, content));
        else
            await Vm.SendPlainMessageAsync(content, false);
    }

    private void TimerBubblePlayBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        // The bubble's button carries the message content in Tag. A valid timer block restarts the
        // background timer with its duration.
        if (fe.Tag is not string content) return;
        var parsed = TimerBlockParser.TryParse(content);
        if (!parsed.IsTimer) return;
        TimerPopup.StartNewBackground(parsed.Duration);
    }

    private void TimerBubblePauseBtn_Click(object sender, RoutedEventArgs e) => TimerPopup.TogglePause();

    private void TimerBubblePopupBtn_Click(object sender, RoutedEventArgs e) => TimerPopup.ShowPopup();

    /// <summary>
    /// Rejects any input that contains a character other than an ASCII digit.
    /// </summary>
    private void TimerField_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsAsciiDigit);

    private void TimerField_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            StartTimerFromInput();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            SetTimerMode(false);
        }
        else if (e.Key == Key.Space)
        {
            // A WPF TextBox does not report Space through PreviewTextInput, so the digit filter
            // never sees it; it is blocked here instead.
            e.Handled = true;
        }
        else if (e.Key is Key.Left or Key.Right)
        {
            // 끝으로 커서가 이동해도 다음/이전 필드로 넘어가도록 처리
            if (sender is not TextBox tb) return;
            // The caret must sit at the field's edge before moving fields. Left in the hour field
            // or Right in the seconds field is still consumed, and the caret stays where it is.
            bool atEdge = e.Key == Key.Left ? tb.CaretIndex == 0 : tb.CaretIndex == tb.Text.Length;
            if (!atEdge) return;
            e.Handled = true;
            if (e.Key == Key.Left)
            {
                if (tb == TimerMinInput)    { TimerHourInput.Focus(); TimerHourInput.CaretIndex = TimerHourInput.Text.Length; }
                else if (tb == TimerSecInput) { TimerMinInput.Focus();  TimerMinInput.CaretIndex  = TimerMinInput.Text.Length; }
            }
            else
            {
                if (tb == TimerHourInput) { TimerMinInput.Focus();  TimerMinInput.CaretIndex = 0; }
                else if (tb == TimerMinInput)  { TimerSecInput.Focus();  TimerSecInput.CaretIndex  = 0; }
            }
        }
    }

    /// <summary>
    /// When a field reaches its MaxLength, focus moves on to the next field: hour to minutes,
    /// minutes to seconds. The seconds field stays put.
    /// </summary>
    private void TimerField_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_timerMode) return;
        if (sender is not TextBox tb) return;
        if (tb.Text.Length < tb.MaxLength) return;

        if (tb == TimerHourInput) TimerMinInput.Focus();
        else if (tb == TimerMinInput) TimerSecInput.Focus();
    }

    /// <summary>
    /// Selecting all on focus lets typing replace the current value, such as the default "00".
    /// </summary>
    private void TimerField_GotFocus(object sender, RoutedEventArgs e)
    {
        (sender as TextBox)?.SelectAll();
    }

    // ── Todo mode ──────────────────────────────────────────────────────────

    private async void TodoSendBtn_Click(object sender, RoutedEventArgs e) => await SendTodoAsync();

    private void TodoInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            _ = SendTodoAsync();
        }
        else if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            if (_todoInputItems.Count == 0) _todoInputItems.Add(new TodoEditItem());
            FocusTodoItemBox(TodoInputItemsList, 0);
        }
    }

    /// <summary>
    /// Title and item texts are trimmed and blank items are dropped. If nothing is left, the mode
    /// simply closes without sending.
    /// </summary>
    private async Task SendTodoAsync()
    {
        if (!_todoMode) return;
        var title = TodoTitleInput.Text.Trim();
        var items = _todoInputItems
            .Select(i => new TodoBlockParser.TodoItem(i.Text.Trim(), i.Done))
            .Where(i => i.Text.Length > 0)
            .ToList();

        if (title.Length == 0 && items.Count == 0)
        {
            SetTodoMode(false);
            return;
        }

        var content = TodoBlockParser.Format(title, items);
        // The draft is cleared only on a real send. SetTodoMode adds a fresh empty item the next
        // time the mode opens.
        SetTodoMode(false);
        TodoTitleInput.Text = "";
        _todoInputItems.Clear();
        await Vm.SendPlainMessageAsync(content, true);
    }

    private async Task SaveInlineTodoAsync(MemoMessage m)
    {
        var title = m.EditTodoTitle.Trim();
        var items = m.EditTodoItems
            .Select(i => new TodoBlockParser.TodoItem(i.Text.Trim(), i.Done))
            .Where(i => i.Text.Length > 0)
            .ToList();
        if (title.Length > 0 || items.Count > 0)
        {
            var content = TodoBlockParser.Format(title, items);
            await SaveInlineEditChangesAsync(m, content);
        }
        else
        {
            await SaveInlineEditTagsAsync(m);
        }
        m.IsEditing = false;
        InputBox.Focus();
    }

    /// <summary>
    /// Matches only Ctrl alone: Ctrl+Shift+S does not count.
    /// </summary>
    private static bool IsTodoSaveKey(KeyEventArgs e)
        => e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control;

    /// <summary>
    /// Only a box whose DataContext is the message itself is handled here. Escape leaves edit mode
    /// without saving.
    /// </summary>
    private async void InlineTodoBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb || tb.DataContext is not MemoMessage m) return;

        if (e.Key == Key.Escape)
        {
            m.IsEditing = false;
            e.Handled = true;
            InputBox.Focus();
        }
        else if (IsTodoSaveKey(e))
        {
            e.Handled = true;
            await SaveInlineTodoAsync(m);
        }
        else if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            // Enter looks for the items list inside this message's edit area and focuses its first
            // item box, if the list has any items.
            var root = FindTodoEditRoot(tb);
            var itemsControl = FindDescendantItemsControl(root);
            if (itemsControl is not null && itemsControl.Items.Count > 0)
                FocusTodoItemBox(itemsControl, 0);
        }
    }

    private void TodoItemDeleteBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not TodoEditItem item) return;
        var itemsControl = FindAncestorItemsControl(fe);
        if (itemsControl?.ItemsSource is not ObservableCollection<TodoEditItem> coll) return;
        var idx = coll.IndexOf(item);
        if (idx < 0) return;
        // Deleting the last remaining item replaces it with a blank one, so the list never becomes
        // empty. Otherwise focus moves to the previous item, or to the first when index 0 was
        // deleted: deleting index 3 focuses 2.
        if (coll.Count == 1)
        {
            coll[0] = new TodoEditItem();
            FocusTodoItemBox(itemsControl, 0);
        }
        else
        {
            coll.RemoveAt(idx);
            FocusTodoItemBox(itemsControl!, Math.Max(0, idx - 1));
        }
    }
}
