/*
 * Keeps the app's list of countdown timers and stopwatches, persisted as JSON under the user's
 * application data folder and mirrored to the Supabase service when logged in. Cards track time
 * against an absolute Unix-second mark rather than by counting down, so the 250 ms dispatcher tick
 * and a reload after restart both recompute time from the clock. EnsureLoaded reads the file once
 * and starts the tick; the public mutators change a card, raise its notifications and save.
 * RefreshFromDbAsync merges the remote list into Items on the dispatcher thread after uploading
 * local-only cards, and Completed fires from the tick when a countdown ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
namespace TalkRemind_WPF.Services
{
    /// <summary>
    /// For a countdown, EndEpoch is the Unix second when it ends and RemainingSeconds the last
    /// computed or paused time left; for a stopwatch, EndEpoch is when the current run segment
    /// began and RemainingSeconds the elapsed time accumulated before it.
    /// </summary>
    public class TimerCard : INotifyPropertyChanged
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public bool IsStopwatch { get; set; }
        private string _name = "";
        public string Name { get => _name; set { _name = value; Notify(nameof(Name)); Notify(nameof(DisplayName)); } }
        private double _totalSeconds;
        public double TotalSeconds { get => _totalSeconds; set { _totalSeconds = value; Notify(nameof(TotalSeconds)); Notify(nameof(TotalText)); } }
        /// <summary>
        /// These state flags raise no notifications themselves; callers invoke NotifyState after
        /// changing them.
        /// </summary>
        public bool IsRunning { get; set; }
        public bool IsPaused { get; set; }
        public bool IsDone { get; set; }
        public long EndEpoch { get; set; }
        public double RemainingSeconds { get; set; }
        [JsonIgnore] public string DisplayName => !string.IsNullOrWhiteSpace(Name) ? Name : (IsStopwatch ? "스톱워치" : "타이머");
        [JsonIgnore] public string TotalText => Format(TimeSpan.FromSeconds(TotalSeconds));
        /// <summary>
        /// Rounds up, so a countdown with 0.3 s left still shows 00:01 until it actually ends.
        /// </summary>
        [JsonIgnore] public string RemainingText => Format(TimeSpan.FromSeconds(Math.Ceiling(Math.Max(0, RemainingSeconds))));
        /// <summary>
        /// Fraction elapsed for a countdown, e.g. 30 of 120 seconds left gives 0.75; it is 0 when
        /// there is no total, as for stopwatches.
        /// </summary>
        [JsonIgnore] public double Ratio => TotalSeconds > 0 ? Math.Clamp(1 - (RemainingSeconds / TotalSeconds), 0, 1) : 0;
        /// <summary>
        /// Stopwatch time: e.g. 40 s accumulated plus a segment started 5 s ago gives 45 s; when
        /// stopped or paused only the accumulated value is returned.
        /// </summary>
        [JsonIgnore] public double CurrentElapsed => (!IsRunning || IsPaused) ? RemainingSeconds : RemainingSeconds + Math.Max(0, (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds - EndEpoch);
        [JsonIgnore] public string ElapsedText => Format(TimeSpan.FromSeconds(Math.Floor(CurrentElapsed)));
        /// <summary>
        /// Hours show only from one hour up and do not wrap at 24, e.g. 90,061 s gives 25:01:01.
        /// </summary>
        public static string Format(TimeSpan t) => t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes:00}:{t.Seconds:00}";
        public event PropertyChangedEventHandler? PropertyChanged;
        internal void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        internal void NotifyState()
        {
            Notify(nameof(IsRunning));
            Notify(nameof(IsPaused));
            Notify(nameof(IsDone));
            Notify(nameof(RemainingText));
            Notify(nameof(Ratio));
            Notify(nameof(ElapsedText));
        }
    }
    public static class MultiTimerService
    {
        private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator", "timers.json");
        public static ObservableCollection<TimerCard> Items { get; } = new();
        public static event Action<TimerCard>? Completed;
        private static DispatcherTimer? _tick;
        private static bool _loaded;
        /// <summary>
        /// Null when the current application object isn't App; every sync call is then skipped.
        /// </summary>
        private static SupabaseService? Supa => (Application.Current as App)?.Supabase;
        /// <summary>
        /// Remote calls are fire-and-forget, and this wrapper swallows their exceptions so a
        /// network failure never disturbs local edits.
        /// </summary>
        private static async Task Safe(Task t) { try { await t; } catch { } }
        /// <summary>
        /// Marshals work onto the application dispatcher so Items is read and changed on the
        /// dispatcher thread.
        /// </summary>
        private static Task Ui(Action a) => Application.Current.Dispatcher.InvokeAsync(a).Task;
        private static void Push(TimerCard card)
        {
            var s = Supa;
            // The card's current list position is sent as its order.
            if (s != null && s.IsLoggedIn) _ = Safe(s.UpsertTimerAsync(card, Items.IndexOf(card)));
        }
        private static void PushAllOrder()
        {
            var s = Supa;
            if (s == null || !s.IsLoggedIn) return;
            // A move can shift every index, so every card is re-sent with its new position.
            for (int i = 0; i < Items.Count; i++) _ = Safe(s.UpsertTimerAsync(Items[i], i));
        }
        public static async Task RefreshFromDbAsync()
        {
            await Ui(EnsureLoaded);
            var s = Supa;
            if (s == null || !s.IsLoggedIn) return;
            try
            {
                var dbList = await s.LoadTimersAsync();
                var dbIds = new HashSet<string>(dbList.Select(d => d.Id));
                var localOnly = new List<TimerCard>();
                // Cards whose ids are absent remotely are uploaded after the remote ones, with
                // positions continuing past the remote count; e.g. 3 remote and 2 local-only cards
                // upload at 3 and 4.
                await Ui(() => localOnly.AddRange(Items.Where(l => !dbIds.Contains(l.Id))));
                for (int i = 0; i < localOnly.Count; i++)
                    await Safe(s.UpsertTimerAsync(localOnly[i], dbList.Count + i));
                await Ui(() =>
                {
                    var localById = Items.ToDictionary(c => c.Id);
                    var merged = new List<TimerCard>();
                    foreach (var d in dbList)
                    {
                        // Matching local objects are updated in place, keeping their run state; a
                        // countdown's remaining time is reset to the remote total only when it
                        // isn't running.
                        if (localById.TryGetValue(d.Id, out var existing))
                        {
                            existing.Name = d.Name;
                            existing.IsStopwatch = d.IsStopwatch;
                            if (!existing.IsStopwatch)
                            {
                                existing.TotalSeconds = d.TotalSeconds;
                                if (!existing.IsRunning) existing.RemainingSeconds = d.TotalSeconds;
                            }
                            existing.NotifyState();
                            merged.Add(existing);
                        }
                        else merged.Add(d);
                    }
                    // The merged order is remote order followed by local-only cards, so the merge
                    // drops no local card.
                    foreach (var l in localOnly) merged.Add(l);
                    Items.Clear();
                    foreach (var c in merged) Items.Add(c);
                    Save();
                });
            }
            catch { }
        }
        public static void EnsureLoaded()
        {
            if (_loaded) return;
            // The flag is set before reading, so an unreadable file is tried only once per run,
            // and the ticker starts either way.
            _loaded = true;
            try
            {
                if (File.Exists(FilePath))
                {
                    var list = JsonSerializer.Deserialize<List<TimerCard>>(File.ReadAllText(FilePath));
                    if (list != null)
                    {
                        Items.Clear();
                        foreach (var c in list)
                        {
                            RestoreRuntime(c);
                            Items.Add(c);
                        }
                    }
                }
            }
            catch { }
            EnsureTicker();
        }
        private static void RestoreRuntime(TimerCard c)
        {
            // Only running, unpaused countdowns need recomputing; paused cards keep their saved
            // remainder and stopwatches compute elapsed time from EndEpoch on read.
            if (!c.IsRunning || c.IsDone) return;
            if (c.IsPaused) return;
            if (c.IsStopwatch) return;
            var remain = DateTime.UnixEpoch.AddSeconds(c.EndEpoch) - DateTime.UtcNow;
            // A countdown that ended while the app was closed is marked done here, and Completed
            // is not raised for it.
            if (remain <= TimeSpan.Zero)
            {
                c.IsRunning = false;
                c.IsDone = true;
                c.RemainingSeconds = 0;
            }
            else c.RemainingSeconds = remain.TotalSeconds;
        }
        /// <summary>
        /// Stopwatches ignore totalSeconds and start at zero; the card is added idle and must be
        /// started separately.
        /// </summary>
        public static TimerCard Add(string name, double totalSeconds, bool isStopwatch = false)
        {
            EnsureLoaded();
            var c = new TimerCard
            {
                Name = name,
                TotalSeconds = isStopwatch ? 0 : totalSeconds,
                RemainingSeconds = isStopwatch ? 0 : totalSeconds,
                IsStopwatch = isStopwatch,
            };
            Items.Add(c);
            Save();
            Push(c);
            return c;
        }
        /// <summary>
        /// A running countdown keeps its current end time, while an idle one is re-armed to the new
        /// total and cleared of done.
        /// </summary>
        public static void Update(TimerCard card, string name, double totalSeconds)
        {
            card.Name = name;
            if (!card.IsStopwatch)
            {
                card.TotalSeconds = totalSeconds;
                if (!card.IsRunning)
                {
                    card.RemainingSeconds = totalSeconds;
                    card.IsDone = false;
                }
            }
            card.NotifyState();
            Save();
            Push(card);
        }
        public static void Remove(TimerCard card)
        {
            // Saving and the remote delete happen only if the card was actually in the list.
            if (Items.Remove(card))
            {
                Save();
                var s = Supa;
                if (s != null && s.IsLoggedIn) _ = Safe(s.DeleteTimerAsync(card.Id));
            }
        }
        public static void Reorder(TimerCard card, int newIndex)
        {
            var oldIndex = Items.IndexOf(card);
            if (oldIndex < 0) return;
            // An index past either end is clamped into the list.
            newIndex = Math.Clamp(newIndex, 0, Items.Count - 1);
            if (oldIndex == newIndex) return;
            Items.Move(oldIndex, newIndex);
            Save();
            PushAllOrder();
        }
        /// <summary>
        /// Restarts from the full duration even if the card was paused or done; run state is saved
        /// to the file but not pushed remotely.
        /// </summary>
        public static void Start(TimerCard card)
        {
            var epochNow = (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
            card.IsRunning = true;
            card.IsPaused = false;
            card.IsDone = false;
            if (card.IsStopwatch)
            {
                card.RemainingSeconds = 0;
                card.EndEpoch = epochNow;
            }
            else
            {
                card.RemainingSeconds = card.TotalSeconds;
                card.EndEpoch = epochNow + (long)card.TotalSeconds;
            }
            card.NotifyState();
            EnsureTicker();
            Save();
        }
        public static void TogglePause(TimerCard card)
        {
            if (!card.IsRunning || card.IsDone) return;
            var epochNow = (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
            // Elapsed time is read before IsPaused flips, because CurrentElapsed depends on the
            // pre-toggle state.
            var elapsed = card.CurrentElapsed;
            card.IsPaused = !card.IsPaused;
            if (card.IsStopwatch)
            {
                if (card.IsPaused) card.RemainingSeconds = elapsed;
                else card.EndEpoch = epochNow;
            }
            else if (card.IsPaused)
            {
                // Pausing a countdown freezes the seconds left until EndEpoch.
                card.RemainingSeconds = Math.Max(0, (DateTime.UnixEpoch.AddSeconds(card.EndEpoch) - DateTime.UtcNow).TotalSeconds);
            }
            else
            {
                // Resuming sets a new end from the frozen remainder rounded up, e.g. 12.4 s left
                // ends 13 s from now.
                card.EndEpoch = epochNow + (long)Math.Ceiling(card.RemainingSeconds);
            }
            card.NotifyState();
            Save();
        }
        public static void Reset(TimerCard card)
        {
            card.IsRunning = false;
            card.IsPaused = false;
            card.IsDone = false;
            // Stopwatches go back to zero and countdowns to their full total.
            card.RemainingSeconds = card.IsStopwatch ? 0 : card.TotalSeconds;
            card.NotifyState();
            Save();
        }
        private static void EnsureTicker()
        {
            if (_tick != null) return;
            // Created once; it keeps ticking even when no card is running.
            _tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _tick.Tick += (_, _) => TickAll();
            _tick.Start();
        }
        private static void TickAll()
        {
            bool anyDone = false;
            foreach (var c in Items)
            {
                // Stopwatches only need their text refreshed, since elapsed time is computed on
                // read.
                if (!c.IsRunning || c.IsPaused || c.IsDone) continue;
                if (c.IsStopwatch)
                {
                    c.Notify(nameof(TimerCard.ElapsedText));
                    continue;
                }
                var remain = DateTime.UnixEpoch.AddSeconds(c.EndEpoch) - DateTime.UtcNow;
                // Completion is judged from the clock, so a tick delayed past the end still
                // finishes the card.
                if (remain <= TimeSpan.Zero)
                {
                    c.RemainingSeconds = 0;
                    c.IsRunning = false;
                    c.IsDone = true;
                    c.NotifyState();
                    anyDone = true;
                    // Completed is raised for each finished card during the same pass.
                    Completed?.Invoke(c);
                }
                else
                {
                    c.RemainingSeconds = remain.TotalSeconds;
                    c.Notify(nameof(TimerCard.RemainingText));
                    c.Notify(nameof(TimerCard.Ratio));
                }
            }
            // The tick writes the file only when a card finished, not on every update.
            if (anyDone) Save();
        }
        private static void Save()
        {
            try
            {
                // Write errors are swallowed; state stays in memory and is written again on the
                // next save.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(Items));
            }
            catch { }
        }
    }
}
