/*
 * Integration tests that drive SupabaseService end to end against the backend that BackendFixture
 * provides, covering sign-up and ownership, the workspace tree and memos, events and groups, and
 * per-user lists. Nearly every test starts from fx.NewUserAsync, which hands back a signed-in
 * service for a newly created user, so each test sees only its own rows and needs no cleanup.
 * Where a test needs a row the service gives no call for, it writes it straight into Postgres
 * through Npgsql and fx.ConnectionString, then reloads the profile so the service sees it. All
 * four classes join the "Backend" collection, so xUnit runs them one after another instead of in
 * parallel.
 */
using TalkRemind_WPF.Services;
using Xunit;

namespace Program.Tests;

/// <summary>Sign-up, log-in and ownership through SupabaseService against the stand-in backend.</summary>
[Collection("Backend")]
public class BackendAuthTests(BackendFixture fx)
{
    /// <summary>
    /// A new user from the fixture is already logged in with a live session, its profile carries
    /// the invite code the fixture signed up with, and admin rights are off by default.
    /// </summary>
    [Fact]
    public async Task Signup_with_invite_code_then_login_loads_the_profile()
    {
        var s = await fx.NewUserAsync();
        Assert.True(s.IsLoggedIn);
        Assert.True(s.HasActiveSession());
        Assert.Equal(BackendFixture.InviteCode, s.GetInviteCode());
        Assert.False(s.IsAdmin);
    }

