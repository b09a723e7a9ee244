/*
 * Asks for one line of text or a password in a modal window and returns it trimmed, or null when
 * cancelled. The constructor picks text or password mode and shows only that frame. Show assigns
 * an owner and reads whichever box was active after ShowDialog returns. Enter and OK go through
 * TryAccept, which enforces requireInput; Escape and Cancel set DialogResult to false.
 */
using System.Windows;
using System.Windows.Input;

namespace TalkRemind_WPF.Views;

public partial class PromptDialog : Window
{
    private readonly bool _requireInput;
    private readonly bool _usePassword;

    private PromptDialog(string title, string message, string defaultValue, int maxLength, bool requireInput, bool usePassword, string suffix)
    {
        InitializeComponent();
        _usePassword = usePassword;
        _requireInput = requireInput;

        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;

        if (!string.IsNullOrEmpty(suffix))
        {
            InputSuffix.Text = suffix;
            InputSuffix.Visibility = Visibility.Visible;
        }

        if (usePassword)
        {
            InputFrame.Visibility = Visibility.Collapsed;
            PasswordFrame.Visibility = Visibility.Visible;
            // Focus is deferred to Loaded because controls cannot take keyboard focus before the
            // window is shown.
            Loaded += (_, _) => PasswordBox.Focus();
        }
        else
        {
            // In password mode defaultValue and maxLength are ignored. A maxLength of 0 or less
            // leaves the box's default limit.
            InputBox.Text = defaultValue;
            if (maxLength > 0) InputBox.MaxLength = maxLength;
            Loaded += (_, _) =>
            {
                InputBox.Focus();
                // Selecting everything lets typing replace the default value at once.
                InputBox.SelectAll();
            };
        }
    }

    public static string? Show(string title, string message, string defaultValue = "",
        int maxLength = 0, bool requireInput = false, Window? owner = null, bool usePassword = false, string suffix = "")
    {
        var dlg = new PromptDialog(title, message, defaultValue, maxLength, requireInput, usePassword, suffix);
        // An explicit owner wins. Otherwise the main window is used only if it has loaded.
        var parent = owner ?? (Application.Current.MainWindow is { IsLoaded: true } main ? main : null);
        if (parent != null && parent != dlg)
            dlg.Owner = parent;
        // Closing through the title bar also yields null. With requireInput off, whitespace-only
        // input comes back as an empty string.
        return dlg.ShowDialog() == true
            ? dlg._usePassword ? dlg.PasswordBox.Password.Trim() : dlg.InputBox.Text.Trim()
            : null;
    }

    private void TryAccept()
    {
        if (_usePassword)
        {
            // Whitespace-only input counts as empty. The alert text differs by mode.
            if (_requireInput && string.IsNullOrWhiteSpace(PasswordBox.Password))
            {
                ConfirmDialog.Alert("알림", "비밀번호를 입력하세요.");
                PasswordBox.Focus();
                return;
            }
        }
        else if (_requireInput && string.IsNullOrWhiteSpace(InputBox.Text))
        {
            ConfirmDialog.Alert("알림", "제목을 입력하세요.");
            InputBox.Focus();
            return;
        }
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    /* ── 입력창: Enter=확인 / Esc=취소 ── */
    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            TryAccept();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
        }
    }

    /* ── 비밀번호 전용 PasswordBox는 TextBox와 타입이 달라 별도 핸들러 ── */
    private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            TryAccept();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
        }
    }

    /* ── 입력 포커스 → PrimaryBrush 강조 (WPF :focus-within 대체) ── */
    private void InputBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // If the resource is missing the border is left unchanged. LineBrush restores it on focus
        // loss.
        if (TryFindResource("PrimaryBrush") is System.Windows.Media.Brush b) InputFrame.BorderBrush = b;
    }

    private void InputBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (TryFindResource("LineBrush") is System.Windows.Media.Brush b) InputFrame.BorderBrush = b;
    }

    private void PasswordBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (TryFindResource("PrimaryBrush") is System.Windows.Media.Brush b) PasswordFrame.BorderBrush = b;
    }

    private void PasswordBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (TryFindResource("LineBrush") is System.Windows.Media.Brush b) PasswordFrame.BorderBrush = b;
    }

    private void Header_DragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e) => TryAccept();

    private void CancelBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
