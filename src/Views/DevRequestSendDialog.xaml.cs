/*
 * Modal window that sends one developer request through SupabaseService. Open creates it and
 * attaches the main window as owner when that window is loaded. The Send button or Ctrl+Enter trim
 * the text and ignore it if empty; `_sending` blocks a second send and closing until the call
 * fails or the window closes. On success a thank-you note is shown for 700 ms before closing; on
 * failure an error is shown and Send is enabled again.
 */
using System.Windows;
using System.Windows.Input;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views;

public partial class DevRequestSendDialog : Window
{
    private SupabaseService Supabase => ((App)System.Windows.Application.Current).Supabase;
    private bool _sending;

    private DevRequestSendDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => RequestInput.Focus();
    }

    public static void Open()
    {
        var dialog = new DevRequestSendDialog();
        var owner = System.Windows.Application.Current.MainWindow;
        if (owner != null && owner.IsLoaded && owner != dialog)
            dialog.Owner = owner;

        dialog.ShowDialog();
    }

    private async void SendBtn_Click(object sender, RoutedEventArgs e)
    {
        await SendAsync();
    }

    private async Task SendAsync()
    {
        if (_sending) return;
        string content = RequestInput.Text.Trim();
        if (content.Length == 0) return;

        _sending = true;
        SendBtn.IsEnabled = false;

        try
        {
            await Supabase.AddDevRequestAsync(content);
            StatusText.Text = "전송되었습니다. 소중한 의견 감사합니다!";
            StatusText.Visibility = Visibility.Visible;
            // The pause leaves the confirmation visible before the window closes.
            await Task.Delay(700);
            Close();
        }
        catch
        {
            StatusText.Text = "전송에 실패했습니다. 잠시 후 다시 시도해주세요.";
            StatusText.Visibility = Visibility.Visible;
            SendBtn.IsEnabled = true;
            _sending = false;
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (!_sending) Close();
            e.Handled = true;
            return;
        }

        // Modifiers must be exactly Ctrl, so Ctrl+Shift+Enter does not send.
        if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control)
        {
            _ = SendAsync();
            e.Handled = true;
        }
    }

    private void Header_DragMove(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            DragMove();
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        if (!_sending)
            Close();
    }
}
