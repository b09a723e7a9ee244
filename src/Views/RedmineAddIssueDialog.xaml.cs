/*
 * A modal dialog that returns an issue number, or 0 when cancelled. AcceptAsync handles every
 * accept path in order. A result picked from the visible list wins; next comes a positive number,
 * with a leading # stripped. Any other text is searched through the tracker, and the results are
 * listed with the first one selected, waiting for another accept. Finish stores the id and sets
 * DialogResult, which ends ShowDialog.
 */
using System.Windows;
using System.Windows.Input;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views;

/// <summary>
/// Asks for the issue to follow. A number is taken as is; any other text is a subject search
/// through the tracker, and the chosen result's number is returned.
/// </summary>
public partial class RedmineAddIssueDialog : Window
{
    private readonly RedmineTrackerService _tracker;
    /// <summary>
    /// Show reads this only when DialogResult is true.
    /// </summary>
    private int _result;

    private RedmineAddIssueDialog(RedmineTrackerService tracker)
    {
        InitializeComponent();
        _tracker = tracker;
        Loaded += (_, _) => InputBox.Focus();
    }

    /// <summary>Returns the issue number, or 0 when cancelled.</summary>
    public static int Show(RedmineTrackerService tracker, Window? owner)
    {
        var dlg = new RedmineAddIssueDialog(tracker);
        if (owner != null) dlg.Owner = owner;
        return dlg.ShowDialog() == true ? dlg._result : 0;
    }

    private async Task AcceptAsync()
    {
        // A pick counts only while the list is showing. The Enter handler in the input box hides
        // the list first, so typed text is checked anew.
        if (ResultList.Visibility == Visibility.Visible && ResultList.SelectedItem is RedmineSearchResult picked)
        {
            Finish(picked.Id);
            return;
        }
        // "#123" gives 123. "0" or a negative number fails the check below and is searched as
        // text.
        var text = InputBox.Text.Trim().TrimStart('#');
        if (text.Length == 0) { InputBox.Focus(); return; }
        if (int.TryParse(text, out var id) && id > 0)
        {
            Finish(id);
            return;
        }

        // OK is disabled while the search runs, so the button cannot start a second search. It is
        // enabled again when the results arrive.
        OkBtn.IsEnabled = false;
        ShowStatus("검색 중…");
        var found = await _tracker.SearchAsync(text);
        OkBtn.IsEnabled = true;
        ResultList.ItemsSource = found;
        // The list is shown only when something was found.
        ResultList.Visibility = found.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (found.Count > 0)
        {
            ResultList.SelectedIndex = 0;
            ShowStatus($"검색 결과 {found.Count}건 — 골라서 추가하세요.");
        }
        else ShowStatus("검색 결과가 없습니다.");
    }

    private void Finish(int id)
    {
        _result = id;
        DialogResult = true;
    }

    private void ShowStatus(string text)
    {
        StatusText.Text = text;
        StatusText.Visibility = Visibility.Visible;
    }

    private async void OkBtn_Click(object sender, RoutedEventArgs e) => await AcceptAsync();

    private void CancelBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private async void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Typing again after a search searches anew rather than taking the old pick.
            ResultList.Visibility = Visibility.Collapsed;
            await AcceptAsync();
        }
        else if (e.Key == Key.Escape) DialogResult = false;
    }

    private void ResultList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ResultList.SelectedItem is RedmineSearchResult r) Finish(r.Id);
    }

    private void ResultList_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the list takes the selected result directly. Escape cancels from either the
        // list or the input box.
        if (e.Key == Key.Enter && ResultList.SelectedItem is RedmineSearchResult r) { e.Handled = true; Finish(r.Id); }
        else if (e.Key == Key.Escape) DialogResult = false;
    }

    private void Header_DragMove(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button held down, so the drag starts only while it is pressed.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
