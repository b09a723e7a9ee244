using System.Windows;
using System.Windows.Input;
using TalkRemind_WPF.Behaviors;

namespace TalkRemind_WPF.Views;

/// <summary>TimerPopup(메모 타이머)의 떠 있는 창 — 남은 시간, 진행 막대, 일시정지/다시 시작/중지.</summary>
public partial class TimerPopupWindow : Window
{
    public TimerPopupWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => Refresh();
    }

    /// <summary>TimerPopup의 현재 상태를 그린다.</summary>
    public void Refresh()
    {
        var total = TimerPopup.Total;
        var remaining = TimerPopup.IsActive ? TimerPopup.Remaining : total;
        TimeText.Text = total > TimeSpan.Zero
            ? TimerBlockParser.DisplayText(TimeSpan.FromSeconds(Math.Ceiling(remaining.TotalSeconds)))
            : "-";
        var ratio = total.TotalSeconds > 0 && TimerPopup.IsActive
            ? Math.Clamp(1.0 - remaining.TotalSeconds / total.TotalSeconds, 0.0, 1.0)
            : total > TimeSpan.Zero ? 1.0 : 0.0;
        ProgressFill.Width = ProgressTrack.ActualWidth * ratio;
        PauseBtn.Content = TimerPopup.IsPaused ? "계속" : "일시정지";
        PauseBtn.IsEnabled = TimerPopup.IsActive;
    }

    private void Pause_Click(object sender, RoutedEventArgs e) => TimerPopup.TogglePause();

    private void Restart_Click(object sender, RoutedEventArgs e) => TimerPopup.Restart();

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        TimerPopup.Stop();
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.OriginalSource is not System.Windows.Controls.Button) DragMove();
    }
}
