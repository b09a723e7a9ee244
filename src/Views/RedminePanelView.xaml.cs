/*
 * A sidebar control that adds Redmine issues to the main view model's tracker, either by issue
 * number or by keyword search, and shows how many issues are tracked. The host should call Reload
 * when the panel opens. Reload subscribes once to the tracker's issue collection, shows a hint
 * when the tracker is not configured, and clears stale search results. Cards open the issue URL in
 * the shell or remove the issue. The close button only raises CloseRequested, so the host decides
 * how to hide the panel.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views
{
    /// <summary>
    /// Redmine 일감 감시 기능을 담당하는 사이드바 패널 (별도 창 아님 — 같은 창 안에서 열리며 닫을 수 있다).
    /// 일감 번호를 입력해 추가하거나 키워드로 검색해 추가한다.
    /// </summary>
    public partial class RedminePanelView : UserControl
    {
        /// <summary>
        /// The cast throws if DataContext is not a MainViewModel. Every handler below relies on
        /// this, while Reload checks the type first and returns quietly instead.
        /// </summary>
        private MainViewModel Vm => (MainViewModel)DataContext;
        /// <summary>
        /// Keeps repeated Reload calls from attaching the CollectionChanged handler more than once,
        /// which would otherwise recount the issues several times per change. The handler is never
        /// detached.
        /// </summary>
        private bool _hooked;

        /// <summary>사이드바를 닫아 달라는 요청</summary>
        public event EventHandler? CloseRequested;

        public RedminePanelView()
        {
            InitializeComponent();
            // The list is bound once here. Later Clear and Add calls on the observable collection
            // update the view without rebinding.
            SearchList.ItemsSource = _searchResults;
        }

        /// <summary>사이드바를 열 때 호출 — 추적 목록/연결 상태를 새로 그린다</summary>
        public void Reload()
        {
            if (DataContext is not MainViewModel vm) return;
            var svc = vm.RedmineTracker;
            if (!_hooked)
            {
                svc.Issues.CollectionChanged += Issues_CollectionChanged;
                _hooked = true;
            }
            NotConfiguredHint.Visibility = svc.IsConfigured ? Visibility.Collapsed : Visibility.Visible;
            ClearSearch();
            RefreshCounts();
        }

        private void Issues_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
            => RefreshCounts();

        private void RefreshCounts()
        {
            // Called after each change to the tracked collection, so the count and the empty-state
            // placeholder stay in step with additions and removals.
            var n = Vm.RedmineTracker.Issues.Count;
            CountText.Text = $"{n}건";
            EmptyState.Visibility = n == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

        // ==================== 일감 추가 / 검색 ====================

        private void AddBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                AddOrSearch_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>입력이 숫자면 즉시 추가, 글자면 검색 결과 목록을 연다</summary>
        private async void AddOrSearch_Click(object sender, RoutedEventArgs e)
        {
            var text = AddBox.Text.Trim();
            if (string.IsNullOrEmpty(text)) return;

            if (!Vm.RedmineTracker.IsConfigured)
            {
                ConfirmDialog.Alert("설정 필요", "먼저 설정 → 레드마인에서 Redmine 주소와 API 키를 입력하세요.", "확인", "IconTriangleAlert");
                return;
            }

            // Input "123" adds issue 123 directly. Input "login bug" or "12a" fails the parse and
            // runs a keyword search instead.
            if (int.TryParse(text, out var issueId))
            {
                var ok = await Vm.RedmineTracker.AddByNumberAsync(issueId);
                if (ok) { AddBox.Text = ""; ClearSearch(); }
                else ConfirmDialog.Alert("추가 실패", "일감을 추가하지 못했습니다. 번호·접근 권한을 확인하거나 이미 추적 중인지 확인하세요.", "확인", "IconTriangleAlert");
            }
            else
            {
                var found = await Vm.RedmineTracker.SearchAsync(text);
                // Old results are cleared before the new ones are added, so a second query never
                // shows leftovers from the first.
                _searchResults.Clear();
                foreach (var r in found)
                    _searchResults.Add(new TrackedIssue { IssueId = r.Id, Title = r.Subject });
                SearchResultsPanel.Visibility = _searchResults.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (_searchResults.Count == 0)
                    ConfirmDialog.Alert("검색", "검색 결과가 없습니다.", "확인", "IconMessageSquare");
            }
        }

        private readonly ObservableCollection<TrackedIssue> _searchResults = new();

        private async void SearchResult_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Rows are expected to carry their TrackedIssue in Tag. Any other sender is ignored.
            if (sender is not FrameworkElement fe || fe.Tag is not TrackedIssue ri) return;
            var ok = await Vm.RedmineTracker.AddByNumberAsync(ri.IssueId);
            if (ok) { AddBox.Text = ""; ClearSearch(); }
            else ConfirmDialog.Alert("추가 실패", "이미 추적 중이거나 추가할 수 없는 일감입니다.", "확인", "IconTriangleAlert");
        }

        private void ClearSearch()
        {
            _searchResults.Clear();
            SearchResultsPanel.Visibility = Visibility.Collapsed;
        }

        // ==================== 카드 조작 ====================

        private void IssueCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not TrackedIssue ri) return;
            try
            {
                // UseShellExecute is needed for the shell to open the URL with the default
                // handler. Any launch failure is swallowed, so the click simply does nothing.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Vm.RedmineTracker.IssueUrl(ri.IssueId)) { UseShellExecute = true });
            }
            catch { }
        }

        private void RemoveIssue_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true; // 카드 열기 클릭으로 전파되지 않게
            if (sender is not FrameworkElement fe || fe.Tag is not TrackedIssue ri) return;
            // The count is not refreshed here. It updates through the collection's change event
            // once Reload has hooked it.
            Vm.RedmineTracker.RemoveIssue(ri);
        }
    }
}
