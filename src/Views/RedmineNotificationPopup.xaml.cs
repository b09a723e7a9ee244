using System.Windows;

namespace TalkRemind_WPF.Views;

/// <summary>
/// Redmine 담당 알림 팝업 (오른쪽 아래). "일감 열기"는 앱의 Redmine 페이지에서, "브라우저로"는 기본 브라우저에서 연다.
/// canOpen 이 false(대상 일감 없음)면 두 버튼을 숨긴다.
/// </summary>
public partial class RedmineNotificationPopup : PopupWindowBase
{
    public Action? OpenRedmineRequested { get; set; }
    public Action? OpenBrowserRequested { get; set; }

    public RedmineNotificationPopup(string title, string content, bool canOpen)
    {
        InitializeComponent();
        TitleText.Text = title;
        ContentText.Text = content;
        ContentText.Visibility = string.IsNullOrEmpty(content) ? Visibility.Collapsed : Visibility.Visible;
        if (!canOpen)
        {
            OpenBtn.Visibility = Visibility.Collapsed;
            BrowserBtn.Visibility = Visibility.Collapsed;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => CloseWithAnimation();

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        OpenRedmineRequested?.Invoke();
        CloseWithAnimation();
    }

    private void Browser_Click(object sender, RoutedEventArgs e)
    {
        OpenBrowserRequested?.Invoke();
        CloseWithAnimation();
    }
}
