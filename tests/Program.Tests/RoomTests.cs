using System.Text.Json;
using TalkRemind_WPF;
using TalkRemind_WPF.Behaviors;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using Xunit;

namespace Program.Tests;

/// <summary>The memo room's blocks (to-do, timer), without a backend.</summary>
public class RoomBlockTests
{
    [Fact]
    public void Todo_block_formats_parses_back_and_toggles_one_item()
    {
        var content = TodoBlockParser.Format("장보기", new[] { new TodoBlockParser.TodoItem("우유", false), new TodoBlockParser.TodoItem("빵", true) });

        var parsed = TodoBlockParser.TryParse(content);
        Assert.True(parsed.IsTodo);
        Assert.Equal("장보기", parsed.Title);
        Assert.Equal(new[] { ("우유", false), ("빵", true) }, parsed.Items.Select(i => (i.Text, i.Done)));
        Assert.False(TimerBlockParser.TryParse(content).IsTimer);

        var toggled = TodoBlockParser.TryParse(TodoBlockParser.ToggleItem(content, 0));
        Assert.Equal(new[] { true, true }, toggled.Items.Select(i => i.Done));
        Assert.Equal("장보기", toggled.Title);
        Assert.Null(TodoBlockParser.ToggleItem(content, 2));
        Assert.Equal("[todo] 장보기 1/2", TodoBlockParser.ToPreviewText(parsed));
    }

    [Fact]
    public void Timer_block_formats_and_parses_back_and_displays_short_or_long()
    {
        var duration = new TimeSpan(1, 30, 5);
        var parsed = TimerBlockParser.TryParse(TimerBlockParser.Format(duration));
        Assert.True(parsed.IsTimer);
        Assert.Equal(duration, parsed.Duration);
        Assert.Equal("1:30:05", TimerBlockParser.DisplayText(duration));
        Assert.Equal("05:00", TimerBlockParser.DisplayText(TimeSpan.FromMinutes(5)));
        Assert.False(TimerBlockParser.TryParse("```timer\nsoon\n```").IsTimer);
        Assert.False(TimerBlockParser.TryParse(TodoBlockParser.Format("", [])).IsTimer);
    }
}

/// <summary>The room's send, attachment, tag and snippet paths against the stand-in backend.</summary>
[Collection("Backend")]
public class RoomBackendTests(BackendFixture fx)
{
    private static readonly App TestApp = new();

