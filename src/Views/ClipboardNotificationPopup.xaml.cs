/*
 * Shows a toast that reports detected clipboard text along with a preview. On load, a 5-second
 * animation clock drives TimerBar's ScaleX from 1 to 0, and the popup closes when the clock
 * completes. Hovering pauses the countdown, leaving resumes it, and closing stops it. The parser
 * button calls ParserRequested before the popup closes.
 */
using System.Windows;

namespace TalkRemind_WPF.Views;

public partial class ClipboardNotificationPopup : PopupWindowBase
{
    private static readonly TimeSpan AutoCloseAfter = TimeSpan.FromSeconds(5);
    private System.Windows.Media.Animation.AnimationClock? _autoClose;

    /// <summary>
    /// A public callback field, invoked by Parser_Click before the popup closes. It is skipped when
    /// null.
    /// </summary>
    public Action? ParserRequested;

    public ClipboardNotificationPopup(string detectedType, string preview)
    {
        InitializeComponent();
        TitleText.Text = $"{detectedType} 텍스트가 감지되었습니다";
        PreviewText.Text = preview;

        Loaded += (_, _) => StartAutoClose();
        MouseEnter += (_, _) => _autoClose?.Controller?.Pause();
        MouseLeave += (_, _) => _autoClose?.Controller?.Resume();
        Closed += (_, _) => _autoClose?.Controller?.Stop();
    }

    private void StartAutoClose()
    {
        var animation = new System.Windows.Media.Animation.DoubleAnimation(1, 0, new Duration(AutoCloseAfter));
        _autoClose = animation.CreateClock();
        // The popup closes only if the window is still loaded when the countdown ends.
        _autoClose.Completed += (_, _) =>
        {
            if (IsLoaded)
                CloseWithAnimation();
        };
        ((System.Windows.Media.ScaleTransform)TimerBar.RenderTransform)
            .ApplyAnimationClock(System.Windows.Media.ScaleTransform.ScaleXProperty, _autoClose);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        CloseWithAnimation();
    }

    private void Parser_Click(object sender, RoutedEventArgs e)
    {
        ParserRequested?.Invoke();
        CloseWithAnimation();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        CloseWithAnimation();
    }
}
