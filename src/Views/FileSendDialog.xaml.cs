/*
 * Modal confirmation that lists the files about to be sent and lets the user remove entries first.
 * The constructor copies the input into an observable collection, and every change to it runs
 * UpdateState, which puts the count on the send button and disables the button when the list is
 * empty. Show sets the main window as owner when it is loaded, runs the dialog modally and returns
 * the remaining entries only when the result is true. Enter confirms only while at least one file
 * remains; Escape cancels.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Views
{
    /// <summary>
    /// 파일 전송 확인창. 보낼 파일 목록을 보여 주고 사용자가 항목을
    /// 뺀 뒤 전송 여부를 결정한다. 취소하면 <see cref="Show"/>가 null을 돌려준다.
    /// </summary>
    public partial class FileSendDialog : Window
    {
        private readonly ObservableCollection<PendingFileEntry> _files;

        private FileSendDialog(IEnumerable<PendingFileEntry> files)
        {
            InitializeComponent();
            // Removals change this copy, not the sequence the caller passed in.
            _files = new ObservableCollection<PendingFileEntry>(files);
            FileList.ItemsSource = _files;
            _files.CollectionChanged += (_, _) => UpdateState();
            UpdateState();
            KeyDown += OnKeyDown;
        }

        private void UpdateState()
        {
            SendText.Text = _files.Count > 0 ? $"전송 ({_files.Count})" : "전송";
            SendBtn.IsEnabled = _files.Count > 0;
        }

        /// <summary>
        /// 확인창을 열고 전송할 파일 목록을 돌려준다. 취소하면 null.
        /// </summary>
        public static IList<PendingFileEntry>? Show(IEnumerable<PendingFileEntry> files)
        {
            var dialog = new FileSendDialog(files);
            // Sets an owner only when a main window exists and is loaded, and never sets the
            // dialog as its own owner.
            if (Application.Current.MainWindow is { IsLoaded: true } main
                && main != dialog)
            {
                dialog.Owner = main;
            }
            if (dialog.ShowDialog() != true) return null;
            // Returns a new list, so later changes to the dialog's collection are not seen by the
            // caller.
            return dialog._files.ToList();
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // Each row's remove control inherits that row's entry as its DataContext.
            if ((sender as FrameworkElement)?.DataContext is PendingFileEntry entry)
                _files.Remove(entry);
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && _files.Count > 0)
            {
                DialogResult = true; e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                DialogResult = false; e.Handled = true;
            }
        }

        private void Header_DragMove(object sender, MouseButtonEventArgs e)
        { if (e.ChangedButton == MouseButton.Left) DragMove(); }

        private void SendBtn_Click(object sender, RoutedEventArgs e) => DialogResult = true;
        private void CancelBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