    /// <summary>Signs a user in as the app's backend session; R2UploadService finds the object store through appsettings.json.</summary>
    private async Task<SupabaseService> SignInAsync()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new { ObjectStore = new { Url = fx.Url + "/storage" } }));
        var s = await fx.NewUserAsync();
        TestApp.Supabase = s;
        System.Windows.Application.Current = TestApp;
        return s;
    }

    private static async Task WaitUntilAsync(Func<Task<bool>> done)
    {
        for (int i = 0; i < 100 && !await done(); i++) await Task.Delay(50);
        Assert.True(await done());
    }

    [Fact]
    public async Task Attachment_upload_presign_and_delete_against_the_object_store()
    {
        var s = await SignInAsync();
        var room = await s.GetOrCreateQuickNotesRoomAsync();
        var file = Path.Combine(Path.GetTempPath(), $"room-test-{Guid.NewGuid():N}.txt");
        await File.WriteAllTextAsync(file, "첨부 내용");
        using var http = new HttpClient();

        var url = await R2UploadService.UploadAsync(file, room.Id, "text/plain");
        Assert.Equal("첨부 내용", await http.GetStringAsync(url));

        var signed = await R2UploadService.PresignAsync(url);
        Assert.NotNull(signed);
        var exp = long.Parse(new Uri(signed!).Query.Split('&').Single(p => p.TrimStart('?').StartsWith("exp=")).Split('=')[1]);
        Assert.True(exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        Assert.Equal("첨부 내용", await http.GetStringAsync(signed));
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, (await http.GetAsync(signed!.Replace("sig=", "sig=0"))).StatusCode);

        await R2UploadService.DeleteAsync(url);
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.GetAsync(url)).StatusCode);
        Assert.Null(await R2UploadService.PresignAsync(url));
    }

    [Fact]
    public async Task Upload_over_the_users_quota_is_refused_but_for_the_exempt_account_and_another_user_can_neither_share_nor_delete_the_file()
    {
        var owner = await SignInAsync();
        var room = await owner.GetOrCreateQuickNotesRoomAsync();
        var file = Path.Combine(Path.GetTempPath(), $"room-test-{Guid.NewGuid():N}.bin");
        await File.WriteAllBytesAsync(file, new byte[3000]);
        var url = await R2UploadService.UploadAsync(file, room.Id, "application/octet-stream");

        var quota = StandIn.ObjectStoreRoutes.QuotaBytes;
        StandIn.ObjectStoreRoutes.QuotaBytes = 5000;
        try
        {
            await Assert.ThrowsAsync<StorageQuotaExceededException>(() => R2UploadService.UploadAsync(file, room.Id, "application/octet-stream"));
            // The account the app exempts from the limits (ID "uploadadmin") is not charged by the store either.
            var exempt = await fx.NewUserAsync("UploadAdmin");
            TestApp.Supabase = exempt;
            Assert.True(exempt.IsUploadLimitExempt);
            await R2UploadService.UploadAsync(file, room.Id, "application/octet-stream");
            await R2UploadService.UploadAsync(file, room.Id, "application/octet-stream");
            // The same ID on another domain is charged like any other account.
            var outsider = await fx.NewUserAsync("uploadadmin@example.com");
            TestApp.Supabase = outsider;
            Assert.False(outsider.IsUploadLimitExempt);
            await R2UploadService.UploadAsync(file, room.Id, "application/octet-stream");
            await Assert.ThrowsAsync<StorageQuotaExceededException>(() => R2UploadService.UploadAsync(file, room.Id, "application/octet-stream"));
            TestApp.Supabase = owner;
        }
        finally { StandIn.ObjectStoreRoutes.QuotaBytes = quota; }

        TestApp.Supabase = await fx.NewUserAsync();
        Assert.Null(await R2UploadService.PresignAsync(url));
        await R2UploadService.DeleteAsync(url);
        using var http = new HttpClient();
        Assert.Equal(3000, (await http.GetByteArrayAsync(url)).Length);
    }

    [Fact]
    public async Task Tag_reorder_is_kept_in_the_list_and_saved_as_sort_order()
    {
        var s = await SignInAsync();
        await TagService.RefreshFromDbAsync();
        foreach (var n in new[] { "일", "이", "삼" }) TagService.Add(new TagItem { Name = n, Color = "#888888" });
        await WaitUntilAsync(async () => (await s.LoadTagsAsync()).Count == 3 && TagService.Items.All(t => t.Id != ""));

        TagService.Reorder(TagService.Items[2], 0);
        Assert.Equal(new[] { "삼", "일", "이" }, TagService.Items.Select(t => t.Name));
        await WaitUntilAsync(async () => (await s.LoadTagsAsync()).Select(t => t.Name).SequenceEqual(new[] { "삼", "일", "이" }));
        Assert.Same(TagService.Items[0], TagService.GetById(TagService.Items[0].Id));
    }

    [Fact]
    public async Task Snippet_reorder_is_saved_and_shortcuts_stay_unique_ignoring_case()
    {
        var s = await SignInAsync();
        await SnippetService.RefreshFromDbAsync();
        SnippetService.Add(new SnippetItem { Shortcut = "hi", Content = "안녕하세요" });
        SnippetService.Add(new SnippetItem { Shortcut = "bye", Content = "안녕히 가세요" });
        await WaitUntilAsync(async () => (await s.LoadSnippetsAsync()).Count == 2 && SnippetService.Items.All(i => i.Id != ""));

        SnippetService.Reorder(SnippetService.Items[1], 0);
        await WaitUntilAsync(async () => (await s.LoadSnippetsAsync()).Select(i => i.Shortcut).SequenceEqual(new[] { "bye", "hi" }));
        Assert.False(SnippetService.IsShortcutAvailable("HI", null));
        Assert.True(SnippetService.IsShortcutAvailable("HI", SnippetService.Items.Single(i => i.Shortcut == "hi").Id));
    }
}
