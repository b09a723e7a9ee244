using System.Collections.Concurrent;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.Services.Claude;
using TalkRemind_WPF.Services.Terminal;
using Xunit;

namespace Program.Tests;

/// <summary>Tests that change PATH run alone, so no other test sees the CLI stand-in appear or vanish.</summary>
[CollectionDefinition("AgentCli", DisableParallelization = true)]
public class AgentCliCollection { }

/// <summary>AI-chat rooms: ClaudeAgentSessionManager driving the agent-CLI stand-in (stubs/AgentCli, built as "claude").</summary>
[Collection("AgentCli")]
public class RoomsAiChatTests
{
    private static readonly string StandInDir = FindStandInDir();
    private static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH") ?? "";

    public RoomsAiChatTests() =>
        Environment.SetEnvironmentVariable("PATH", StandInDir + Path.PathSeparator + OriginalPath);

    /// <summary>The stand-in's build output (the test project references it, so it is built first).</summary>
    private static string FindStandInDir()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "AgentCli", "AgentCli.csproj"))) dir = dir.Parent;
        var bin = Path.Combine(dir!.FullName, "stubs", "AgentCli", "bin");
        var exe = OperatingSystem.IsWindows() ? "claude.exe" : "claude";
        return Directory.EnumerateFiles(bin, exe, SearchOption.AllDirectories)
            .Select(f => new FileInfo(f)).OrderByDescending(f => f.LastWriteTimeUtc).First().DirectoryName!;
    }

    private sealed class Turn
    {
        public readonly ConcurrentQueue<string> Deltas = new();
        public readonly ConcurrentQueue<string> Events = new();
        public string? ToolName, ToolResult, Error;
        public ClaudeTurnStats Stats;
        public readonly TaskCompletionSource<string?> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Turn(ClaudeAgentSession s)
        {
            s.TextDelta += d => Deltas.Enqueue(d);
            s.ToolStarted += (_, name) => ToolName = name;
            s.ToolResult += (_, text, _) => ToolResult = text;
            s.ErrorOccurred += e => { Error = e; Events.Enqueue("error"); };
            s.TurnStatsUpdated += st => { Stats = st; Events.Enqueue("stats"); };
            s.TurnCompleted += r => { Events.Enqueue("done"); Done.TrySetResult(r); };
        }

        public static async Task<Turn> RunAsync(ClaudeAgentSession s, string text)
        {
            var t = new Turn(s);
            s.SendUserText(text);
            await t.Done.Task.WaitAsync(TimeSpan.FromSeconds(30));
            return t;
        }
    }

    private static string NewRoom()
    {
        var room = "room-" + Guid.NewGuid().ToString("N");
        SettingsService.SaveAiChatRoomDir(room, Path.GetTempPath());
        return room;
    }

    [Fact]
    public async Task Ai_chat_turn_streams_text_runs_a_tool_and_reports_result_and_stats()
    {
        var room = NewRoom();
        var session = ClaudeAgentSessionManager.Instance.GetOrCreate(room);
        try
        {
            Assert.NotNull(session);
            var turn = await Turn.RunAsync(session!, "hello agent world");

            Assert.Equal("Your message has 3 words and 17 characters.", await turn.Done.Task);
            Assert.Contains("Your message has 3 words and 17 characters.", string.Concat(turn.Deltas));
            Assert.Equal("WordCount", turn.ToolName);
            Assert.Equal("words=3 chars=17 lines=1", turn.ToolResult);
            Assert.Null(turn.Error);
            Assert.Equal(2, turn.Stats.NumTurns);
            Assert.Equal("stand-in-model", turn.Stats.ModelId);
            Assert.Equal(200_000, turn.Stats.ContextWindow);
            Assert.True(turn.Stats.OutputTokens > 0 && turn.Stats.CostUsd > 0);
        }
        finally { ClaudeAgentSessionManager.Instance.DisposeRoom(room); }
    }

    [Fact]
    public async Task Error_result_is_reported_before_the_turn_ends()
    {
        var room = NewRoom();
        var session = ClaudeAgentSessionManager.Instance.GetOrCreate(room)!;
        try
        {
            var turn = await Turn.RunAsync(session, "/no-such-command");
            Assert.Equal("Unknown slash command: /no-such-command", turn.Error);
            Assert.Equal(["error", "stats", "done"], turn.Events.ToArray());
        }
        finally { ClaudeAgentSessionManager.Instance.DisposeRoom(room); }
    }

    [Fact]
    public async Task Restarted_room_resumes_the_same_conversation()
    {
        var room = NewRoom();
        try
        {
            var first = await Turn.RunAsync(ClaudeAgentSessionManager.Instance.GetOrCreate(room)!, "one two three four");
            ClaudeAgentSessionManager.Instance.RestartRoom(room);

            // The second process must be started with --resume (the stand-in refuses a reused --session-id)
            // and carries the first turn's context.
            var second = await Turn.RunAsync(ClaudeAgentSessionManager.Instance.GetOrCreate(room)!, "five");
            Assert.Null(second.Error);
            Assert.True(second.Stats.ContextTokens > first.Stats.ContextTokens);
        }
        finally { ClaudeAgentSessionManager.Instance.DisposeRoom(room); }
    }

    [Fact]
    public void Missing_cli_is_reported_as_missing()
    {
        var empty = Directory.CreateTempSubdirectory("no-cli-").FullName;
        Environment.SetEnvironmentVariable("PATH", empty);
        try
        {
            Assert.False(ClaudeCliDetector.IsInstalled());
            Assert.Null(ClaudeAgentSessionManager.Instance.GetOrCreate(NewRoom()));
        }
        finally { Environment.SetEnvironmentVariable("PATH", StandInDir + Path.PathSeparator + OriginalPath); }
    }
}

