/*
 * A small window that saves one line of text as a quick note. On Loaded it activates and focuses
 * the input. Enter or the Send button calls SendAsync, which stores the note through a PopupRoomVm
 * in the quick-notes room and closes on success. However the window closes, Closed hands the
 * foreground back to the handle given to the constructor.
 */
using System.Windows;
using System.Windows.Input;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views;

/// <summary>
/// 빠른 채팅 창 (전역 단축키·트레이). 입력한 글을 "빠른 채팅 기록" 방에 저장하고 닫은 뒤,
/// 단축키를 누르기 전에 쓰던 창(activeHwnd)으로 포커스를 돌려준다.
/// </summary>
public partial class QuickNotePopupWindow : Window
{
    private readonly nint _activeHwnd;
    /// <summary>
    /// Set during a save so that repeated Enter presses do not start a second one. It is reset only
    /// on failure, because success closes the window.
    /// </summary>
    private bool _sending;

    public QuickNotePopupWindow(nint activeHwnd)
    {
        InitializeComponent();
        _activeHwnd = activeHwnd;
        Loaded += (_, _) =>
        {
            Activate();
            InputBox.Focus();
        };
        Closed += (_, _) =>
        {
            // A zero handle means there is no window to return to.
            if (_activeHwnd != 0) ToolService.SetForegroundWindow(_activeHwnd);
        };
    }

    private void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); e.Handled = true; }
        else if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            // Shift+Enter is left to the text box; plain Enter sends.
            e.Handled = true;
            _ = SendAsync();
        }
    }

    private void Send_Click(object sender, RoutedEventArgs e) => _ = SendAsync();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Dragging starts from anywhere in the header except a text box, so text there can still
        // be selected.
        if (e.OriginalSource is not System.Windows.Controls.TextBox) DragMove();
    }

    private async Task SendAsync()
    {
        var text = InputBox.Text.Trim();
        if (_sending || text.Length == 0) return;
        // Without a main view model nothing is saved, and the status asks the user to log in.
        if (Application.Current is not App { MainVm: { } mainVm } app) { StatusText.Text = "로그인 후 사용할 수 있습니다."; return; }
        _sending = true;
        SendBtn.IsEnabled = false;
        StatusText.Text = "저장 중…";
        try
        {
            var room = await app.Supabase.GetOrCreateQuickNotesRoomAsync();
            // The view model is disposed when the method exits, after the save has finished.
            using var vm = new PopupRoomVm(room, app.Supabase, app.KeyStore, mainVm);
            await vm.SaveQuickNoteAsync(text);
            Close();
        }
        catch (Exception ex)
        {
            // On failure the window stays open and sending is enabled again, so the user can
            // retry.
            StatusText.Text = "저장 실패: " + ex.Message;
            _sending = false;
            SendBtn.IsEnabled = true;
        }
    }
}
