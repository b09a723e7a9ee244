using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace TalkRemind_WPF.Views;

/// <summary>테두리 없는 창의 헤더를 끌어 창을 옮긴다. 헤더 안의 버튼·입력칸을 누른 경우는 제외.</summary>
public static class WindowDrag
{
    public static void StartFromHeader(FrameworkElement? header, MouseButtonEventArgs e)
    {
        if (header == null || e.ChangedButton != MouseButton.Left || e.ButtonState != MouseButtonState.Pressed) return;
        for (var d = e.OriginalSource as DependencyObject; d != null && d != header;
             d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is ButtonBase or TextBoxBase or PasswordBox or ComboBox) return;
        var window = Window.GetWindow(header);
        if (window == null) return;
        if (e.ClickCount == 2 && window.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip)
        {
            window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            return;
        }
        try { window.DragMove(); } catch (InvalidOperationException) { }
    }
}
