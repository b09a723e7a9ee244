using System.Windows;
using WinForms = System.Windows.Forms;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 알림 팝업·배지를 띄울 모니터의 작업 영역(작업 표시줄 제외, 물리 픽셀).
/// 설정의 알림 모니터(장치 이름)가 연결돼 있으면 그 모니터, 아니면 주 모니터.
/// </summary>
public static class MonitorHelper
{
    public static Rect GetNotificationWorkingArea()
    {
        var device = SettingsService.LoadNotificationMonitorDevice();
        var screen = WinForms.Screen.AllScreens.FirstOrDefault(s => s.DeviceName == device)
                     ?? WinForms.Screen.PrimaryScreen
                     ?? WinForms.Screen.AllScreens[0];
        var a = screen.WorkingArea;
        return new Rect(a.Left, a.Top, a.Width, a.Height);
    }
}
