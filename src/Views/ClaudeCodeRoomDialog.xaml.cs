/*
 * Modal dialog that asks for a room name and an existing working folder, offers a folder picker,
 * and returns the trimmed values only when both checks pass.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace TalkRemind_WPF.Views;

/// <summary>코딩 에이전트/AI 채팅 방 만들기 — 방 이름과 CLI가 실행될 작업 폴더를 입력받는다.</summary>
public partial class ClaudeCodeRoomDialog : Window
{
    private ClaudeCodeRoomDialog()
    {
        InitializeComponent();
        PreviewKeyDown += (_, e) =>
        {
            // Escape cancels in the same way as the Cancel button.
            if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
        };
        Loaded += (_, _) => TitleBox.Focus();
    }

    /// <summary>확인 시 (방 이름, 작업 폴더), 취소 시 null.</summary>
    public static new (string title, string dir)? Show()
    {
        // new hides Window.Show; null means the dialog was cancelled or closed.
        var dlg = new ClaudeCodeRoomDialog { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() != true) return null;
        return (dlg.TitleBox.Text.Trim(), dlg.DirBox.Text.Trim());
    }

    private void BrowseBtn_Click(object sender, RoutedEventArgs e)
    {
        var picker = new Microsoft.Win32.OpenFolderDialog { Title = "작업 폴더 선택" };
        // The picker starts in the typed folder only if that folder exists; otherwise it keeps its
        // own default.
        if (Directory.Exists(DirBox.Text.Trim())) picker.InitialDirectory = DirBox.Text.Trim();
        // The picker is owned by this dialog, and the box changes only when a folder is actually
        // chosen.
        if (picker.ShowDialog(this) == true) DirBox.Text = picker.FolderName;
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        string? error = null;
        // The folder is checked when OK is pressed, using the same trimmed text that Show returns.
        if (string.IsNullOrWhiteSpace(TitleBox.Text))
            error = "방 이름을 입력해주세요.";
        else if (!Directory.Exists(DirBox.Text.Trim()))
            error = "존재하는 작업 폴더를 선택해주세요.";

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