    /// <summary>
    /// The name gets ten hex characters from a fresh Guid, so it cannot meet a user left by an
    /// earlier run. The message check is lowercased, so only the wording of the error matters, not
    /// its case. An unknown invite code must give false rather than an exception.
    /// </summary>
    [Fact]
    public async Task Wrong_password_and_unknown_invite_code_are_refused()
    {
        var name = "w" + Guid.NewGuid().ToString("N")[..10];
        await fx.NewUserAsync(name);
        var s = new SupabaseService();
        await s.InitializeAsync(fx.Url, fx.AnonKey);
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => s.LoginAsync(name + "@tellator.local", "not-the-password"));
        Assert.Contains("invalid login credentials", ex.Message.ToLowerInvariant());
        Assert.False(await s.ValidateInviteCodeAsync("NO-SUCH-CODE"));
    }

    /// <summary>
    /// Signing up again under a name the fixture already registered must throw, and the message has
    /// to carry the duplicate-user wording.
    /// </summary>
    [Fact]
    public async Task Signing_up_an_existing_name_is_refused()
    {
        var name = "d" + Guid.NewGuid().ToString("N")[..10];
        await fx.NewUserAsync(name);
        var s = new SupabaseService();
        await s.InitializeAsync(fx.Url, fx.AnonKey);
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => s.SignupAsync(name + "@tellator.local", BackendFixture.Password));
        Assert.Contains("user already registered", ex.Message.ToLowerInvariant());
    }

    /// <summary>
    /// The other user's rename and delete are awaited without expecting an exception. The test only
    /// requires that they change nothing: the project keeps its name, and it never shows in the
    /// other user's list.
    /// </summary>
    [Fact]
    public async Task Another_user_can_neither_see_nor_change_my_rows()
    {
        var me = await fx.NewUserAsync();
        var other = await fx.NewUserAsync();
        var p = await me.AddProjectAsync("mine");
        await other.RenameProjectAsync(p.Id, "taken");
        await other.DeleteProjectAsync(p.Id);
        Assert.Equal("mine", Assert.Single(await me.LoadProjectsAsync()).Name);
        Assert.Empty(await other.LoadProjectsAsync());
    }

    /// <summary>
    /// The admin flag is set by SQL on profiles, with the user id bound as the single positional
    /// parameter and cast to uuid. The profile is then reloaded with throwOnError before IsAdmin is
    /// checked. The growth stats must hold exactly 30 daily entries. The last two asserts check the
    /// other side: a plain user sees no dev requests, not even the one it just filed, and gets only
    /// its own profile.
    /// </summary>
    [Fact]
    public async Task Only_an_admin_reads_stats_dev_requests_and_every_profile()
    {
        var user = await fx.NewUserAsync();
        var admin = await fx.NewUserAsync();
        await using (var c = new Npgsql.NpgsqlConnection(fx.ConnectionString))
        {
            await c.OpenAsync();
            await using var cmd = new Npgsql.NpgsqlCommand("update public.profiles set is_admin = true where id = $1::uuid", c);
            cmd.Parameters.AddWithValue(admin.UserId);
            await cmd.ExecuteNonQueryAsync();
        }
        await admin.LoadProfileAsync(throwOnError: true);
        await user.EnsureProfileExistsAsync();
        await admin.EnsureProfileExistsAsync();
        await user.AddDevRequestAsync("please add dark mode");

        Assert.True(admin.IsAdmin);
        var stats = await admin.GetAdminStatsAsync();
        Assert.True(stats!.UserCount >= 2);
        Assert.Equal(30, (await admin.GetAdminGrowthStatsAsync())!.DailyStats.Count);
        Assert.NotNull(await admin.GetAdminActiveUsersAsync());
        Assert.Contains(await admin.LoadDevRequestsAsync(), r => r.Content == "please add dark mode");
        Assert.True((await admin.GetAllProfilesAsync()).Count >= 2);

        Assert.Empty(await user.LoadDevRequestsAsync());
        Assert.Single(await user.GetAllProfilesAsync());
    }

    /// <summary>
    /// The random code keeps runs apart, and the second row, the same code with -OFF, is stored
    /// inactive. Validation must refuse both the unknown key and the inactive one, and accept the
    /// active key wrapped in spaces, so the input is trimmed somewhere on the way. Registering and
    /// unregistering are each followed by a profile reload before IsTester and GetTesterKey are
    /// checked. After unregistering, the key reads back as null.
    /// </summary>
    [Fact]
    public async Task Tester_key_registers_only_when_active_and_unregisters()
    {
        var s = await fx.NewUserAsync();
        var code = "T" + Guid.NewGuid().ToString("N")[..8];
        await using (var c = new Npgsql.NpgsqlConnection(fx.ConnectionString))
        {
            await c.OpenAsync();
            // One active key, and one switched off.
            await using var cmd = new Npgsql.NpgsqlCommand("insert into public.tester_keys (code, is_active) values ($1, true), ($2, false)", c);
            cmd.Parameters.AddWithValue(code);
            cmd.Parameters.AddWithValue(code + "-OFF");
            await cmd.ExecuteNonQueryAsync();
        }
        Assert.False(await s.ValidateTesterKeyAsync("NO-SUCH-KEY"));
        Assert.False(await s.ValidateTesterKeyAsync(code + "-OFF"));
        Assert.True(await s.ValidateTesterKeyAsync(" " + code + " "));

        await s.RegisterTesterAsync(code);
        await s.LoadProfileAsync(throwOnError: true);
        Assert.True(s.IsTester);
        Assert.Equal(code, s.GetTesterKey());

        await s.UnregisterTesterAsync();
        await s.LoadProfileAsync(throwOnError: true);
        Assert.False(s.IsTester);
        Assert.Null(s.GetTesterKey());
    }
}