/// <summary>Sticky notes and the memo timer's synced state, through SupabaseService against the stand-in backend
/// (StickyNoteService and TimerPopup themselves use WPF and are not linked here).</summary>
[Collection("Backend")]
public class RoomsBackendTests(BackendFixture fx)
{
    [Fact]
    public async Task Sticky_notes_are_added_edited_reordered_and_deleted()
    {
        var supa = await fx.NewUserAsync();
        var a = await supa.AddStickyNoteAsync("first");
        var b = await supa.AddStickyNoteAsync("second");
        var c = await supa.AddStickyNoteAsync("third");

        await supa.UpdateStickyNoteContentAsync(a.Id, "본문\n둘째 줄");
        await supa.UpdateStickyNoteTitleAsync(b.Id, "renamed");
        await supa.UpdateStickyNoteBoundsAsync(a.Id, 10, 20, 300, 200);
        // As StickyNoteService.ReorderAsync does: every note's sort_order becomes its position.
        await supa.UpdateStickyNoteSortOrderAsync(b.Id, 0);
        await supa.UpdateStickyNoteSortOrderAsync(a.Id, 1);
        await supa.UpdateStickyNoteSortOrderAsync(c.Id, 2);
        await supa.SoftDeleteStickyNoteAsync(c.Id);

        var rows = await supa.LoadStickyNotesAsync();
        Assert.Equal([b.Id, a.Id], rows.Select(r => r.Id));
        Assert.Equal("renamed", rows[0].Title);
        Assert.Equal("본문\n둘째 줄", rows[1].Content);
        Assert.Equal(300, rows[1].FloatWidth);
    }
}

/// <summary>The timer panel's cards: MultiTimerService with WpfShims' thread-pool ticker.</summary>
public class RoomsTimerTests
{
    [Fact]
    public async Task Timer_card_added_and_started_ticks_to_done_and_is_saved()
    {
        var card = MultiTimerService.Add("차 우리기", 1);
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<TimerCard> onDone = c => { if (c == card) done.TrySetResult(); };
        MultiTimerService.Completed += onDone;
        try
        {
            MultiTimerService.Start(card);
            Assert.True(card.IsRunning);
            await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(card.IsDone);
            Assert.False(card.IsRunning);
            Assert.Equal(0, card.RemainingSeconds);

            // The tick saves right after raising Completed.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator", "timers.json");
            TimerCard? saved = null;
            for (int i = 0; i < 40 && saved?.IsDone != true; i++)
            {
                await Task.Delay(50);
                try { saved = System.Text.Json.JsonSerializer.Deserialize<List<TimerCard>>(File.ReadAllText(path))?.SingleOrDefault(c => c.Id == card.Id); }
                catch (IOException) { }
            }
            Assert.NotNull(saved);
            Assert.True(saved!.IsDone);
            Assert.Equal(("차 우리기", 1.0, false), (saved.Name, saved.TotalSeconds, saved.IsStopwatch));
        }
        finally
        {
            MultiTimerService.Completed -= onDone;
            MultiTimerService.Remove(card);
        }
    }
}
