/*
 * Shows a room thread in a popup window bound to a PopupRoomVm. Per room, it restores the saved
 * size, position, topmost flag and bubble font size when built, and saves them again on closing
 * before disposing the view model. After the first render it focuses the active input and then
 * loads the view model's data. The window's Topmost follows the view model's IsTopMost through a
 * PropertyChanged handler.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views
{
    /// <summary>
    /// 룸 스레드 팝업 창.
    /// 창을 닫을 때 위치·크기·상태를 저장하고 PopupRoomVm.Dispose()로 해제한다.
    /// </summary>
    public partial class RoomPopupWindow : Window
    {
        private PopupRoomVm PopupVm => (PopupRoomVm)DataContext;

        public RoomPopupWindow(PopupRoomVm vm)
        {
            InitializeComponent();
            DataContext = vm;

            // 저장된 크기·위치 복원
            var st = SettingsService.LoadPopupWindowState(vm.SelectedThreadRoom.Id);
            Width = st.Width;
            Height = st.Height;
            // A NaN X means no saved position, so the window is centered instead; Top is only
            // applied together with Left.
            if (!double.IsNaN(st.X))
            {
                Left = st.X;
                Top = st.Y;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // IsTopMost 변경 → Topmost 반영 (바인딩 대신 코드 연결)
            vm.PropertyChanged += (_, e) =>
            {
                // This handler is attached before the saved topmost flag is applied below, so that
                // value reaches the window's Topmost as well.
                if (e.PropertyName == nameof(PopupRoomVm.IsTopMost))
                    Topmost = PopupVm.IsTopMost;
            };

            // 저장된 상태 적용
            if (st.Topmost) vm.IsTopMost = true;
            if (st.FontSize > 0) vm.BubbleFontSize = st.FontSize;
        }

        protected override async void OnContentRendered(System.EventArgs e)
        {
            base.OnContentRendered(e);
            // Focus is queued at Input priority so it runs after rendering, and it is queued
            // before LoadAsync is awaited so focus does not wait for loading.
            Dispatcher.BeginInvoke(() => ThreadView.FocusActiveInput(), DispatcherPriority.Input);
            await PopupVm.LoadAsync();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            var vm = PopupVm;
            SettingsService.SavePopupWindowState(vm.SelectedThreadRoom.Id,
                Left, Top, Width, Height,
                vm.MainVm.IsShuttingDown, vm.IsTopMost, vm.BubbleFontSize);

            // Disposal comes after saving because the save reads the view model's properties.
            vm.Dispose();
            base.OnClosing(e);
        }

        // ── 타이틀바 버튼 ──────────────────────────────
        private void MinBtn_Click(object s, RoutedEventArgs e)
            => WindowState = WindowState.Minimized;

        private void MaxBtn_Click(object s, RoutedEventArgs e)
            => WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;

        private void CloseBtn_Click(object s, RoutedEventArgs e)
            => Close();
    }
}
