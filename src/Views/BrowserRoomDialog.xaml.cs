/*
 * Modal dialog that asks for a room name and a start URL and returns them only when both pass the
 * checks made on OK.
 */
using System.Windows;
using System.Windows.Input;

namespace TalkRemind_WPF.Views;

/// <summary>웹 브라우저 방 만들기 — 방 이름과 시작 주소를 입력받는다.</summary>
public partial class BrowserRoomDialog : Window
{
    private BrowserRoomDialog()
    {
        InitializeComponent();
        PreviewKeyDown += (_, e) =>
        {
            // Escape closes the dialog as cancelled, because setting DialogResult also closes it.
            if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
        };
        Loaded += (_, _) => TitleBox.Focus();
    }

    /// <summary>확인 시 (방 이름, URL), 취소 시 null.</summary>
    public static new (string title, string url)? Show()
    {
        var dlg = new BrowserRoomDialog { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() != true) return null;
        return (dlg.TitleBox.Text.Trim(), NormalizeUrl(dlg.UrlBox.Text));
    }

    /// <summary>스킴이 없으면 https://를 붙인다.</summary>
    private static string NormalizeUrl(string text)
    {
        var url = text.Trim();
        return url.Contains("://") ? url : "https://" + url;
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        string? error = null;
        // The name is checked first, so only one message shows at a time; the URL must parse as
        // absolute, with an http or https scheme and a host.
        if (string.IsNullOrWhiteSpace(TitleBox.Text))
            error = "방 이름을 입력해주세요.";
        else if (!Uri.TryCreate(NormalizeUrl(UrlBox.Text), UriKind.Absolute, out var uri)
                 || (uri.Scheme != "http" && uri.Scheme != "https") || uri.Host.Length == 0)
            error = "http:// 또는 https:// 주소를 입력해주세요.";

        ErrorText.Text = error ?? "";
        ErrorText.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
        // Until both checks pass, the dialog stays open with the message visible.
        if (error == null) DialogResult = true;
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Header_DragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }
}
