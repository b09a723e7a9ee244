/*
 * Checks sticky notes through SupabaseService on a fresh user: adding, editing text and bounds,
 * reordering by sort_order and soft deletion. It also runs MultiTimerService timer cards through
 * the thread-pool ticker, until a countdown card completes and is written to timers.json, and
 * pauses a stopwatch.
 */
using TalkRemind_WPF.Services;
using Xunit;

namespace Program.Tests;

/// <summary>Sticky notes and the memo timer's synced state, through SupabaseService against the stand-in backend
/// (StickyNoteService and TimerPopup themselves use WPF and are not linked here).</summary>
[Collection("Backend")]
public class RoomsBackendTests(BackendFixture fx)
{
    [Fact]
    public async Task Sticky_notes_are_added_edited_reordered_and_deleted()
    {
        // A fresh user means LoadStickyNotesAsync returns only the three notes added here.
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
        // The soft-deleted note drops out of the load, which leaves b then a in sort_order.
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
        // The card counts down one second, so it completes within the 10 s wait.
        var card = MultiTimerService.Add("차 우리기", 1);
        // Continuations run asynchronously so the test does not resume on the ticker thread while
        // Completed is being raised.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Completed is static and fires for any card, so only this card ends the wait.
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
            // This polls up to 40 times at 50 ms for a saved copy marked done, and skips reads
            // that hit the file while it is being written.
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
            // The card is removed in finally so the static service does not keep it for later
            // tests.
            MultiTimerService.Remove(card);
        }
    }

    [Fact]
    public void Pausing_a_stopwatch_keeps_the_time_since_its_last_resume()
    {
        var card = MultiTimerService.Add("", 0, isStopwatch: true);
        try
        {
            MultiTimerService.Start(card);
            card.EndEpoch -= 30; // started 30 s ago
            MultiTimerService.TogglePause(card);
            Assert.True(card.IsPaused);
            // For a paused stopwatch, RemainingSeconds holds the elapsed time; the 30 to 40 range
            // allows for delay between the steps.
            Assert.InRange(card.RemainingSeconds, 30, 40);
        }
        finally { MultiTimerService.Remove(card); }
    }
}
