/*
 * Shows the URL shortcuts of a MainViewModel as a searchable card list, with a match counter, an
 * empty-state marker and icons fetched for each shortcut. When a view model arrives as
 * DataContext, the list is bound to its collection, a filter is attached to the collection's
 * default view, and search input stores the query, refreshes the view and recounts. Adding,
 * editing and deleting go through dialogs and then the view model, and collection changes fetch
 * icons for new items. Clicking a card or its menu item opens the URL through the shell.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalkRemind_WPF.ViewModels;
using TalkRemind_WPF.Helpers;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views;

public partial class UrlShortcutPanelView : UserControl
{
    private MainViewModel Vm => (MainViewModel)DataContext;
    /// <summary>
    /// Default collection view of the shortcuts; it is null until a MainViewModel is set as
    /// DataContext.
    /// </summary>
    private System.ComponentModel.ICollectionView _view = null!;
    public event EventHandler? CloseRequested;

    public UrlShortcutPanelView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not MainViewModel vm) return;
            UrlList.ItemsSource = vm.UrlShortcuts;
            _view = System.Windows.Data.CollectionViewSource.GetDefaultView(vm.UrlShortcuts);
            // Filtering the view, not the source, hides cards while the view model's collection
            // stays whole.
            _view.Filter = o => Match((UrlShortcut)o);
            new PanelSearch(SearchBox, q => { _query = q; _view.Refresh(); UpdateCounter(); }, 180);
            vm.UrlShortcuts.CollectionChanged += OnShortcutsChanged;
            UpdateCounter();
            _ = LoadFaviconsAsync(vm.UrlShortcuts.ToList());
        };
    }

    private void OnShortcutsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateCounter();
        if (e.NewItems != null)
            _ = LoadFaviconsAsync(e.NewItems.OfType<UrlShortcut>().ToList());
    }

    public void Reload()
    {
        UpdateCounter();
        if (DataContext is MainViewModel vm)
            _ = LoadFaviconsAsync(vm.UrlShortcuts.Where(s => s.IconSource == null).ToList());
    }

    /// <summary>
    /// Fetches icons one by one and skips items that already have one; callers discard the task.
    /// </summary>
    private static async Task LoadFaviconsAsync(IEnumerable<UrlShortcut> items)
    {
        foreach (var item in items)
        {
            if (item.IconSource == null)
                item.IconSource = await FaviconService.GetFaviconAsync(item.Url);
        }
    }

    private void UpdateCounter()
    {
        if (DataContext is not MainViewModel vm) { CountText.Text = "0건"; EmptyState.Visibility = Visibility.Visible; return; }
        // Counts with the same Match as the view filter, so the number agrees with the visible
        // cards; for example, query "git" over "GitHub" and "Docs" gives 1.
        var count = string.IsNullOrEmpty(_query) ? vm.UrlShortcuts.Count
            : vm.UrlShortcuts.Count(Match);
        CountText.Text = $"{count}건";
        EmptyState.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private string _query = "";
    /// <summary>
    /// An empty query matches every shortcut.
    /// </summary>
    private bool Match(UrlShortcut r) => string.IsNullOrEmpty(_query) ||
        ContainsQuery(r.DisplayName) || ContainsQuery(r.Url);

    private bool ContainsQuery(string s) =>
        !string.IsNullOrEmpty(s) && s.Contains(_query, StringComparison.OrdinalIgnoreCase);

    private void CloseBtn_Click(object sender, RoutedEventArgs e) =>
        CloseRequested?.Invoke(this, EventArgs.Empty);

    private async void AddBtn_Click(object sender, RoutedEventArgs e)
    {
        var shortcut = UrlShortcutDialog.ShowCreate(Window.GetWindow(this));
        if (shortcut is null) return;
        await Vm.AddUrlShortcutAsync(shortcut);
    }

    private void Card_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border border && border.Tag is UrlShortcut shortcut)
            OpenUrl(shortcut);
    }

    private void OpenUrl_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is UrlShortcut shortcut)
            OpenUrl(shortcut);
        // Marks the click handled so it stops routing to ancestor elements.
        e.Handled = true;
    }

    private async void EditUrl_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi || mi.Tag is not UrlShortcut shortcut) return;
        var updated = UrlShortcutDialog.ShowEdit(shortcut, Window.GetWindow(this));
        if (updated is null) return;
        // Gives the view model both the existing shortcut and its edited copy.
        await Vm.UpdateUrlShortcutAsync(shortcut, updated);
    }

    private async void DeleteUrl_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi || mi.Tag is not UrlShortcut shortcut) return;
        if (!ConfirmDialog.Show("URL 삭제", $"'{shortcut.DisplayName}' URL을 삭제하시겠습니까?", "삭제", "IconTrash2", true)) return;
        await Vm.DeleteUrlShortcutAsync(shortcut);
    }

    private static void OpenUrl(UrlShortcut shortcut)
    {
        try
        {
            // Shell execution lets the operating system choose the handler for the URL; any
            // failure is shown to the user as an alert with the exception message.
            Process.Start(new ProcessStartInfo(shortcut.Url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ConfirmDialog.Alert("URL 열기 실패", ex.Message);
        }
    }
}