/// <summary>Projects, folders, rooms, trash and memos.</summary>
[Collection("Backend")]
public class BackendWorkspaceTests(BackendFixture fx)
{
    /// <summary>
    /// Walks one project, folder and room through rename, colour change, soft delete, trash and
    /// restore. Passing null to ChangeFolderColorAsync must clear the colour rather than leave
    /// #112233. After the three deletes the trash holds one entry of each type; the types are
    /// sorted before comparing, so the trash's own order does not matter. Only the project and room
    /// are restored, so the folder is the last trash entry and PermanentDeleteFolderAsync must
    /// empty the trash.
    /// </summary>
    [Fact]
    public async Task Project_folder_room_create_rename_delete_and_restore_from_trash()
    {
        var s = await fx.NewUserAsync();
        var p = await s.AddProjectAsync("P");
        var f = await s.AddFolderAsync(p.Id, "F");
        var r = await s.AddThreadRoomAsync(p.Id, f.Id, "R");
        Assert.False(string.IsNullOrEmpty(p.CreatedAt));
        await s.RenameProjectAsync(p.Id, "P2");
        await s.RenameFolderAsync(f.Id, "F2");
        await s.RenameThreadRoomAsync(r.Id, "R2");
        await s.ChangeFolderColorAsync(f.Id, "#112233");
        await s.ChangeFolderColorAsync(f.Id, null);
        Assert.Equal("P2", Assert.Single(await s.LoadProjectsAsync()).Name);
        var folder = Assert.Single(await s.LoadFoldersAsync());
        Assert.Equal("F2", folder.Name);
        Assert.Null(folder.Color);
        Assert.Equal("R2", Assert.Single(await s.LoadThreadRoomsAsync()).Title);

        await s.DeleteProjectAsync(p.Id);
        await s.DeleteFolderAsync(f.Id);
        await s.DeleteThreadRoomAsync(r.Id);
        Assert.Empty(await s.LoadProjectsAsync());
        Assert.Empty(await s.LoadThreadRoomsAsync());
        var trash = await s.LoadTrashAsync();
        Assert.Equal(new[] { "folder", "project", "thread" }, trash.Select(t => t.Type).OrderBy(t => t));

        await s.RestoreProjectAsync(p.Id);
        await s.RestoreThreadRoomAsync(r.Id);
        Assert.Single(await s.LoadProjectsAsync());
        Assert.Single(await s.LoadThreadRoomsAsync());
        await s.PermanentDeleteFolderAsync(f.Id);
        Assert.Empty(await s.LoadTrashAsync());
    }

