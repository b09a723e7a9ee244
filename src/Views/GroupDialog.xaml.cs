/*
 * Runs a modal window for the user's groups: it lists them, shows the selected group's join code
 * and members, and lets the user create, join, leave or disband groups. Each action calls a method
 * on the app's Supabase object, then reloads the group or member list and writes the outcome to
 * the status line. `ReloadGroupsAsync` rebuilds the group list and picks a selection, which raises
 * `GroupList_SelectionChanged`; that handler fills the detail panel and then loads that group's
 * members. Any action that alters groups sets `Changed`, which the opener reads after
 * `ShowDialogFor` returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Views;

/// <summary>
/// 그룹 관리 창.
///
/// 주 경로는 "코드를 보낸다": 방장이 아니어도 참여 코드로
/// 그룹에 들어간다. 방장은 코드를 재발급할 수 있다.
/// </summary>
public partial class GroupDialog : Window
{
    /// <summary>그룹을 만들거나 참여했는지. 메인 창이 목록을 새로 받는다.</summary>
    public bool Changed { get; private set; }

    /// <summary>
    /// One list instance bound to GroupList; reloads clear and refill it rather than replacing it.
    /// </summary>
    private readonly List<Group> _groups = new();

    public GroupDialog()
    {
        InitializeComponent();
        // The first load runs once the window has loaded, so the list controls exist before they
        // are filled.
        Loaded += async (_, _) => await ReloadGroupsAsync();
    }

    /// <summary>메인 창의 그룹 관리 창. 소유 창을 지정해 띄운다.</summary>
    public static GroupDialog ShowDialogFor(Window owner)
    {
        // ShowDialog blocks until the window closes, so the returned dialog's Changed already
        // holds the final result.
        var dlg = new GroupDialog { Owner = owner };
        dlg.ShowDialog();
        return dlg;
    }

    private static App CurrentApp => (App)Application.Current;

    // ── 그룹 목록 ──

    /// <summary>선택을 id로 잡아 목록을 새로 받는다.</summary>
    private async Task ReloadGroupsAsync(string? selectId = null)
    {
        // Capture the id before the list is rebuilt, because resetting ItemsSource drops the
        // current selection.
        var keep = selectId ?? (GroupList.SelectedItem as Group)?.Id;
        List<Group> fresh;
        // A failed load is treated as an empty list, so the window shows the empty-groups text
        // instead of an error.
        try { fresh = await CurrentApp.Supabase.LoadMyGroupsAsync(); }
        catch { fresh = new List<Group>(); }

        _groups.Clear();
        _groups.AddRange(fresh);
        // The same list instance is reassigned, so ItemsSource is nulled first to make the control
        // re-read its items.
        GroupList.ItemsSource = null;
        GroupList.ItemsSource = _groups;
        GroupEmptyText.Visibility = _groups.Count > 0 ? Visibility.Collapsed : Visibility.Visible;

        // Prefer the kept id, else the first group; for example, if the group with id "b" is gone
        // after leaving it, the first remaining group is selected.
        var target = _groups.FirstOrDefault(g => g.Id == keep) ?? _groups.FirstOrDefault();
        GroupList.SelectedItem = target;
        // With nothing to select, the detail panel is hidden here directly, since no selection
        // change may occur to hide it.
        if (target == null) ShowDetail(null);
    }

    private void ShowDetail(Group? group)
    {
        if (group == null)
        {
            DetailPanel.Visibility = Visibility.Collapsed;
            NoSelectionText.Visibility = Visibility.Visible;
            return;
        }

        NoSelectionText.Visibility = Visibility.Collapsed;
        DetailPanel.Visibility = Visibility.Visible;
        DetailNameText.Text = group.Name;
        JoinCodeValue.Text = group.JoinCode;
        // Only the owner sees the button for issuing a new code.
        RegenCodeBtn.Visibility = group.IsOwner ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task ReloadMembersAsync(Group group)
    {
        List<GroupMember> members;
        // Load failures give an empty member list instead of an exception.
        try { members = await CurrentApp.Supabase.LoadGroupMembersAsync(group.Id); }
        catch { members = new List<GroupMember>(); }

        var me = CurrentApp.Supabase.UserId;
        foreach (var m in members)
        {
            m.IsMe = m.UserId == me;
            // A row can be removed only when the viewer owns the group and the row is neither the
            // owner nor the viewer; for example, the owner sees this set on other members' rows
            // but not on their own.
            m.IsRemovable = group.IsOwner && !m.IsOwner && !m.IsMe;
        }

        MemberList.ItemsSource = members;
        // Writes the loaded count back onto the group object so the group list can show it.
        group.MemberCount = members.Count;
    }

    private async void GroupList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var group = GroupList.SelectedItem as Group;
        ShowDetail(group);
        // Members are loaded only after the detail panel shows a real group.
        if (group != null) await ReloadMembersAsync(group);
    }

    // ── 만들기 ──

    private async void CreateGroupBtn_Click(object sender, RoutedEventArgs e)
        => await CreateGroupAsync();

    private async Task CreateGroupAsync()
    {
        var raw = NewGroupBox.Text.Trim();
        // Trimmed blank input creates nothing and returns focus to the box.
        if (string.IsNullOrWhiteSpace(raw)) { NewGroupBox.Focus(); return; }

        SetStatus("그룹을 만드는 중…");
        try
        {
            // A null result counts as failure, the same as an exception.
            var created = await CurrentApp.Supabase.CreateGroupAsync(raw, null);
            if (created == null)
            {
                SetStatus("그룹을 만들지 못했습니다.");
                return;
            }
            NewGroupBox.Text = "";
            Changed = true;
            // Reload and select the new group by its id.
            await ReloadGroupsAsync(created.Id);
            SetStatus($"'{created.Name}' 그룹을 만들었습니다.");
        }
        catch
        {
            SetStatus("그룹을 만들지 못했습니다.");
        }
    }

    private async void NewGroupBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        e.Handled = true;
        // Enter in the name box does the same as the create button; Handled keeps the key from
        // going further.
        await CreateGroupAsync();
    }

    // ── 코드 ──

    private void CopyCodeBtn_Click(object sender, RoutedEventArgs e)
    {
        var text = JoinCodeValue.Text;
        // With no code shown there is nothing to copy.
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            // Clipboard access can throw; the catch turns that into a status message.
            Clipboard.SetText(text);
            SetStatus("참여 코드를 복사했습니다.");
        }
        catch { SetStatus("복사하지 못했습니다."); }
    }

    private async void RegenCodeBtn_Click(object sender, RoutedEventArgs e)
    {
        if (GroupList.SelectedItem is not Group group) return;
        string? name = group.Name;
        if (!ConfirmDialog.Show("코드 재발급",
            $"'{name}' 그룹의 참여 코드를 새로 발급할까요?\n지금 코드로는 더 이상 참여할 수 없습니다.",
            "재발급", "IconRotateCcw", false)) return;

        SetStatus("코드를 새로 발급하는 중…");
        try
        {
            // A null code means failure; the returned error text is shown if present, otherwise a
            // default message.
            var (code, error) = await CurrentApp.Supabase.RegenerateJoinCodeAsync(group.Id);
            if (code == null)
            {
                SetStatus(error ?? "코드를 새로 발급하지 못했습니다.");
                return;
            }
            // Update both the model and the shown text, so a later copy uses the new code.
            group.JoinCode = code;
            JoinCodeValue.Text = code;
            SetStatus("참여 코드를 새로 발급했습니다.");
        }
        catch
        {
            SetStatus("코드를 새로 발급하지 못했습니다.");
        }
    }

    private async void JoinBtn_Click(object sender, RoutedEventArgs e)
        => await JoinByCodeAsync();

    private async void JoinCodeBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        e.Handled = true;
        await JoinByCodeAsync();
    }

    private async Task JoinByCodeAsync()
    {
        var code = JoinCodeBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(code)) { JoinCodeBox.Focus(); return; }

        var name = PromptDialog.Show("그룹에서 쓸 이름",
            "이 그룹의 그룹원들에게 보일 이름입니다.\n비우면 계정 아이디로 표시됩니다.",
            "", 20, requireInput: false, owner: this);
        // Null means the prompt was cancelled; an empty string continues, because input is
        // optional here.
        if (name == null) return;   // 취소

        SetStatus("그룹에 참여하는 중…");
        try
        {
            var (joinedName, error) = await CurrentApp.Supabase.JoinGroupByCodeAsync(code, name);
            if (joinedName == null)
            {
                SetStatus(error ?? "참여에 실패했습니다.");
                return;
            }
            JoinCodeBox.Text = "";
            Changed = true;
            // Without an id, the reload keeps the current selection or falls back to the first
            // group.
            await ReloadGroupsAsync();
            SetStatus($"'{joinedName}' 그룹에 참여했습니다.");
        }
        catch
        {
            SetStatus("참여에 실패했습니다.");
        }
    }

    // ── 그룹원 행 액션 ──

    private async void RenameMemberMenu_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag carries the member of that row; menus without a member do nothing.
        if ((sender as FrameworkElement)?.Tag is not GroupMember member) return;
        if (GroupList.SelectedItem is not Group group) return;

        var input = PromptDialog.Show("이름 변경",
            $"'{group.Name}' 그룹에서 다른 그룹원에게 보일 이름입니다.\n비우면 계정 아이디로 돌아갑니다.",
            member.UserName, 20, requireInput: false, owner: this);
        if (input == null) return;

        SetStatus("이름을 바꾸는 중…");
        try
        {
            // The call sets the current user's display name in this group, then the member list is
            // reloaded to show it.
            await CurrentApp.Supabase.SetMyGroupDisplayNameAsync(group.Id, input);
            await ReloadMembersAsync(group);
            SetStatus("이름을 바꿨습니다.");
        }
        catch
        {
            SetStatus("이름을 바꾸지 못했습니다.");
        }
    }

    private void NewGroupBox_TextChanged(object sender, TextChangedEventArgs e)
        => NewGroupPlaceholder.Visibility = string.IsNullOrEmpty(NewGroupBox.Text) ? Visibility.Visible : Visibility.Collapsed;

    private void JoinCodeBox_TextChanged(object sender, TextChangedEventArgs e)
        => JoinCodePlaceholder.Visibility = string.IsNullOrEmpty(JoinCodeBox.Text) ? Visibility.Visible : Visibility.Collapsed;

    private async void RemoveMemberMenu_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not GroupMember member) return;
        if (GroupList.SelectedItem is not Group group) return;

        if (!ConfirmDialog.Show("그룹원 내보내기",
            $"{member.UserName}님을 '{group.Name}' 그룹에서 내보낼까요?\n그 사람에게서 이 그룹의 일정이 보이지 않게 됩니다.",
            "내보내기", "IconLogOut", true, null, false)) return;

        SetStatus("내보내는 중…");
        try
        {
            // Removal affects only the member list, so Changed is not set and the group list is
            // not reloaded.
            var (ok, error) = await CurrentApp.Supabase.RemoveGroupMemberAsync(group.Id, member.UserId);
            if (!ok)
            {
                SetStatus(error ?? "내보내지 못했습니다.");
                return;
            }
            await ReloadMembersAsync(group);
            SetStatus($"{member.UserName}님을 내보냈습니다.");
        }
        catch
        {
            SetStatus("내보내지 못했습니다.");
        }
    }

    private async void TransferOwnerMenu_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not GroupMember member) return;
        if (GroupList.SelectedItem is not Group group) return;

        if (!ConfirmDialog.Show("방장 넘기기",
            $"'{group.Name}' 그룹의 방장을 {member.UserName}님에게 넘길까요?\n넘기고 나면 나는 일반 그룹원이 됩니다.",
            "넘기기", "IconUserRound", false, null, false)) return;

        SetStatus("방장을 넘기는 중…");
        try
        {
            var (ok, error) = await CurrentApp.Supabase.TransferGroupOwnershipAsync(
                group.Id, member.UserId);
            if (!ok)
            {
                SetStatus(error ?? "방장을 넘기지 못했습니다.");
                return;
            }
            // Ownership changed, so the groups are reloaded; the fresh Group objects carry the new
            // IsOwner value, and reselecting by id refreshes the detail panel and code button.
            Changed = true;
            await ReloadGroupsAsync(group.Id);
            SetStatus($"{member.UserName}님에게 방장을 넘겼습니다.");
        }
        catch
        {
            SetStatus("방장을 넘기지 못했습니다.");
        }
    }

    private async void LeaveGroupMenu_Click(object sender, RoutedEventArgs e)
    {
        // Here the Tag carries a group, not a member.
        if ((sender as FrameworkElement)?.Tag is not Group group) return;

        // The owner's choice disbands the group; anyone else only leaves it. The confirm text,
        // button label and extra name argument follow this flag.
        bool isOwner = group.IsOwner;
        if (!ConfirmDialog.Show(
            isOwner ? "그룹 해체" : "그룹 탈퇴",
            isOwner
                ? $"'{group.Name}' 그룹을 해체할까요?\n그룹원 모두에게서 이 그룹의 일정이 보이지 않게 됩니다."
                : $"'{group.Name}' 그룹에서 나갈까요?\n이 그룹의 일정은 더 이상 보이지 않습니다.",
            isOwner ? "해체" : "나가기", "IconLogOut", true,
            isOwner ? group.Name : null, false)) return;

        try
        {
            if (isOwner) await CurrentApp.Supabase.DisbandGroupAsync(group.Id);
            else await CurrentApp.Supabase.LeaveGroupAsync(group.Id);
            Changed = true;
            // The group may be gone, so the reload falls back to the first remaining group or the
            // empty view.
            await ReloadGroupsAsync();
            SetStatus(isOwner ? "그룹을 해체했습니다." : "그룹에서 나왔습니다.");
        }
        catch
        {
            SetStatus(isOwner ? "그룹을 해체하지 못했습니다." : "그룹에서 나가지 못했습니다.");
        }
    }

    // ── 공용 ──

    private void SetStatus(string text) => StatusText.Text = text;

    private void Header_DragMove(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove needs the button held down, so release events are ignored.
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Escape) return;
        // Handled keeps Escape from reaching other controls before the window closes.
        e.Handled = true;
        Close();
    }
}
