/*
 * Edits the name and target of a ShellShortcut (its command) or a FolderShortcut (its path), with
 * isShell choosing the label and the error text. Callers read ShortcutName and ShortcutTarget
 * after ShowDialog returns true; otherwise they stay empty.
 */
using System.Windows;
using System.Windows.Input;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Views;

public partial class ShortcutEditDialog : Window
{
    private readonly bool _isShell;
    public string ShortcutName { get; private set; } = "";
    public string ShortcutTarget { get; private set; } = "";

    public ShortcutEditDialog(object existing, bool isShell)
    {
        InitializeComponent();
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; } };
        _isShell = isShell;
        TargetLabel.Text = isShell ? "명령어" : "경로";

        // Any other object leaves both boxes empty; isShell is not checked against the object's
        // type.
        if (existing is ShellShortcut ss)
        {
            NameBox.Text = ss.Name;
            TargetBox.Text = ss.Command;
        }
        else if (existing is FolderShortcut fs)
        {
            NameBox.Text = fs.Name;
            TargetBox.Text = fs.Path;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Only the target is required, so the name may end up empty after trimming.
        if (string.IsNullOrWhiteSpace(TargetBox.Text))
        {
            ConfirmDialog.Alert("입력 오류", _isShell ? "명령어를 입력해주세요." : "경로를 입력해주세요.", "확인", "IconTriangleAlert");
            return;
        }
        ShortcutName = NameBox.Text.Trim();
        ShortcutTarget = TargetBox.Text.Trim();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