    /// <summary>
    /// A is archived, B is locked and its created_at is set far in the past, and the load must list
    /// B before A, with A carrying ArchivedAt and B IsLocked. Both moves are then checked on
    /// reloaded rows: after F moves to B every folder is under B, and the room ends in folder G of
    /// B with pin and favourite set, compared as one tuple.
    /// </summary>
    [Fact]
    public async Task Archive_lock_reorder_move_pin_and_favourite_persist()
    {
        var s = await fx.NewUserAsync();
        var p1 = await s.AddProjectAsync("A");
        var p2 = await s.AddProjectAsync("B");
        var f = await s.AddFolderAsync(p1.Id, "F");
        var f2 = await s.AddFolderAsync(p2.Id, "G");
        var r = await s.AddThreadRoomAsync(p1.Id, f.Id, "R");
        await s.SetProjectArchivedAsync(p1.Id, true);
        await s.SetProjectLockedAsync(p2.Id, true);
        await s.SetProjectCreatedAtAsync(p2.Id, new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        var ps = await s.LoadProjectsAsync();
        Assert.Equal(new[] { "B", "A" }, ps.Select(x => x.Name));
        Assert.NotNull(ps[1].ArchivedAt);
        Assert.True(ps[0].IsLocked);

        await s.MoveFolderToProjectAsync(f.Id, p2.Id, DateTime.UtcNow);
        await s.MoveThreadRoomToFolderAsync(r.Id, p2.Id, f2.Id, DateTime.UtcNow);
        await s.SetThreadRoomPinnedAsync(r.Id, true);
        await s.SetThreadRoomFavoriteAsync(r.Id, true);
        Assert.All(await s.LoadFoldersAsync(), x => Assert.Equal(p2.Id, x.ProjectId));
        var room = Assert.Single(await s.LoadThreadRoomsAsync());
        Assert.Equal((f2.Id, p2.Id, true, true), (room.FolderId, room.ProjectId, room.Pinned, room.Favorite));
    }

    /// <summary>
    /// Three memos go into the quick-notes room; a fresh memo has a CreatedAt but no SortOrder.
    /// Paging works backwards from a created_at cursor and returns each page oldest first. With no
    /// cursor and size 2 the page is two, three. With two's CreatedAt as the cursor the next page
    /// is one, two, so the row at the cursor comes back again.
    /// </summary>
    [Fact]
    public async Task Memos_add_page_edit_check_tag_delete_and_tombstone()
    {
        var s = await fx.NewUserAsync();
        var room = await s.GetOrCreateQuickNotesRoomAsync();
        var start = DateTime.UtcNow.AddMinutes(-1).ToString("o");
        var a = await s.AddMemoAsync(room.Id, "one");
        var b = await s.AddMemoAsync(room.Id, "two");
        var c = await s.AddMemoAsync(room.Id, "three");
        Assert.NotNull(a.CreatedAt);
        Assert.Null(a.SortOrder);

        var page = await s.LoadMemoRowsPagedAsync(room.Id, null, 2);
        Assert.Equal(new[] { "two", "three" }, page.Select(m => m.Content));
        var older = await s.LoadMemoRowsPagedAsync(room.Id, page[0].CreatedAt, 2);
        Assert.Equal(new[] { "one", "two" }, older.Select(m => m.Content));

        // Every write moves updated_at forward, which the delta sync pages on.
        var watermark = c.UpdatedAt!;
        await s.UpdateMemoContentAsync(a.Id, "one!");
        await s.SetMemoCheckedAsync(b.Id, true);
        // Only a and b are written after c's updated_at, so the delta from that watermark returns
        // exactly those two, a first.
        Assert.Equal(new[] { a.Id, b.Id }, (await s.LoadMemosUpdatedSinceAsync(watermark)).Select(m => m.Id));
        var tag = await s.AddTagAsync("work", "#ff0000", 0);
        // The whole comma list is kept in TagIds and its first id in TagId. With a and c still
        // unchecked the room counts 2, and the tag counts only c. Deleting the tag must leave c's
        // TagId null.
        await s.UpdateMemoTagsAsync(c.Id, tag + ",x");
        var rows = await s.LoadMemoRowsAsync(room.Id);
        Assert.Equal("one!", rows[0].Content);
        Assert.True(rows[1].Checked);
        Assert.Equal(tag, rows[2].TagId);
        Assert.Equal(tag + ",x", rows[2].TagIds);
        Assert.Equal(2, (await s.LoadUncheckedCountsAsync())[room.Id]);
        Assert.Equal(1, (await s.LoadUncheckedTagCountsAsync())[tag!]);
        await s.DeleteTagAsync(tag!);
        Assert.Null((await s.LoadMemoRowsAsync(room.Id))[2].TagId);

        // start lies a minute before the first write, so deleting b must leave two rows and
        // exactly one tombstone since start, carrying b's id.
        await s.DeleteMemoAsync(b.Id);
        Assert.Equal(2, (await s.LoadMemoRowsAsync(room.Id)).Count);
        var tomb = Assert.Single(await s.LoadTombstonesSinceAsync(start));
        Assert.Equal(b.Id, tomb.Id);
    }

    /// <summary>
    /// All three tied memos get t3's created_at, so the first page of two cuts through the tie, and
    /// the second page's cursor is that shared time. The test requires the two pages together to
    /// hold all four memos. A second page that only served tied rows again would miss both the
    /// third tied memo and old. Distinct drops rows seen on both pages, and the sort makes the
    /// order irrelevant.
    /// </summary>
    [Fact]
    public async Task Memo_pages_move_past_a_full_page_of_rows_sharing_one_created_at()
    {
        var s = await fx.NewUserAsync();
        var room = await s.GetOrCreateQuickNotesRoomAsync();
        await s.AddMemoAsync(room.Id, "old");
        var tied = new[] { await s.AddMemoAsync(room.Id, "t1"), await s.AddMemoAsync(room.Id, "t2"), await s.AddMemoAsync(room.Id, "t3") };
        foreach (var t in tied) await s.UpdateMemoCreatedAtAsync(t.Id, tied[2].CreatedAt!);

        var page = await s.LoadMemoRowsPagedAsync(room.Id, null, 2);
        var older = await s.LoadMemoRowsPagedAsync(room.Id, page[0].CreatedAt, 2);
        Assert.Equal(new[] { "old", "t1", "t2", "t3" }, page.Concat(older).Select(m => m.Content).Distinct().OrderBy(c => c));
    }

    /// <summary>
    /// The attachment's 1234 bytes count toward the user's storage total. Deleting the room for
    /// good must bring that total back to 0 and leave one tombstone, for the memo, found with a
    /// lower bound long before the test.
    /// </summary>
    [Fact]
    public async Task Deleting_a_room_for_good_deletes_its_memos_with_tombstones()
    {
        var s = await fx.NewUserAsync();
        var p = await s.AddProjectAsync("P");
        var f = await s.AddFolderAsync(p.Id, "F");
        var r = await s.AddThreadRoomAsync(p.Id, f.Id, "R");
        var m = await s.AddMemoAsync(r.Id, "x", hasAttachment: true, attachmentBytes: 1234);
        Assert.Equal(1234, await s.GetMyStorageBytesAsync());
        await s.PermanentDeleteThreadRoomAsync(r.Id);
        Assert.Equal(0, await s.GetMyStorageBytesAsync());
        Assert.Equal(m.Id, Assert.Single(await s.LoadTombstonesSinceAsync("2000-01-01T00:00:00Z")).Id);
    }

    /// <summary>
    /// Both users subscribe to the same room id, but only the owner adds a memo, so only the
    /// owner's insert handler may fire. The completion sources run continuations asynchronously, so
    /// the awaiting test does not carry on inside the handler call. The owner's event must arrive
    /// within 10 s. The other user's handler is then given 500 ms before the test checks that
    /// nothing came, and both subscriptions are dropped at the end.
    /// </summary>
    [Fact]
    public async Task Realtime_insert_reaches_the_owner_and_no_one_else()
    {
        var s = await fx.NewUserAsync();
        var other = await fx.NewUserAsync();
        var room = await s.GetOrCreateQuickNotesRoomAsync();
        var mine = new TaskCompletionSource<MemoMessageRow>(TaskCreationOptions.RunContinuationsAsynchronously);
        var theirs = new TaskCompletionSource<MemoMessageRow>(TaskCreationOptions.RunContinuationsAsynchronously);
        await s.SubscribeMemoChangesAsync(room.Id, r => mine.TrySetResult(r), _ => { }, _ => { });
        await other.SubscribeMemoChangesAsync(room.Id, r => theirs.TrySetResult(r), _ => { }, _ => { });
        var added = await s.AddMemoAsync(room.Id, "live");
        var got = await mine.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(added.Id, got.Id);
        Assert.Equal("live", got.Content);
        await Task.Delay(500);
        Assert.False(theirs.Task.IsCompleted);
        await s.UnsubscribeMemoChangesAsync();
        await other.UnsubscribeMemoChangesAsync();
    }
}

/// <summary>Calendar events and groups.</summary>
[Collection("Backend")]
public class BackendGroupTests(BackendFixture fx)
{
    /// <summary>
    /// The event is created with a local-kind time and must read back equal. The update moves it a
    /// day later and makes it two hours long, and the reload must show the new title and start. The
    /// single event must also count as notifiable.
    /// </summary>
    [Fact]
    public async Task Events_add_update_delete()
    {
        var s = await fx.NewUserAsync();
        var start = new DateTime(2025, 3, 4, 9, 30, 0, DateTimeKind.Local);
        var e = await s.AddEventAsync("", "meeting", "room 1", start, start.AddHours(1));
        Assert.Equal(start, e.StartAt);
        await s.UpdateEventAsync(e.Id, "meeting 2", "room 2", start.AddDays(1), start.AddDays(1).AddHours(2), "");
        var loaded = Assert.Single(await s.LoadEventsAsync());
        Assert.Equal("meeting 2", loaded.Title);
        Assert.Equal(start.AddDays(1), loaded.StartAt);
        Assert.Single(await s.LoadNotifiableEventsAsync());
        await s.DeleteEventAsync(e.Id);
        Assert.Empty(await s.LoadEventsAsync());
    }

