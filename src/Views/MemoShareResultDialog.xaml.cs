/*
 * Shows a share code in a modal window owned by the caller's window. Copy puts the code on the
 * clipboard and closes; Close just closes.
 */
using System.Windows;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views;

/// <summary>메모장 공유 후 발급된 공유 코드를 보여주고 복사하게 하는 창.</summary>
public partial class MemoShareResultDialog : Window
{
    private MemoShareResultDialog(string code)
    {
        InitializeComponent();
        CodeBox.Text = code;
    }

    public static void Show(Window owner, string code)
    {
        var dlg = new MemoShareResultDialog(code) { Owner = owner };
        dlg.ShowDialog();
    }

    private void CopyBtn_Click(object sender, RoutedEventArgs e)
    {
        // Copies whatever the box holds at click time. The window closes whatever TrySetText
        // returns.
        ClipboardTextService.TrySetText(CodeBox.Text);
        Close();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();
}
