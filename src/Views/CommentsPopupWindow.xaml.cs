/*
 * Shows one memo's comments in a separate window and lets the user add new ones. The constructor
 * subscribes to the view model's message collection, Loaded fills the list, and Closed
 * unsubscribes. Sending only calls AddReplyAsync and never touches the list itself, so a new
 * comment appears only after the collection raises a change and the list is rebuilt.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views
{
    /// <summary>
    /// メモに対するコメントを、メモ本体とは独立した別画面で見返し・追加するウィンドウ。
    /// IRoomVm.MemoMessages に読み込み済みの全メモから ParentId == _target.Id のものを
    /// SortOrder → CreatedAt の順で読み出して表示する。
    /// ウィンドウを開いている間は MemoMessages の変更を監視して一覧を作り直す。
    /// 追加は IRoomVm.AddReplyAsync を使う。
    /// </summary>
    public partial class CommentsPopupWindow : Window
    {
        private readonly MemoMessage _target;
        private readonly IRoomVm _vm;
        /// <summary>
        /// Bound to CommentList and refilled from scratch on every rebuild; it is never edited item
        /// by item.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<MemoMessage> _comments = new();

        public CommentsPopupWindow(MemoMessage target, IRoomVm vm)
        {
            InitializeComponent();
            _target = target;
            _vm = vm;

            OriginalText.Text = (target.Content ?? "").Trim();
            CommentList.ItemsSource = _comments;

            // The collection is kept in a field so that Closed detaches from the same instance;
            // otherwise the collection would keep this closed window referenced and keep calling
            // it.
            _source = vm.MemoMessages;
            if (_source != null) _source.CollectionChanged += OnMessagesChanged;

            Loaded += (_, _) =>
            {
                RebuildComments();
                // 開いたら入力欄にすぐ入力できるようフォーカス
                InputBox.Focus();
            };
            Closed += (_, _) =>
            {
                if (_source != null) _source.CollectionChanged -= OnMessagesChanged;
            };
        }

        private readonly System.Collections.Specialized.INotifyCollectionChanged? _source;

        /// <summary>
        /// Dispatcher.Invoke blocks the raising thread until the rebuild finishes, and runs it
        /// directly when already on the UI thread.
        /// </summary>
        private void OnMessagesChanged(object? sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // 一覧の再構築は UI スレッドで行う
            Dispatcher.Invoke(RebuildComments);
        }

        private void RebuildComments()
        {
            var list = _vm.MemoMessages
                .Where(m => m.ParentId == _target.Id)
                .OrderBy(m => m.SortOrder ?? long.MaxValue)
                .ThenBy(m => m.CreatedAt)
                .ToList();

            _comments.Clear();
            foreach (var m in list) _comments.Add(m);

            EmptyHint.Visibility = _comments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // 一番新しいコメントまでスクロール
            if (_comments.Count > 0)
                CommentList.ScrollIntoView(_comments[^1]);
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            await SendAsync();
        }

        private async void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Shift+Enter is left unhandled for the TextBox to process.
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                await SendAsync();
            }
        }

        private async System.Threading.Tasks.Task SendAsync()
        {
            var text = InputBox.Text.Trim();
            if (text.Length == 0) return;

            // Clearing before the await makes a second Enter during the send find an empty box and
            // return at the length check.
            InputBox.Clear();
            await _vm.AddReplyAsync(_target.Id, text);
            InputBox.Focus();
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // DragMove throws when the left button is no longer down, so that case is ignored.
            try { DragMove(); } catch { /* ignore */ }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