    /// <summary>
    /// The group name is trimmed of spaces, and the group gets an eight-character join code. Join
    /// failures come back as a null name with a message instead of an exception: first an unknown
    /// code, then a second join by the same member. The name passed on joining becomes the member's
    /// UserName, and the member list puts the owner first.
    /// </summary>
    [Fact]
    public async Task Group_create_join_by_code_members_shared_event_and_leave()
    {
        var owner = await fx.NewUserAsync();
        var member = await fx.NewUserAsync();
        var g = await owner.CreateGroupAsync(" team ", "#00ff00");
        Assert.NotNull(g);
        Assert.Equal("team", g!.Name);
        Assert.Equal(8, g.JoinCode.Length);

        Assert.Equal((null, "그런 참여 코드가 없습니다."), await member.JoinGroupByCodeAsync("ZZZZZZZZ"));
        Assert.Equal(("team", null), await member.JoinGroupByCodeAsync(g.JoinCode, "Bob"));
        Assert.Equal((null, "이미 참여 중인 그룹입니다."), await member.JoinGroupByCodeAsync(g.JoinCode));
        Assert.Equal("team", Assert.Single(await member.LoadMyGroupsAsync()).Name);

        var members = await owner.LoadGroupMembersAsync(g.Id);
        Assert.Equal(new[] { "owner", "member" }, members.Select(m => m.Role));
        Assert.Equal("Bob", members[1].UserName);

        // The owner's group event shows to the member, and the member may edit it; the owner then
        // sees the change with UpdatedBy set to the member. Only the owner may regenerate the
        // code, and the new code must differ. Once the member leaves, its groups and the group's
        // events vanish from its view, and the owner's list keeps one member.
        var start = DateTime.Now.AddDays(1);
        var shared = await owner.AddEventAsync("", "standup", "", start, start.AddMinutes(15), groupId: g.Id);
        var seen = Assert.Single(await member.LoadEventsAsync());
        Assert.Equal(shared.Id, seen.Id);
        await member.UpdateEventAsync(shared.Id, "standup moved", "", start, start.AddMinutes(30), "", groupId: g.Id);
        var changed = Assert.Single(await owner.LoadEventsAsync());
        Assert.Equal("standup moved", changed.Title);
        Assert.Equal(member.UserId, changed.UpdatedBy);

        Assert.Equal((null, "방장만 코드를 새로 발급할 수 있습니다."), await member.RegenerateJoinCodeAsync(g.Id));
        var (code, _) = await owner.RegenerateJoinCodeAsync(g.Id);
        Assert.NotEqual(g.JoinCode, code);

        await member.LeaveGroupAsync(g.Id);
        Assert.Empty(await member.LoadMyGroupsAsync());
        Assert.Empty(await member.LoadEventsAsync());
        Assert.Single(await owner.LoadGroupMembersAsync(g.Id));
    }

