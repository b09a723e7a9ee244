using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views;

/// <summary>
/// Timer/Stopwatch combined creation/editing dialog
/// </summary>
public partial class TimerCardDialog : Window
{
    /// <summary>
    /// Whether the stopwatch is selected
    /// </summary>
    private bool IsStopwatchSelected => TypeStopwatch.IsChecked == true;

    /// <summary>
    /// Editing passes the card being edited. When that card exists, the type selector is hidden, so
    /// the type it was opened with is the one returned.
    /// </summary>
    private TimerCardDialog(string title, TimerCard? existing = null, bool isStopwatch = false)
    {
        InitializeComponent();
        // Escape closes the dialog as canceled
        PreviewKeyDown += (_, e) =>
        {
            // PreviewKeyDown runs before the focused text box sees the key, so Escape cancels from
            // any field.
            if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
        };

        TitleText.Text   = title;
        NameBox.Text     = existing?.Name ?? "";

        // For countdowns, set H/M/S input area
        if (existing is { IsStopwatch: false })
        {
            // Hours come from TotalHours rather than Hours, so durations of a day or more are not
            // lost. For example, 90000 s shows as 25 h 0 m 0 s instead of 1 h.
            var remain = TimeSpan.FromSeconds(existing.TotalSeconds);
            HourBox.Text = ((int)remain.TotalHours).ToString();
            MinBox.Text  = remain.Minutes.ToString();
            SecBox.Text  = remain.Seconds.ToString();
        }

        // When opening from the stopwatch shortcut (+), default to stopwatch type
        if (isStopwatch) TypeStopwatch.IsChecked = true;

        // Cannot change type when editing
        if (existing != null) TypeSelector.Visibility = Visibility.Collapsed;

        // The Checked event from the XAML default fires inside InitializeComponent, before
        // DurationSection exists, and returns early. This call brings the UI in line with the
        // final type.
        ApplyTypeUi();

        // Sync placeholder visibility and focus the name box once loaded
        Loaded += (_, _) =>
        {
            // When NameBox stays empty, TextChanged never fires, so the placeholder's first state
            // is set here.
            NamePlaceholder.Visibility = string.IsNullOrEmpty(NameBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            NameBox.Focus();
        };
    }

    /// <summary>
    /// Show creation dialog, OK result is (name, total seconds, whether stopwatch)
    /// </summary>
    public static (string Name, double TotalSeconds, bool IsStopwatch)? ShowCreate(Window? owner = null)
        => ShowInternal("타이머/스톱워치 추가", owner);

    /// <summary>Show edit dialog</summary>
    public static (string Name, double TotalSeconds, bool IsStopwatch)? ShowEdit(TimerCard existing, Window? owner = null)
        => ShowInternal(existing.IsStopwatch ? "스톱워치 수정" : "타이머 수정", owner, existing, existing.IsStopwatch);

    private static (string, double, bool)? ShowInternal(
        string title, Window? owner, TimerCard? existing = null, bool isStopwatch = false)
    {
        var dlg = new TimerCardDialog(title, existing, isStopwatch);
        dlg.Owner = owner ?? Application.Current.MainWindow;
        // For a stopwatch, the seconds still come from the hidden fields. They hold whatever was
        // last typed there, or the XAML "0".
        return dlg.ShowDialog() == true
            ? (dlg.NameBox.Text.Trim(), dlg.ParseTotalSeconds(), dlg.IsStopwatchSelected)
            : null;
    }

    // ── Event handlers ──

    private void Type_Changed(object sender, RoutedEventArgs e)
    {
        ApplyTypeUi();
    }

    /// <summary>
    /// Reflect the selected type (timer/stopwatch) in the UI — show/hide the H/M/S input area and update labels
    /// </summary>
    private void ApplyTypeUi()
    {
        if (DurationSection == null) return; // During InitializeComponent, before completion

        DurationSection.Visibility = IsStopwatchSelected ? Visibility.Collapsed : Visibility.Visible;
        NamePlaceholder.Text = IsStopwatchSelected
            ? "예: 작업 시간 (비우면 '스톱워치')"
            : "예: 라면, 회의 (비우면 '타이머')";
    }

    /// <summary>
    /// Convert H/M/S input values to total seconds. Unparsable input is treated as 0
    /// </summary>
    private double ParseTotalSeconds()
    {
        int.TryParse(HourBox.Text, out var h);
        int.TryParse(MinBox.Text, out var m);
        int.TryParse(SecBox.Text, out var s);
        // Minutes and seconds are not capped at 59 and simply add up. For example, 0 h 90 m 0 s
        // gives 5400 s.
        return new TimeSpan(h, m, s).TotalSeconds;
    }

    private void Header_DragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        // A countdown needs at least one second
        if (!IsStopwatchSelected && ParseTotalSeconds() <= 0)
        {
            DurHelpText.Text       = "시간을 1초 이상 입력해주세요.";
            DurHelpText.Visibility = Visibility.Visible;
            MinBox.Focus();
            MinBox.SelectAll();
            return;
        }
        // Setting DialogResult closes the window and ends ShowDialog with true.
        DialogResult = true;
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        NamePlaceholder.Visibility = string.IsNullOrEmpty(NameBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Both focus handlers recolor only the name frame, whichever box raised them.
    /// </summary>
    private void InputBox_GotFocus(object sender, RoutedEventArgs e)
        => NameFrame.BorderBrush = (System.Windows.Media.Brush)FindResource("PrimaryBrush");

    private void InputBox_LostFocus(object sender, RoutedEventArgs e)
        => NameFrame.BorderBrush = (System.Windows.Media.Brush)FindResource("LineBrush");

    /// <summary>
    /// Allow only digit typing in the time input fields.
    /// </summary>
    private void DurField_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsAsciiDigit);

    /// <summary>
    /// Select entire value when focusing time input field (so you can type over immediately)
    /// </summary>
    private void DurField_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox tb) tb.SelectAll();
    }
}
