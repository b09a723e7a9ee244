/*
 * Modal dialog that asks for a new sticky note title and can only be opened through ShowCreate.
 * Enter or the OK button sets DialogResult to true, and ShowCreate then returns the trimmed title.
 * Escape or Cancel sets it to false, which returns null. The title box gets focus on load, and
 * again on each activation, and its border changes with focus.
 */
using System.Windows;
using System.Windows.Input;

namespace TalkRemind_WPF.Views
{
    public partial class StickyNoteDialog : Window
    {
        /// <summary>
        /// Private, so callers must go through ShowCreate.
        /// </summary>
        private StickyNoteDialog()
        {
            InitializeComponent();
            PreviewKeyDown += (_, e) =>
            {
                // Handled stops Escape from reaching other handlers after the dialog closes.
                if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
            };
            Loaded += (_, _) =>
            {
                TitleBox.Focus();
                TitleBox.SelectAll();
            };
            Activated += (_, _) => TitleBox.Focus();
        }

        /// <summary>새 스티키 제목을 입력받음. 취소 시 null 반환.</summary>
        public static string? ShowCreate(Window? owner = null)
        {
            // Without an explicit owner, the application's main window becomes the owner.
            var dlg = new StickyNoteDialog { Owner = owner ?? Application.Current.MainWindow };
            if (dlg.ShowDialog() != true) return null;
            // An empty box returns an empty string, not null; only cancelling gives null.
            return dlg.TitleBox.Text.Trim();
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void TitleBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter reuses the OK path, closing the dialog with a true result.
            if (e.Key == Key.Enter) OkBtn_Click(sender, e);
        }

        private void TitleBox_GotFocus(object sender, RoutedEventArgs e)
        {
            TitleFrame.BorderBrush = (System.Windows.Media.Brush)FindResource("PrimaryBrush");
        }

        private void TitleBox_LostFocus(object sender, RoutedEventArgs e)
        {
            TitleFrame.BorderBrush = (System.Windows.Media.Brush)FindResource("LineBrush");
        }

        private void Header_DragMove(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, hence the check.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                DragMove();
        }
    }
}