    /// <summary>
    /// Disbanding must hide the group's event from a member who could see it before.
    /// </summary>
    [Fact]
    public async Task Disbanded_group_events_are_hidden_from_members()
    {
        var owner = await fx.NewUserAsync();
        var member = await fx.NewUserAsync();
        var g = (await owner.CreateGroupAsync("crew", "#0000ff"))!;
        await member.JoinGroupByCodeAsync(g.JoinCode);
        var start = DateTime.Now.AddDays(1);
        await owner.AddEventAsync("", "review", "", start, start.AddHours(1), groupId: g.Id);
        Assert.Single(await member.LoadEventsAsync());
        await owner.DisbandGroupAsync(g.Id);
        Assert.Empty(await member.LoadEventsAsync());
    }

    /// <summary>
    /// Removal is owner-only and the owner cannot remove itself; each refusal comes back as false
    /// with a message. After the owner hands the group to the member, the new owner may remove the
    /// old one, whose group list is then empty.
    /// </summary>
    [Fact]
    public async Task Group_owner_rules_for_remove_and_transfer()
    {
        var owner = await fx.NewUserAsync();
        var member = await fx.NewUserAsync();
        var g = (await owner.CreateGroupAsync("club", "#000000"))!;
        await member.JoinGroupByCodeAsync(g.JoinCode);
        Assert.Equal((false, "방장만 내보낼 수 있습니다."), await member.RemoveGroupMemberAsync(g.Id, owner.UserId));
        Assert.Equal((false, "본인은 내보낼 수 없습니다."), await owner.RemoveGroupMemberAsync(g.Id, owner.UserId));
        Assert.Equal((true, null), await owner.TransferGroupOwnershipAsync(g.Id, member.UserId));
        Assert.True(Assert.Single(await member.LoadMyGroupsAsync()).IsOwner);
        Assert.Equal((true, null), await member.RemoveGroupMemberAsync(g.Id, owner.UserId));
        Assert.Empty(await owner.LoadMyGroupsAsync());
    }
}

/// <summary>Per-user lists and settings.</summary>
[Collection("Backend")]
public class BackendListTests(BackendFixture fx)
{
    /// <summary>
    /// b is added first with sort order 1 and a second with 0, so the load must sort by sort order
    /// rather than insertion. Renaming b to b2 keeps its place, and a keeps the id AddTagAsync
    /// returned.
    /// </summary>
    [Fact]
    public async Task Tags_keep_sort_order_and_update()
    {
        var s = await fx.NewUserAsync();
        var b = await s.AddTagAsync("b", "#2", 1);
        var a = await s.AddTagAsync("a", "#1", 0);
        await s.UpdateTagAsync(b!, "b2", "#3");
        var tags = await s.LoadTagsAsync();
        Assert.Equal(new[] { "a", "b2" }, tags.Select(t => t.Name));
        Assert.Equal(a, tags[0].Id);
    }

