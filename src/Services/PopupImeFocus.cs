/*
 * Keeps native Win32 focus in step with WPF keyboard focus for text boxes under a root element.
 * When the two differ, native focus moves to the window hosting the text box.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TalkRemind_WPF.Services;

public static class PopupImeFocus
{
    [DllImport("user32.dll")]
    private static extern IntPtr GetFocus();

    [DllImport("user32.dll")]
    private static extern IntPtr SetFocus(IntPtr hWnd);

    public static void Attach(UIElement root)
    {
        root.AddHandler(
            UIElement.GotKeyboardFocusEvent,
            new System.Windows.Input.KeyboardFocusChangedEventHandler((_, e) =>
            {
                // handledEventsToo makes this run even when a control has marked the focus event
                // handled.
                if (e.NewFocus is System.Windows.Controls.Primitives.TextBoxBase box)
                    EnsureWin32Focus(box);
            }),
            handledEventsToo: true);
    }

    private static void EnsureWin32Focus(System.Windows.Controls.Primitives.TextBoxBase box)
    {
        // Deferred to Input priority and rechecked, because focus may have moved again before the
        // callback runs.
        box.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            if (!box.IsKeyboardFocused) return;

            if (PresentationSource.FromVisual(box) is not HwndSource source) return;
            var popupHwnd = source.Handle;

            var ownerHwnd = GetFocus();
            if (ownerHwnd == popupHwnd) return;

            SetFocus(popupHwnd);
            if (!box.IsKeyboardFocused)
                System.Windows.Input.Keyboard.Focus(box);
        });
    }
}
