/*
 * Shows the saved server list as a searchable list of rows, lets the user switch the current IP by
 * clicking a row, and supports editing, deleting, adding and drag-reordering servers. Every change
 * goes through DbIpService and is followed by RenderServers, which rebuilds all rows from freshly
 * loaded data rather than patching them. Row-to-server lookups during a drag go through
 * _cardEntries, which RenderServers replaces on each rebuild. A drag begins as a pending press,
 * becomes a ReorderDrag once the pointer passes the system drag threshold, and is finished by
 * FinishDragAsync on button release or lost capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TalkRemind_WPF.Helpers;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views;

/// <summary>
/// Zentatra Ip 패널. 서버 목록은 카드 그리드가 아닌 행(Row) 리스트로 표시된다.
/// </summary>
public partial class DbIpPanelView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Raised by the close button; the host decides how to close the panel.
    /// </summary>
    public event EventHandler? CloseRequested;
    /// <summary>
    /// Raised only after a row click has successfully switched the current IP, not after edits or
    /// reorders.
    /// </summary>
    public event EventHandler? IpChanged;

    /// <summary>
    /// Press position relative to the window root, compared against later moves to detect the drag
    /// threshold.
    /// </summary>
    private System.Windows.Point _pressOrigin;
    /// <summary>
    /// Set on press and cleared once the threshold is crossed or a drag finishes; non-null means a
    /// press may still turn into a drag.
    /// </summary>
    private CardEntry? _pendingDrag;
    private ReorderDrag<DbServer>? _drag;
    /// <summary>
    /// One entry per rendered row, in display order; replaced wholesale by RenderServers.
    /// </summary>
    private List<CardEntry> _cardEntries = new();

    private string _query = "";

    public DbIpPanelView()
    {
        InitializeComponent();
        // The search box callback stores the query and rebuilds the list, so filtering always
        // reads the latest saved data.
        new PanelSearch(SearchBox, q => { _query = q; RenderServers(); }, 180);
        PreviewMouseMove += Root_PreviewMouseMove;
        PreviewMouseLeftButtonUp += Root_PreviewMouseLeftButtonUp;
        LostMouseCapture += Root_LostMouseCapture;
    }

    public void Reload() => RenderServers();

    private void Root_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_drag != null) { _drag.Update(e); e.Handled = true; }
    }

    private async void Root_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_drag == null) return;
        e.Handled = true;
        await FinishDragAsync(commit: true);
    }

    private void Root_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Capture moving to this control itself is part of an active drag, so only losing it
        // elsewhere cancels.
        if (Mouse.Captured == this) return;
        if (_drag != null) _ = FinishDragAsync(commit: false);
    }

    private async Task FinishDragAsync(bool commit)
    {
        // _drag is cleared before awaiting so move and release events arriving during FinishAsync
        // no longer reach the finished drag.
        var drag = _drag;
        _drag = null;
        _pendingDrag = null;
        if (Mouse.Captured == this) Mouse.Capture(null);
        if (drag != null) await drag.FinishAsync(commit);
        // A committed drop re-renders so rows reflect the order the commit callback saved; a
        // cancelled one leaves the rows as they are.
        if (commit) RenderServers();
    }

    // ───── Drag ─────

    private void Card_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.Border b) return;
        var entry = _cardEntries.FirstOrDefault(en => en.Card == b);
        if (entry == default) return;

        // Press origin and pending row are only recorded here; nothing starts until movement
        // exceeds the threshold.
        _pressOrigin = e.GetPosition(null);
        _pendingDrag = entry;
    }

    private void Card_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_drag != null) return;
        if (e.LeftButton != MouseButtonState.Pressed || _pendingDrag == default) return;
        if (sender is not System.Windows.Controls.Border card) return;

        var entry = _cardEntries.FirstOrDefault(en => en.Card == card);
        if (entry == default) return;

        var pos = e.GetPosition(null);
        var diff = _pressOrigin - pos;
        // The drag starts only when either axis exceeds the system minimum, so a small jitter
        // during a click still reaches the row's click handler.
        if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance) return;

        // The first Update places the dragged row at the current pointer right away; Handled keeps
        // the move from reaching other handlers.
        if (TryStartDrag(entry)) { _drag?.Update(e); e.Handled = true; }
        // Cleared even when TryStart fails, so a failed start is not retried until the next press.
        _pendingDrag = null;
    }

    private bool TryStartDrag(CardEntry entry)
    {
        // Brings the row's layout up to date before ReorderDrag.TryStart receives its wrapper.
        entry.Wrapper.UpdateLayout();
        var cards = _cardEntries.Select(en => (en.Server, (FrameworkElement)en.Wrapper));
        // Snapshot of the rows shown when the drag started, which may be a filtered subset; the
        // commit callback indexes into it.
        var shown = _cardEntries.Select(en => en.Server).ToList();

        _drag = ReorderDrag<DbServer>.TryStart(
            ServerListPanel, cards,
            entry.Server, entry.Wrapper,
            onCommit: (_, newIdx, oldIdx) =>
            {
                var all = DbIpService.LoadServers();
                // The drag reports positions among the shown rows; they are mapped onto the full list.
                if (oldIdx < 0 || oldIdx >= shown.Count) return Task.CompletedTask;
                var moved = shown[oldIdx];
                var target = shown[Math.Clamp(newIdx, 0, shown.Count - 1)];
                // Servers are matched by both IP and name, and FindIndex takes the first match.
                oldIdx = all.FindIndex(s => s.Ip == moved.Ip && s.Name == moved.Name);
                newIdx = all.FindIndex(s => s.Ip == target.Ip && s.Name == target.Name);
                if (oldIdx < 0 || newIdx < 0) return Task.CompletedTask;
                var adjusted = Math.Clamp(newIdx, 0, Math.Max(0, all.Count - 1));
                if (adjusted == oldIdx || oldIdx >= all.Count) return Task.CompletedTask;
                var item = all[oldIdx];
                all.RemoveAt(oldIdx);
                all.Insert(adjusted, item);
                DbIpService.SaveServers(all);
                return Task.CompletedTask;
            },
            animate: false);

        // TryStart returning null means no drag began, so the row behaves like a normal press.
        return _drag != null;
    }

    // ───── Rendering ─────

    private void RenderServers()
    {
        var currentIp = DbIpService.GetCurrentIp();
        var allServers = DbIpService.LoadServers();

        if (string.IsNullOrEmpty(currentIp))
            CurrentIpText.Text = "설정되지 않음";
        else
        {
            // The header shows the saved name with the IP when a saved server has that IP,
            // otherwise the bare IP.
            var matched = allServers.FirstOrDefault(s => s.Ip == currentIp);
            CurrentIpText.Text = matched != null ? $"{matched.Name}  ({currentIp})" : currentIp;
        }

        _cardEntries = new();
        ServerListPanel.Children.Clear();

        // Case-insensitive substring match on name or IP; with an empty query the loaded list is
        // used directly.
        var displayed = _query.Length > 0
            ? allServers.Where(s => s.Name.Contains(_query, StringComparison.OrdinalIgnoreCase) ||
                                    s.Ip.Contains(_query, StringComparison.OrdinalIgnoreCase)).ToList()
            : allServers;

        if (displayed.Count == 0)
        {
            var empty = new TextBlock
            {
                Text = allServers.Count == 0 ? "+ 버튼으로 서버를 추가하세요" : "검색 결과가 없습니다",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 30, 0, 0)
            };
            empty.SetResourceReference(TextBlock.FontSizeProperty, "Fs13");
            empty.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            ServerListPanel.Children.Add(empty);
            return;
        }

        foreach (var server in displayed)
        {
            var captured = server;
            var isActive = server.Ip == currentIp;

            var card = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                ClipToBounds = true,
                Padding = new Thickness(14, 11, 14, 11)
            };
            card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            // The active row keeps its highlight brush on hover; other rows switch between panel
            // brushes. Resource references let theme changes apply without a rebuild.
            card.SetResourceReference(Border.BackgroundProperty, isActive ? "PrimarySoftBrush" : "PanelBrush");

            card.MouseEnter += (_, _) => card.SetResourceReference(Border.BackgroundProperty, isActive ? "PrimarySoftBrush" : "PanelSoftBrush");
            card.MouseLeave += (_, _) => card.SetResourceReference(Border.BackgroundProperty, isActive ? "PrimarySoftBrush" : "PanelBrush");

            var nameText = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Text = string.IsNullOrEmpty(captured.Name) ? captured.Ip : captured.Name
            };
            nameText.SetResourceReference(TextBlock.FontSizeProperty, "Fs13");
            nameText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

            var ipText = new TextBlock
            {
                Margin = new Thickness(0, 3, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Text = captured.Ip
            };
            ipText.SetResourceReference(TextBlock.FontSizeProperty, "Fs11");
            ipText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            var innerStack = new StackPanel();
            innerStack.Children.Add(nameText);
            innerStack.Children.Add(ipText);
            card.Child = innerStack;

            card.MouseLeftButtonUp += async (_, _) =>
            {
                // A drop is normally stopped earlier, since the root's release handler marks the
                // event handled.
                if (_drag != null) return;
                // The plain switch is tried first; when it fails, the elevated variant runs on a
                // worker thread so the UI stays responsive while it waits.
                if (!DbIpService.SetCurrentIp(captured.Ip))
                {
                    var ok = await Task.Run(() => DbIpService.SetCurrentIpElevated(captured.Ip));
                    if (!ok)
                    {
                        // On failure the list is not re-rendered and IpChanged is not raised.
                        ConfirmDialog.Alert("Zentatra Ip", "IP 변경이 취소되었거나 실패했습니다.", "확인", "IconTriangleAlert");
                        return;
                    }
                }
                RenderServers();
                IpChanged?.Invoke(this, EventArgs.Empty);
            };

            card.ContextMenu = MakeCardMenu(captured);
            card.PreviewMouseLeftButtonDown += Card_PreviewMouseLeftButtonDown;
            card.PreviewMouseMove += Card_PreviewMouseMove;

            // The wrapper, not the card, is what the drag moves; its bottom margin spaces the
            // rows.
            var wrapper = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            wrapper.Children.Add(card);

            _cardEntries.Add(new CardEntry(server, card, wrapper));
            ServerListPanel.Children.Add(wrapper);
        }
    }

    private System.Windows.Controls.ContextMenu MakeCardMenu(DbServer server)
    {
        var menu = new System.Windows.Controls.ContextMenu();

        var editMenuItem = new System.Windows.Controls.MenuItem
        {
            Header = "수정",
            Icon = new System.Windows.Shapes.Path
            {
                Style = (Style)FindResource("LucideMenuIcon"),
                Data = (Geometry)FindResource("IconPencil"),
                Width = 13,
                Height = 13
            }
        };
        editMenuItem.Click += (_, _) =>
        {
            var dlgResult = DbServerDialog.Show(server.Name, server.Ip);
            if (dlgResult == null) return;
            var (name, ip) = dlgResult.Value;
            var list = DbIpService.LoadServers();
            // The edit replaces the first saved entry matching the row's original IP and name.
            var idx = list.FindIndex(s => s.Ip == server.Ip && s.Name == server.Name);
            if (idx >= 0) list[idx] = new DbServer { Name = name, Ip = ip };
            DbIpService.SaveServers(list);
            RenderServers();
        };

        var deleteMenuItem = new System.Windows.Controls.MenuItem
        {
            Header = "삭제",
            Icon = new System.Windows.Shapes.Path
            {
                Style = (Style)FindResource("LucideMenuIcon"),
                Data = (Geometry)FindResource("IconTrash2"),
                Width = 13,
                Height = 13,
                Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68))
            },
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68))
        };
        deleteMenuItem.Click += (_, _) =>
        {
            var list = DbIpService.LoadServers();
            // Removes every saved entry with this IP and name, including duplicates.
            list.RemoveAll(s => s.Ip == server.Ip && s.Name == server.Name);
            DbIpService.SaveServers(list);
            RenderServers();
        };

        menu.Items.Add(editMenuItem);
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(deleteMenuItem);
        return menu;
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e) =>
        CloseRequested?.Invoke(this, EventArgs.Empty);

    private void AddServerBtn_Click(object sender, RoutedEventArgs e)
    {
        // The prompt texts are passed in the name and IP slots, where the edit action passes the
        // current values.
        var dlgResult = DbServerDialog.Show("이름을 입력하세요", "IP 주소를 입력하세요");
        if (dlgResult == null) return;
        var (name, ip) = dlgResult.Value;
        var list = DbIpService.LoadServers();
        // A server whose IP is already saved is not added again; the list is still re-rendered.
        if (!list.Any(s => s.Ip == ip))
        {
            list.Add(new DbServer { Name = name, Ip = ip });
            DbIpService.SaveServers(list);
        }
        RenderServers();
    }

    /// <summary>
    /// Links a server to its visible card, used for press lookups, and to its wrapper, which is the
    /// element the drag moves.
    /// </summary>
    private record CardEntry(DbServer Server, System.Windows.Controls.Border Card, System.Windows.Controls.Grid Wrapper);
}