    /// <summary>
    /// /hi becomes /hey and moves to sort order 5, past /bye at 1, so the list reads /bye then
    /// /hey; deleting it leaves one snippet.
    /// </summary>
    [Fact]
    public async Task Snippets_add_update_delete()
    {
        var s = await fx.NewUserAsync();
        var id = await s.AddSnippetAsync("/hi", "hello", 0);
        await s.AddSnippetAsync("/bye", "goodbye", 1);
        await s.UpdateSnippetAsync(id!, "/hey", "hey there");
        await s.UpdateSnippetSortOrderAsync(id!, 5);
        var list = await s.LoadSnippetsAsync();
        Assert.Equal(new[] { "/bye", "/hey" }, list.Select(x => x.Shortcut));
        await s.DeleteSnippetAsync(id!);
        Assert.Single(await s.LoadSnippetsAsync());
    }

    /// <summary>
    /// Both timer upserts use the same card and its fixed Id, so the second replaces the first and
    /// only the name changes. A stored timer starts with RemainingSeconds equal to TotalSeconds,
    /// 180. For the timer state the later write from pc-2 wins, and its null end epoch must read
    /// back as null rather than zero.
    /// </summary>
    [Fact]
    public async Task Timers_upsert_by_id_and_timer_state_round_trips()
    {
        var s = await fx.NewUserAsync();
        var card = new TimerCard { Name = "tea", TotalSeconds = 180 };
        await s.UpsertTimerAsync(card, 0);
        card.Name = "green tea";
        await s.UpsertTimerAsync(card, 0);
        var t = Assert.Single(await s.LoadTimersAsync());
        Assert.Equal(("green tea", 180.0, 180.0), (t.Name, t.TotalSeconds, t.RemainingSeconds));
        await s.DeleteTimerAsync(card.Id);
        Assert.Empty(await s.LoadTimersAsync());

        await s.UpsertTimerStateAsync(300, 1_900_000_000, 250, false, false, "pc-1");
        await s.UpsertTimerStateAsync(300, null, 120, true, false, "pc-2");
        var st = await s.FetchTimerStateAsync();
        Assert.NotNull(st);
        Assert.Equal((null, 120.0, true, "pc-2"), (st!.EndEpoch, st.RemainingSeconds, st.Paused, st.DeviceId));
    }

    /// <summary>
    /// A new user has no settings row, so the first load gives null. The second save overwrites the
    /// first, and every field read back comes from it.
    /// </summary>
    [Fact]
    public async Task User_settings_save_and_load()
    {
        var s = await fx.NewUserAsync();
        Assert.Null(await s.LoadUserSettingsAsync());
        await s.SaveUserSettingsAsync(new UserSettingsRow { SettingsJson = "{\"a\":1}", Theme = "dark", AutoLockMinutes = 7, SendOnEnter = true });
        await s.SaveUserSettingsAsync(new UserSettingsRow { SettingsJson = "{\"a\":2}", Theme = "soft", AutoLockMinutes = 9, SendOnEnter = true });
        var row = await s.LoadUserSettingsAsync();
        Assert.Equal(("{\"a\":2}", "soft", 9, true), (row!.SettingsJson, row.Theme, row.AutoLockMinutes, row.SendOnEnter));
    }

