/*
 * Declares managed copies of Win32 structures and a low-level keyboard hook callback signature,
 * all nested privately in the window class. The structs rely on C#'s default sequential layout, so
 * field order and int widths must match the native definitions.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;
using JsonSerializer = System.Text.Json.JsonSerializer;
using ContextMenu = System.Windows.Controls.ContextMenu;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views
{
    public partial class MainWindow : Window
    {
        // ────────────────────────────────────────
        //  Win32 型を別名解決
        // ───────────────────────────────────────
        private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

        /// <summary>
        /// Field order mirrors the native MINMAXINFO, so reordering these five points would shift
        /// every value that gets read or written.
        /// </summary>
        private struct MINMAXINFO
        {
            public MMPOINT ptReserved;
            public MMPOINT ptMaxSize;
            public MMPOINT ptMaxPosition;
            public MMPOINT ptMinTrackSize;
            public MMPOINT ptMaxTrackSize;
        }

        private struct MMPOINT
        {
            public int X;
            public int Y;
        }

        private struct MMRECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private struct MONITORINFO
        {
            /// <summary>
            /// Win32 requires cbSize to hold the struct's byte size before GetMonitorInfo will fill
            /// it.
            /// </summary>
            public int cbSize;
            public MMRECT rcMonitor;
            /// <summary>
            /// rcWork is the monitor area minus the taskbar, while rcMonitor covers the full
            /// screen.
            /// </summary>
            public MMRECT rcWork;
            public int dwFlags;
        }
    }
}