    /// <summary>
    /// The long text is 20,000 Hangul syllables followed by +, &amp;, = and ?, characters with
    /// meaning in a URL query, and it must both store and delete by exact text. The list comes
    /// newest first: adding a again at the latest time puts it on top, ahead of the long text,
    /// instead of adding a second row.
    /// </summary>
    [Fact]
    public async Task Clipboard_history_moves_a_repeat_to_the_top_and_deletes_long_text()
    {
        var s = await fx.NewUserAsync();
        var big = new string('가', 20_000) + " + & = ?";
        await s.AddClipboardAsync("a", DateTime.UtcNow.AddMinutes(-2));
        await s.AddClipboardAsync(big, DateTime.UtcNow.AddMinutes(-1));
        await s.AddClipboardAsync("a", DateTime.UtcNow);
        Assert.Equal(new[] { "a", big }, (await s.LoadClipboardHistoryAsync()).Select(c => c.Text));
        await s.DeleteClipboardAsync(big);
        Assert.Single(await s.LoadClipboardHistoryAsync());
    }

    /// <summary>
    /// Adding #111111 a second time, now with the name one, must not make a second row. Renaming
    /// and reordering by hex are then checked together, and deleting one colour leaves the other.
    /// </summary>
    [Fact]
    public async Task Colour_history_dedups_renames_and_reorders()
    {
        var s = await fx.NewUserAsync();
        await s.AddColorAsync("#111111");
        await s.AddColorAsync("#222222", "two");
        await s.AddColorAsync("#111111", "one");
        Assert.Equal(new[] { "#111111", "#222222" }, (await s.LoadColorHistoryAsync()).Select(c => c.Hex));
        await s.RenameColorAsync("#222222", "deux");
        await s.ReorderColorsAsync(new[] { "#222222", "#111111" });
        var list = await s.LoadColorHistoryAsync();
        Assert.Equal(new[] { ("#222222", "deux"), ("#111111", "one") }, list.Select(c => (c.Hex, c.Name)));
        await s.DeleteColorAsync("#111111");
        Assert.Single(await s.LoadColorHistoryAsync());
    }

    /// <summary>
    /// Changing #111111 to the hex of the existing #222222 merges the two into one row, and that
    /// row keeps the name of the colour that moved, one.
    /// </summary>
    [Fact]
    public async Task Colour_hex_change_onto_existing_colour_leaves_one_row()
    {
        var s = await fx.NewUserAsync();
        await s.AddColorAsync("#111111", "one");
        await s.AddColorAsync("#222222", "two");
        await s.ChangeColorAsync("#111111", "#222222");
        Assert.Equal(new[] { ("#222222", "one") }, (await s.LoadColorHistoryAsync()).Select(c => (c.Hex, c.Name)));
    }

    /// <summary>
    /// Share codes are eight characters and fixed per user and room: a second upsert for room-1
    /// returns the same code with the new content and title, and another user can read it. An
    /// unknown code gives null.
    /// </summary>
    [Fact]
    public async Task Share_code_is_kept_per_room_and_readable_by_another_user()
    {
        var s = await fx.NewUserAsync();
        var other = await fx.NewUserAsync();
        var code = await s.UpsertMemoShareCodeAsync("room-1", "{\\rtf1 v1}", "notes");
        Assert.Equal(8, code.Length);
        Assert.Equal(code, await s.UpsertMemoShareCodeAsync("room-1", "{\\rtf1 v2}", "notes 2"));
        var got = await other.LoadMemoShareCodeAsync(code);
        Assert.Equal(("{\\rtf1 v2}", "notes 2"), (got!.Content, got.Title));
        Assert.Null(await other.LoadMemoShareCodeAsync("NOPE2345"));
        // Another user sharing with the same room id (none selected: "") gets a code of their own, not mine.
        var mine = await s.UpsertMemoShareCodeAsync("", "{\\rtf1 a}", "a");
        var theirs = await other.UpsertMemoShareCodeAsync("", "{\\rtf1 b}", "b");
        Assert.NotEqual(mine, theirs);
        Assert.Equal("{\\rtf1 b}", (await s.LoadMemoShareCodeAsync(theirs))?.Content);
    }

    /// <summary>
    /// A fresh room id has no notepad content, so the first load is null; the second save replaces
    /// the first.
    /// </summary>
    [Fact]
    public async Task Notepad_content_saves_over_itself()
    {
        var s = await fx.NewUserAsync();
        var room = Guid.NewGuid().ToString();
        Assert.Null(await s.LoadNotepadContentAsync(room));
        await s.SaveNotepadContentAsync(room, "[1]");
        await s.SaveNotepadContentAsync(room, "[2]");
        Assert.Equal("[2]", await s.LoadNotepadContentAsync(room));
    }
}
