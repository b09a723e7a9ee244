/*
 * Runs a per-room chat with the CLI agent. It binds the transcript that the shared session manager
 * keeps for the active room and sends what the user types. Streamed session events (text, tool
 * calls, stats, rate limits, errors, exit) are folded into the assistant message that is still
 * being written, and the transcript is saved when the turn ends. `_wired` records which session
 * instance this view subscribed to for each room, so a session that exits or is replaced gets
 * rewired on the next send or prewarm. Slash input either opens local pickers that save a room
 * setting and restart that room's session, or goes to the CLI as text. Session handlers pass
 * through OnUi before they touch view state, and the status footer is rebuilt whenever model,
 * effort, turn stats or rate limits change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.Services.Claude;
using TalkRemind_WPF.Services.Terminal;

namespace TalkRemind_WPF.Views
{
    /// <summary>
    /// AI chat view: one Claude CLI session per room, owned by ClaudeAgentSessionManager.
    /// This control renders the transcript, streams replies and shows the status footer.
    /// </summary>
    public partial class AiChatHostView : UserControl
    {
        /// <summary>
        /// The manager is a singleton, so every view instance shares its sessions, transcripts,
        /// slash commands and metadata, while the dictionaries below belong to this view only.
        /// </summary>
        private static ClaudeAgentSessionManager Manager => ClaudeAgentSessionManager.Instance;

        // Effort shown when the room has none set.
        private const string DefaultEffort = "medium";
        /// <summary>
        /// Hex colors for the footer runs, which become frozen brushes through Brush.
        /// </summary>
        private const string ClrSep = "#93A4B8", ClrCtx = "#34D399", ClrTime = "#60A5FA",
                             ClrWeek = "#A78BFA", ClrTok = "#E2E8F0", ClrEffDefault = "#CBD5E1";

        /// <summary>
        /// Footer run colors. Frozen brushes are cached so repeated footer
        /// refreshes do not allocate new brushes.
        /// </summary>
        private static readonly Dictionary<string, Brush> _brushCache = new();
        /// <summary>
        /// Returns one frozen brush per exact hex string and builds it on first use. The cache is
        /// static and keyed by the string as written, so each distinct spelling of a color gets its
        /// own entry.
        /// </summary>
        private static Brush Brush(string hex)
        {
            if (_brushCache.TryGetValue(hex, out var b)) return b;
            var sb = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // A frozen brush cannot be modified after this point, which lets the same instance be
            // shared by every Run that uses the color.
            sb.Freeze();
            _brushCache[hex] = sb;
            return sb;
        }

        /// <summary>
        /// Maps a room to the assistant message that is still receiving output. A key here means
        /// the room has a turn in flight. FinishTurn and NewConversation remove the key, and events
        /// for a room with no entry are dropped.
        /// </summary>
        private readonly Dictionary<string, AiChatMessage> _streaming = new();
        /// <summary>
        /// Maps a room to the exact session instance this view subscribed to. EnsureSession and
        /// PrewarmSession compare it by reference with the manager's current session, so a session
        /// is not subscribed twice and a replaced one gets fresh handlers.
        /// </summary>
        private readonly Dictionary<string, ClaudeAgentSession> _wired = new();
        private readonly Dictionary<string, ClaudeTurnStats> _lastStats = new();
        /// <summary>
        /// Rooms whose model, effort or agent changed during a running turn. FinishTurn restarts
        /// them after the turn instead of cutting the turn off.
        /// </summary>
        private readonly HashSet<string> _pendingRestart = new();
        /// <summary>
        /// For each room, maps a rate-limit type to its reset time in Unix seconds, as reported by
        /// that room's session.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, long>> _rateLimits = new();
        /// <summary>
        /// App-wide fallback limits filled by the one-off probe session. The field is static, so it
        /// is shared by all instances of this view.
        /// </summary>
        private static readonly Dictionary<string, long> _appRateLimits = new();
        private string? _activeRoom;

        /// <summary>
        /// Tracks only the active room; ShowAiChat recomputes it from `_streaming` on every room
        /// switch. It blocks Enter from sending and lets Escape interrupt.
        /// </summary>
        private bool _sending;
        private bool _lastQuestionOpen;
        /// <summary>
        /// Static, and set before any check that can fail, so the probe is attempted at most once
        /// per process even when it cannot start.
        /// </summary>
        private static bool _rateProbeStarted;
        /// <summary>
        /// Pick handler for whichever choice menu is open; each call to ShowChoiceMenu replaces it.
        /// </summary>
        private Action<string>? _choiceCallback;

        public AiChatHostView()
        {
            // Manager metadata can change from a session's own thread, so the footer refresh is
            // routed through OnUi.
            InitializeComponent();
            // The context/token footer chip reads manager-owned metadata.
            Manager.MetaChanged += () => OnUi(UpdateFooter);
        }

        /// <summary>Switches the view to a room; the session is prewarmed
        /// once the view has been laid out.</summary>
        public void ShowAiChat(string roomId)
        {
            // The room is set before the CLI check, so later calls such as UpdateFooter still know
            // the room even when only the notice is shown.
            _activeRoom = roomId;
            // When the CLI is missing, the list is cleared and the notice is shown. The deferred
            // prewarm and rate probe below are skipped.
            if (!ClaudeCliDetector.IsInstalled())
            {
                MsgList.ItemsSource = null;
                ShowNotice("claude CLI가 설치되어 있지 않습니다.\n\nhttps://claude.com/claude-code 에서 설치한 뒤\n앱을 다시 실행해 주세요.");
                return;
            }
            NoticeOverlay.Visibility = Visibility.Collapsed;

            // Binds the manager's own transcript list, so the messages SendCurrent adds and the
            // streamed text appended to them reach the same collection the list displays.
            MsgList.ItemsSource = Manager.GetTranscript(roomId);
            // `_sending` is kept per view rather than per room, so it is rebuilt from whether this
            // room still has a streaming message.
            SetSending(_streaming.ContainsKey(roomId));

            // The panel snaps shut without animation on a room switch, so it never shows the
            // previous room's question.
            if (_lastQuestionOpen) CloseLastQuestion(animate: false);
            UpdateLastQuestion();
            UpdateFooter();

            // Queued at Background priority so it runs after the new transcript has been laid out,
            // which lets ScrollToBottom reach the real end.
            Dispatcher.BeginInvoke(() =>
            {
                // Another ShowAiChat may have switched rooms before this callback ran; in that
                // case focusing and prewarming for the old room is skipped.
                if (_activeRoom != roomId) return;
                InputBox.Focus();
                ScrollToBottom();
                // Start the session early so its slash commands and metadata are loaded.
                PrewarmSession(roomId);
                EnsureRateProbe();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        private void ShowNotice(string message)
        {
            NoticeText.Text = message;
            NoticeOverlay.Visibility = Visibility.Visible;
        }

        // ---- top-bar "last question" panel ----

        /// <summary>Top-bar toggle used by MainWindow's AI status button.</summary>
        public bool IsLastQuestionOpen => _lastQuestionOpen;
        /// <summary>
        /// Returns the state after the toggle so the caller can update its button.
        /// </summary>
        public bool ToggleLastQuestion()
        {
            if (_lastQuestionOpen) CloseLastQuestion();
            else OpenLastQuestion();
            return _lastQuestionOpen;
        }

        private void UpdateLastQuestion()
        {
            if (_activeRoom == null) { LastQuestionText.Text = ""; return; }
            // Uses the newest user message in the active room's transcript, and placeholder text
            // when there is none.
            var lastUser = Manager.GetTranscript(_activeRoom).LastOrDefault(m => m.IsUser);
            LastQuestionText.Text = lastUser?.Content ?? "(아직 질문이 없습니다)";
        }

        private void OpenLastQuestion()
        {
            if (_lastQuestionOpen) return;
            UpdateLastQuestion();
            _lastQuestionOpen = true;

            // A running height animation would override the local Height value, so it is removed
            // before the natural height is measured.
            LastQuestionPanel.BeginAnimation(FrameworkElement.HeightProperty, null);
            // NaN makes the height automatic. UpdateLayout then measures the panel so ActualHeight
            // holds its content height, with 60 as a fallback when the measure gives zero.
            LastQuestionPanel.Height = double.NaN;
            LastQuestionPanel.Visibility = Visibility.Visible;
            LastQuestionPanel.UpdateLayout();
            double target = LastQuestionPanel.ActualHeight > 0 ? LastQuestionPanel.ActualHeight : 60;

            // Height is set to zero first so the panel does not flash at full size before the
            // animation grows it from 0 to the target over 200 ms.
            LastQuestionPanel.Height = 0;
            var anim = new System.Windows.Media.Animation.DoubleAnimation(
                0, target, new Duration(TimeSpan.FromMilliseconds(200)))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase
              { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
            // When the animation ends it is removed and the height goes back to automatic, so
            // later text changes resize the panel instead of staying at the animated value.
            anim.Completed += (_, _) =>
            {
                LastQuestionPanel.BeginAnimation(FrameworkElement.HeightProperty, null);
                LastQuestionPanel.Height = double.NaN;
            };
            LastQuestionPanel.BeginAnimation(FrameworkElement.HeightProperty, anim);
        }

        private void CloseLastQuestion(bool animate = true)
        {
            _lastQuestionOpen = false;
            // The non-animated path is used on room switches. It drops any animation and collapses
            // the panel straight away.
            if (!animate)
            {
                LastQuestionPanel.BeginAnimation(FrameworkElement.HeightProperty, null);
                LastQuestionPanel.Visibility = Visibility.Collapsed;
                LastQuestionPanel.Height = double.NaN;
                return;
            }
            // A panel that is already hidden has nothing to animate, and the flag above is already
            // cleared.
            if (LastQuestionPanel.Visibility != Visibility.Visible) return;

            // The current rendered height is read before the animation is removed, then pinned as
            // the local value, so the shrink starts from where the panel is with no jump.
            double current = LastQuestionPanel.ActualHeight > 0 ? LastQuestionPanel.ActualHeight : 60;
            LastQuestionPanel.BeginAnimation(FrameworkElement.HeightProperty, null);
            LastQuestionPanel.Height = current;
            var anim = new System.Windows.Media.Animation.DoubleAnimation(
                current, 0, new Duration(TimeSpan.FromMilliseconds(180)))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase
              { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn } };
            // Collapses the panel when the shrink ends and restores automatic height, so the next
            // OpenLastQuestion measures the content again.
            anim.Completed += (_, _) =>
            {
                LastQuestionPanel.Visibility = Visibility.Collapsed;
                LastQuestionPanel.BeginAnimation(FrameworkElement.HeightProperty, null);
                LastQuestionPanel.Height = double.NaN;
            };
            LastQuestionPanel.BeginAnimation(FrameworkElement.HeightProperty, anim);
        }

        // ---- slash-command autocomplete ----

        private void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While the overlay is open, navigation keys go to whichever list is showing, and the
            // choice list wins over the slash list. Keys not listed here fall through to the
            // normal handling below.
            if (SlashOverlay.Visibility == Visibility.Visible)
            {
                var list = ChoiceList.Visibility == Visibility.Visible ? (ItemsControl)ChoiceList : SlashList;
                switch (e.Key)
                {
                    case Key.Up: MoveListSelection(list, -1); e.Handled = true; return;
                    case Key.Down: MoveListSelection(list, 1); e.Handled = true; return;
                    case Key.Escape: HideSlashMenu(); e.Handled = true; return;
                    // Tab and Enter accept the selected item. The method returns in every case, so
                    // Enter never sends while the overlay is open. With nothing selected, Handled
                    // stays false and the key reaches the text box.
                    case Key.Tab:
                    case Key.Enter:
                        if (ChoiceList.Visibility == Visibility.Visible)
                        {
                            if (ChoiceList.SelectedItem is ChoiceItem c) { AcceptChoice(c); e.Handled = true; }
                        }
                        else if (SlashList.SelectedItem is SlashMatchItem m) { AcceptSlash(m.Full); e.Handled = true; }
                        return;
                }
            }

            // Escape interrupts a running turn.
            if (e.Key == Key.Escape && _sending)
            {
                // Only asks the active room's session to interrupt. `_sending` is cleared later by
                // FinishTurn or NewConversation.
                if (_activeRoom != null) Manager.Get(_activeRoom)?.Interrupt();
                e.Handled = true;
                return;
            }

            // Enter sends unless Shift is held.
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                // Plain Enter is always consumed so it never inserts a newline, and it sends only
                // when no turn is running. Shift+Enter skips this branch and reaches the text box.
                e.Handled = true;
                if (!_sending) SendCurrent();
            }
        }

        private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The menu is shown only for a single token that starts with "/" and has no space or
            // newline. Typing the space after a command therefore closes it.
            var text = InputBox.Text;
            bool active = text.StartsWith("/") && text.Length >= 1
                       && !text.Contains(' ') && !text.Contains('\n');
            if (active)
            {
                // For "/mo" the token is "mo". CLI commands starting with it, ignoring case, are
                // sorted, given a "/" prefix and joined by the matching local commands.
                var token = text.Substring(1);
                var matches = Manager.SlashCommands
                    .Where(c => c.StartsWith(token, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                    .Select(c => "/" + c)
                    .ToList();
                // Local commands are inserted at the front when they match the typed prefix and
                // the CLI did not already list them. Because each is inserted at index 0, a bare
                // "/" puts them on top as /clear, /model, /effort, /agent.
                foreach (var extra in new[] { "/agent", "/effort", "/model", "/clear" })
                    if (extra.StartsWith(text, StringComparison.OrdinalIgnoreCase) && !matches.Contains(extra))
                        matches.Insert(0, extra);
                if (matches.Count > 0)
                {
                    // Each item is split into the typed part and the rest. For "/mo" and "/model",
                    // Match is "/mo" and Suffix is "del".
                    SlashList.ItemsSource = matches.Select(m => new SlashMatchItem(m, m.Substring(0, 1 + token.Length),
                        m.Length > 1 + token.Length ? m.Substring(1 + token.Length) : "")).ToList();
                    SlashList.SelectedIndex = 0;
                    SlashOverlay.Visibility = Visibility.Visible;
                    return;
                }
            }
            HideSlashMenu();
        }

        /// <summary>
        /// Moves the selection with wrap-around. With no selection (-1), Down lands on 0 and Up
        /// lands on the last item, since -2 wraps to count - 1. Controls that are not ListBoxes are
        /// left unchanged.
        /// </summary>
        private void MoveListSelection(ItemsControl list, int delta)
        {
            var count = list.Items.Count;
            if (count == 0) return;
            var current = -1;
            if (list is ListBox lb)
            {
                current = lb.SelectedIndex;
                int next = current + delta;
                if (next < 0) next = count - 1;
                if (next >= count) next = 0;
                lb.SelectedIndex = next;
                lb.ScrollIntoView(lb.SelectedItem);
            }
        }

        /// <summary>
        /// Local commands run right away. Any other command is put back in the box with a trailing
        /// space so arguments can follow, and that space also keeps the slash menu closed.
        /// </summary>
        private void AcceptSlash(string cmd)
        {
            HideSlashMenu();
            InputBox.Clear();
            if (TryHandleLocalSlash(cmd))
            {
                return;
            }
            InputBox.Text = cmd + " ";
            InputBox.CaretIndex = InputBox.Text.Length;
            InputBox.Focus();
        }

        /// <summary>/clear, /new and the model, effort and agent pickers are
        /// handled locally; everything else is sent to the CLI via SendUserText.</summary>
        private bool TryHandleLocalSlash(string text)
        {
            // Compares the trimmed text exactly, so "/model opus" is not local and goes to the
            // CLI. The click handlers are given null event args.
            switch (text.Trim())
            {
                case "/clear":
                case "/new":
                    NewConversation();
                    return true;
                case "/model":
                    ModelChip_Click(this, null!);
                    return true;
                case "/effort":
                    EffortChip_Click(this, null!);
                    return true;
                case "/agent":
                    AgentChip_Click(this, null!);
                    return true;
                default:
                    return false;
            }
        }

        private void SlashList_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (SlashList.SelectedItem is SlashMatchItem m) AcceptSlash(m.Full);
        }

        private void HideSlashMenu()
        {
            // Resets the overlay to slash mode, because ShowChoiceMenu hides SlashList and shows
            // ChoiceList in the same overlay.
            if (SlashOverlay.Visibility == Visibility.Visible)
            {
                SlashOverlay.Visibility = Visibility.Collapsed;
                SlashList.Visibility = Visibility.Visible;
                ChoiceList.Visibility = Visibility.Collapsed;
            }
        }

        // ---- send → stream → persist ----

        private void SendCurrent()
        {
            // Does nothing with no active room or only whitespace. The text that is sent and
            // stored is the trimmed text.
            var roomId = _activeRoom;
            if (roomId == null) return;
            var text = InputBox.Text.Trim();
            if (text.Length == 0) return;

            // The raw text and caret are saved because the box is cleared before the local-command
            // check. If the input is not local it is restored, so a failed EnsureSession leaves
            // the user's text in place.
            var raw = InputBox.Text;
            var caret = InputBox.CaretIndex;
            InputBox.Clear();
            HideSlashMenu();
            if (TryHandleLocalSlash(text))
            {
                return;
            }
            InputBox.Text = raw;
            InputBox.CaretIndex = caret;

            var session = EnsureSession(roomId);
            if (session == null) return;

            // The box is cleared only once a session exists.
            InputBox.Clear();
            HideSlashMenu();

            // The user message and an empty streaming assistant message share one UTC timestamp.
            // The assistant message is registered in `_streaming`, so text and tool events for
            // this room are added to it.
            var transcript = Manager.GetTranscript(roomId);
            var now = DateTime.UtcNow.ToString("o");
            transcript.Add(new AiChatMessage { Role = "user", Content = text, CreatedAt = now });
            var assistant = new AiChatMessage { Role = "assistant", IsStreaming = true, CreatedAt = now };
            transcript.Add(assistant);
            _streaming[roomId] = assistant;
            if (_lastQuestionOpen) UpdateLastQuestion();
            SetSending(true);
            // Saved before the text is sent, so the user message is kept even if the session fails
            // mid-turn.
            Manager.SaveTranscript(roomId);

            session.SendUserText(text);
            ScrollToBottom();
        }

        /// <summary>Status probe: ask CLI a tiny "ok" turn and wait for its
        /// rate-limit envelope. The session is disposed as soon as usage arrives
        /// or the turn ends.</summary>
        private void EnsureRateProbe()
        {
            // Starts a throwaway session in the user profile folder with a fresh id, only to learn
            // rate-limit reset times before any room has reported them.
            if (_rateProbeStarted) return;
            _rateProbeStarted = true;
            var path = ClaudeCliDetector.ResolvePath();
            if (path == null) return;
            var projectDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            ClaudeAgentSession? probe;
            try
            {
                probe = ClaudeAgentSession.Start(path, projectDir, Guid.NewGuid().ToString(), false);
            }
            catch (Exception)
            {
                return;
            }
            // The first rate-limit event disposes the probe. Entries with an empty type or a
            // non-positive reset time are ignored, and valid ones are stored in the static
            // fallback on the UI thread.
            probe.RateLimitUpdated += rl =>
            {
                Dispose(probe);
                if (string.IsNullOrEmpty(rl.RateLimitType) || rl.ResetsAt <= 0) return;
                OnUi(() =>
                {
                    _appRateLimits[rl.RateLimitType] = rl.ResetsAt;
                    UpdateFooter();
                });
            };
            // Turn end and errors also dispose the probe, so Dispose can be reached from several
            // events. The helper swallows exceptions on every call.
            probe.TurnCompleted += _ => Dispose(probe);
            probe.ErrorOccurred += _ => Dispose(probe);
            try
            {
                probe.SendUserText("ok");
            }
            catch (Exception)
            {
                Dispose(probe);
            }

            void Dispose(ClaudeAgentSession s)
            {
                try { s.Dispose(); } catch (Exception) { }
            }
        }

        /// <summary>Return a live runtime, creating/resuming it as needed.</summary>
        private ClaudeAgentSession? EnsureSession(string roomId)
        {
            // The existing session is reused only when it is alive and is the same instance this
            // view subscribed to. Otherwise the manager supplies one through GetOrCreate, and it
            // is wired here.
            var existing = Manager.Get(roomId);
            if (existing != null && existing.IsAlive && _wired.TryGetValue(roomId, out var wired)
                && ReferenceEquals(wired, existing))
                return existing;

            var session = Manager.GetOrCreate(roomId);
            if (session == null)
            {
                // Shown only on send. PrewarmSession fails silently in the same situation.
                ShowNotice("claude CLI를 시작할 수 없습니다.\n\nclaude CLI 설치 및 로그인(claude login) 상태를 확인해 주세요.");
                return null;
            }
            WireSession(roomId, session);
            return session;
        }

        private void PrewarmSession(string roomId)
        {
            // Same reuse check as EnsureSession, but it ends with Initialize, which loads slash
            // commands and metadata without sending a prompt.
            var existing = Manager.Get(roomId);
            if (existing != null && existing.IsAlive && _wired.TryGetValue(roomId, out var wired)
                && ReferenceEquals(wired, existing))
            {
                existing.Initialize();
                return;
            }
            var session = Manager.GetOrCreate(roomId);
            if (session == null) return;
            WireSession(roomId, session);
            session.Initialize();
        }

        private void WireSession(string roomId, ClaudeAgentSession session)
        {
            // Every handler below captures roomId, so events from rooms in the background update
            // their own messages and stats. Only the active room scrolls or refreshes the footer.
            _wired[roomId] = session;
            // Slash commands and metadata are stored on the manager, not per room, so the last
            // session to report them sets them for every room.
            session.SlashCommandsLoaded += cmds => OnUi(() => Manager.SetSlashCommands(cmds));
            session.MetaLoaded += meta => OnUi(() => { Manager.SetMeta(meta); if (roomId == _activeRoom) UpdateFooter(); });
            session.TurnStatsUpdated += stats => OnUi(() =>
            {
                _lastStats[roomId] = stats;
                if (roomId == _activeRoom) UpdateFooter();
            });
            // Ignores entries with no type or a non-positive reset time, and builds the room's map
            // on first use.
            session.RateLimitUpdated += rl => OnUi(() =>
            {
                if (string.IsNullOrEmpty(rl.RateLimitType) || rl.ResetsAt <= 0) return;
                if (!_rateLimits.TryGetValue(roomId, out var perRoom))
                    _rateLimits[roomId] = perRoom = new Dictionary<string, long>();
                perRoom[rl.RateLimitType] = rl.ResetsAt;
                if (roomId == _activeRoom) UpdateFooter();
            });
            // Text that arrives when the room has no streaming message, for example after
            // NewConversation, is dropped.
            session.TextDelta += s => OnUi(() =>
            {
                if (_streaming.TryGetValue(roomId, out var m))
                {
                    m.Content += s;
                    if (roomId == _activeRoom) ScrollToBottom();
                }
                // 다른 방의 스트리밍은 화면에 보이지 않으므로 스크롤하지 않음
            });
            session.ToolStarted += (id, name) => OnUi(() =>
            {
                if (_streaming.TryGetValue(roomId, out var m))
                {
                    m.ToolActivities.Add(new AiToolActivity { Id = id, Name = name, Running = true });
                    m.NotifyToolsChanged();
                    if (roomId == _activeRoom) ScrollToBottom();
                }
            });
            // Finds the newest activity with this id. Summary and diff are rebuilt from the full
            // JSON each time input arrives.
            session.ToolInput += (id, json) => OnUi(() =>
            {
                if (_streaming.TryGetValue(roomId, out var m) &&
                    m.ToolActivities.LastOrDefault(t => t.Id == id) is { } act)
                {
                    act.InputFull = json;
                    act.InputSummary = SummarizeToolInput(act.Name, json);
                    BuildDiff(act, json);
                }
            });
            session.ToolResult += (id, text, isError) => OnUi(() =>
            {
                if (_streaming.TryGetValue(roomId, out var m) &&
                    m.ToolActivities.LastOrDefault(t => t.Id == id) is { } act)
                {
                    act.Running = false;
                    act.IsError = isError;
                    var norm = (text ?? "").Replace("\r\n", "\n");
                    // Successful Read results get their line count appended once. The check for
                    // the existing suffix stops a second append. "a\nb\nc" counts 3 lines, and a
                    // trailing newline adds one: "a\n" counts 2.
                    if (act.Name == "Read" && !isError)
                    {
                        int lines = norm.Length == 0 ? 0 : norm.Split('\n').Length;
                        if (lines > 0 && !act.InputSummary.Contains("줄)"))
                            act.InputSummary += $" ({lines}줄)";
                    }
                    // The stored result is the trimmed text, cut at 4000 characters.
                    act.Result = Preview(norm, 4000);
                }
            });
            session.TurnCompleted += _ => OnUi(() => FinishTurn(roomId, null));
            session.ErrorOccurred += msg => OnUi(() => FinishTurn(roomId, msg));
            // Removing the wiring makes the next send or prewarm get a session again. If a turn
            // was in flight, it is closed with a message that includes the session's LastError
            // when one is set.
            session.Exited += () => OnUi(() =>
            {
                _wired.Remove(roomId);
                if (_streaming.ContainsKey(roomId))
                {
                    var detail = session.LastError;
                    var msg = string.IsNullOrEmpty(detail)
                        ? "세션이 종료되었습니다. 다시 전송하면 대화가 복원됩니다."
                        : "세션이 종료되었습니다.\n\n원인: " + detail + "\n\n다시 전송하면 대화가 복원됩니다.";
                    FinishTurn(roomId, msg);
                }
            });
        }

        private void FinishTurn(string roomId, string? error)
        {
            // Safe to run when the turn is already finished. The first call marks the message
            // done, stops every tool spinner, records any error and drops it from `_streaming`.
            if (_streaming.TryGetValue(roomId, out var m))
            {
                m.IsStreaming = false;
                foreach (var t in m.ToolActivities) t.Running = false;
                if (error != null) m.Error = error;
                _streaming.Remove(roomId);
            }
            // Saves on every call, even when nothing was streaming.
            Manager.SaveTranscript(roomId);
            // A model, effort or agent change made mid-turn is applied here, after the turn's
            // output has been stored.
            if (_pendingRestart.Remove(roomId)) Manager.RestartRoom(roomId);
            if (roomId == _activeRoom) { SetSending(false); ScrollToBottom(); }
        }

        private void SetSending(bool sending)
        {
            _sending = sending;
        }

        /// <summary>"/clear" / "/new": drop current CLI session resume and transcript.</summary>
        public void NewConversation()
        {
            // `_wired` and `_streaming` are cleared before ResetRoom, so late events from the old
            // session find no message to write into and the next send gets a session again.
            if (_activeRoom == null) return;
            var roomId = _activeRoom;
            _wired.Remove(roomId);
            _streaming.Remove(roomId);
            Manager.ResetRoom(roomId);
            // Rebinds to the transcript the manager returns after the reset.
            MsgList.ItemsSource = Manager.GetTranscript(roomId);
            SetSending(false);
            UpdateLastQuestion();
            InputBox.Focus();
        }

        private static string Preview(string s, int max)
        {
            // Turns CRLF into LF and trims. Longer text is cut to max characters and " …" is
            // added, so 4000 yields at most 4000 characters plus that marker.
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("\r\n", "\n").Trim();
            return s.Length > max ? s.Substring(0, max) + " …" : s;
        }

        private void ToolHeader_Click(object sender, MouseButtonEventArgs e)
        {
            // Toggles only activities that have detail to show.
            if (sender is FrameworkElement fe && fe.DataContext is AiToolActivity act && act.HasDetail)
                act.Expanded = !act.Expanded;
        }

        // Edit / MultiEdit / Write tool inputs become -/+ diff lines
        // (old_string removed, new_string or content added), capped at 200 lines.
        private static void BuildDiff(AiToolActivity act, string json)
        {
            // Cleared first because ToolInput can fire again for the same activity. Invalid JSON
            // leaves the diff empty, but the change is still announced.
            act.Diff.Clear();
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                void Del(string? text) { if (!string.IsNullOrEmpty(text)) foreach (var ln in text.Replace("\r\n", "\n").Split('\n')) act.Diff.Add(new DiffLine { Kind = "del", Text = ln }); }
                void Add(string? text) { if (!string.IsNullOrEmpty(text)) foreach (var ln in text.Replace("\r\n", "\n").Split('\n')) act.Diff.Add(new DiffLine { Kind = "add", Text = ln }); }
                switch (act.Name)
                {
                    case "Edit":
                        // Each line of old_string becomes a "del" line and each line of new_string
                        // an "add" line. MultiEdit does this for every edit in order, and Write
                        // shows only additions.
                        Del(Str(root, "old_string")); Add(Str(root, "new_string"));
                        break;
                    case "MultiEdit":
                        if (root.TryGetProperty("edits", out var edits) && edits.ValueKind == JsonValueKind.Array)
                            foreach (var ed in edits.EnumerateArray()) { Del(Str(ed, "old_string")); Add(Str(ed, "new_string")); }
                        break;
                    case "Write":
                        Add(Str(root, "content"));
                        break;
                }
                while (act.Diff.Count > 200) act.Diff.RemoveAt(act.Diff.Count - 1);
            }
            catch (Exception) { }
            act.NotifyDiffChanged();
        }

        /// <summary>
        /// Returns null for a missing key or a value that is not a string, which Del and Add then
        /// skip.
        /// </summary>
        private static string? Str(JsonElement el, string key)
            => el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>Extract a short tool input summary, usually a path,
        /// command, pattern or query.</summary>
        private static string SummarizeToolInput(string name, string json)
        {
            // Returns the first key in this priority order that holds a string, with newlines
            // turned into spaces and a limit of 80 characters. For example, {"command":"ls -la"}
            // gives "ls -la".
            if (string.IsNullOrWhiteSpace(json)) return "";
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                string[] keys =
                {
                    "file_path", "path", "command", "pattern",
                    "url", "query", "prompt", "description", "notebook_path",
                };
                foreach (var key in keys)
                {
                    if (root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
                    {
                        var s = (v.GetString() ?? "").Replace("\n", " ");
                        return Preview(s, 80);
                    }
                }
            }
            catch (Exception) { /* partial JSON while streaming*/ }
            return "";
        }

        // =====================================================================
        // CLI-style status footer
        //  model | eff | ctx used/window (%) | 5h reset | week reset | duration + tokens
        // =====================================================================

        /// <summary>Footer chip model value: room setting, then CLI init.model.</summary>
        private static string? ModelIdToValue(string? raw)
        {
            // Maps a CLI model id to a menu value by case-insensitive substring. Ids with no known
            // family give null.
            if (string.IsNullOrEmpty(raw)) return null;
            var s = raw.ToLowerInvariant();
            if (s.Contains("opus")) return "opus";
            if (s.Contains("sonnet")) return "sonnet";
            if (s.Contains("haiku")) return "haiku";
            if (s.Contains("fable") || s.Contains("mythos")) return "fable";
            return null;
        }

        /// <summary>
        /// The room's saved choice wins. Otherwise the model from the shared manager metadata is
        /// mapped.
        /// </summary>
        private string? EffectiveModelValue
            => (_activeRoom is { } r ? SettingsService.LoadAiChatRoomModel(r) : null)
               ?? ModelIdToValue(Manager.Meta?.Model);

        /// <summary>
        /// Context size used when turn stats carry none. Unknown models give 0, and UpdateFooter
        /// then uses 1,000,000.
        /// </summary>
        private static long WindowFor(string? modelValue) => modelValue switch
        {
            "opus" or "sonnet" or "fable" => 1_000_000,
            "haiku" => 200_000,
            _ => 0,
        };

        private static string ModelColor(string? v) => v switch
        {
            "opus" or "fable" => "#F87171",
            "sonnet" => "#FACC15",
            "haiku" => "#00FFFF",
            _ => "#E5E7EB",
        };

        /// <summary>
        /// DefaultEffort is used as a pattern here, so "medium" gets its own color.
        /// </summary>
        private static string EffColor(string eff) => eff switch
        {
            "low" => "#DCAC12",
            DefaultEffort => "#3F9D63",
            "high" => "#B1B9F9",
            "xhigh" => "#AF87FF",
            "max" => "#F87171",
            _ => ClrEffDefault,
        };

        /// <summary>
        /// Rebuilds the footer from scratch on every change. With no active room it is left empty.
        /// </summary>
        private void UpdateFooter()
        {
            FooterStatus.Inlines.Clear();
            if (_activeRoom == null) return;

            _lastStats.TryGetValue(_activeRoom, out var s);

            // Selected model first, then CLI context/token details.
            var effModel = EffectiveModelValue;
            // When the value matches no option, FirstOrDefault returns a default tuple with a null
            // label. The raw model from metadata is shown instead, or the fixed first label when
            // that is empty.
            string model = ModelOptions.FirstOrDefault(o => o.value == effModel).label
                           ?? (string.IsNullOrEmpty(Manager.Meta?.Model)
                               ? "Opus 4.8" : Manager.Meta!.Model!);
            // The window reported by stats wins over the model table. For example, 250,000 context
            // tokens in 1,000,000 shows "ctx: 250k/1M (25%)".
            long window = s.ContextWindow > 0 ? s.ContextWindow : WindowFor(effModel);
            if (window == 0) window = 1_000_000;

            var parts = new List<(string text, string hex)>();
            parts.Add((model, ModelColor(effModel)));
            // Default effort should be explicit and never render an empty label.
            var eff = SettingsService.LoadAiChatRoomEffort(_activeRoom!) ?? DefaultEffort;
            // A room with no effort setting shows DefaultEffort, matching its color.
            parts.Add(("eff: " + eff, EffColor(eff)));
            int pct = (int)Math.Round(100.0 * s.ContextTokens / window);
            parts.Add(($"ctx: {FmtTokens(s.ContextTokens)}/{FmtTokens(window)} ({pct}%)", ClrCtx));

            // Prefer room-specific envelopes and fall back to an app-global
            // probe so switching models does not blank the quota chips.
            var limits = _rateLimits.TryGetValue(_activeRoom!, out var rl) && rl.Count > 0
                ? rl : _appRateLimits;
            // Room limits are used when that room has any; otherwise the probe's global ones.
            // Expired resets disappear, and any type other than five_hour uses the weekly color.
            foreach (var (rlType, reset) in limits)
            {
                string? rem = FmtCountdown(reset);
                if (rem != null) parts.Add(($"{RateLabel(rlType)}: {rem}", rlType == "five_hour" ? ClrTime : ClrWeek));
            }

            // Duration and output tokens share one segment, which is left out when both are zero.
            if (s.DurationMs > 0 || s.OutputTokens > 0)
            {
                var tail = new List<string>();
                if (s.DurationMs > 0) tail.Add(FmtDuration(s.DurationMs));
                if (s.OutputTokens > 0) tail.Add("↓ " + FmtTokens(s.OutputTokens) + " tokens");
                parts.Add((string.Join(" · ", tail), ClrTok));
            }

            var sep = Brush(ClrSep);
            for (int i = 0; i < parts.Count; i++)
            {
                // A separator run goes before every part except the first.
                if (i > 0) FooterStatus.Inlines.Add(new Run("   |   ") { Foreground = sep });
                FooterStatus.Inlines.Add(new Run(parts[i].text) { Foreground = Brush(parts[i].hex) });
            }
        }

        private static string FmtTokens(long n)
        {
            // 2,000,000 gives "2M" and 1,500,000 gives "1.5M". 12,345 gives "12.3k" and 999 stays
            // "999". 999,999 rounds to "1000k".
            if (n >= 1_000_000) return (n % 1_000_000 == 0 ? (n / 1_000_000) : (n / 1_000_000.0)).ToString("0.#") + "M";
            if (n >= 1000) return (n / 1000.0).ToString("0.#") + "k";
            return n.ToString();
        }

        private static string FmtDuration(long ms)
        {
            var t = TimeSpan.FromMilliseconds(ms);
            // 75,500 ms gives "1m 15s" and 42,000 ms gives "42s". Whole minutes are not split into
            // hours.
            return t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes}m {t.Seconds}s" : $"{t.Seconds}s";
        }

        /// <summary>Time left until the limit resets; null once it has passed.</summary>
        private static string? FmtCountdown(long resetsAtUnix)
        {
            // Reset times are Unix seconds compared with UTC now. Two hours five minutes left
            // shows "2h05m", 37 minutes shows "37m", and days appear as hours, such as "50h00m".
            var remaining = DateTimeOffset.FromUnixTimeSeconds(resetsAtUnix) - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero) return null;
            return remaining.TotalHours >= 1
                ? $"{(int)remaining.TotalHours}h{remaining.Minutes:00}m"
                : $"{remaining.Minutes}m";
        }

        /// <summary>
        /// Unknown types are shown by their raw name.
        /// </summary>
        private static string RateLabel(string type) => type switch
        {
            "five_hour" => "5h",
            "seven_day" or "weekly" or "week" => "주",
            _ => type,
        };

        // =====================================================================
        // In-chat model/effort/agent choices. Ordinary slash commands go through
        // SendUserText to the CLI.
        // Selecting an item saves the room setting and restarts the CLI session.
        // =====================================================================

        private static readonly (string label, string? value)[] ModelOptions =
        {
            ("Opus 4.8", "opus"), ("Sonnet 4.6", "sonnet"),
            ("Haiku 4.5", "haiku"), ("Fable 5", "fable"),
        };
        /// <summary>
        /// A null value marks the default entry. Picking it clears the room's effort, and the
        /// footer then shows DefaultEffort.
        /// </summary>
        private static readonly (string label, string? value)[] EffortOptions =
        { ("기본", null), ("low", "low"), ("medium", "medium"), ("high", "high"), ("xhigh", "xhigh"), ("max", "max") };

        private void ModelChip_Click(object sender, RoutedEventArgs e)
            => ShowChoiceMenu(InputBox, ModelOptions,
                              EffectiveModelValue, v =>
                              {
                                  // The current value is the effective model, so with no room
                                  // setting the entry matching the CLI-reported model is marked.
                                  ApplySelection(() => SettingsService.SaveAiChatRoomModel(_activeRoom!, v));
                              });

        private void EffortChip_Click(object sender, RoutedEventArgs e)
            => ShowChoiceMenu(InputBox, EffortOptions,
                              _activeRoom is { } r ? SettingsService.LoadAiChatRoomEffort(r) : null, v =>
            {
                // The current value is the stored setting, so with none saved the null default
                // entry is marked.
                ApplySelection(() => SettingsService.SaveAiChatRoomEffort(_activeRoom!, v));
            });

        // Agents come from the CLI session metadata; the default entry clears the room setting.
        private void AgentChip_Click(object sender, RoutedEventArgs e)
        {
            // The default entry is always first, followed by agents from the shared metadata. When
            // no metadata has arrived, only the default entry is offered.
            var opts = new List<(string, string?)> { ("기본", null) };
            foreach (var a in Manager.Meta?.Agents ?? Array.Empty<string>()) opts.Add((a, a));
            ShowChoiceMenu(InputBox, opts.ToArray(),
                           _activeRoom is { } r ? SettingsService.LoadAiChatRoomAgent(r) : null,
                           v => ApplySelection(() => SettingsService.SaveAiChatRoomAgent(_activeRoom!, v)));
        }

        private void ApplySelection(Action save)
        {
            // Saves, refreshes the footer, then restarts the room's session at once when idle.
            // During a turn the restart is deferred to FinishTurn.
            if (_activeRoom == null) return;
            save();
            UpdateFooter();
            // A running turn should not restart the CLI. The switch takes effect
            // on the next prompt after the user finishes or interrupts.
            if (!_sending) Manager.RestartRoom(_activeRoom);
            else _pendingRestart.Add(_activeRoom);
        }

        /// <summary>Render simple option lists through the slash overlay.
        /// onPick receives null for the default option.</summary>
        private void ShowChoiceMenu(FrameworkElement anchor,
                                    (string label, string? value)[] options,
                                    string? current, Action<string?> onPick)
        {
            // An item is marked when its value equals current, and a null current matches the
            // default entry. If nothing matches, SelectedIndex is -1 and Down selects the first
            // item.
            if (_activeRoom == null) return;
            _choiceCallback = onPick;
            var items = options.Select(o => new ChoiceItem(o.label, o.value, o.value == current)).ToList();
            ChoiceList.ItemsSource = items;
            ChoiceList.SelectedIndex = items.FindIndex(i => i.IsSelected);
            // Switches the shared overlay to choice mode. HideSlashMenu switches it back.
            SlashList.Visibility = Visibility.Collapsed;
            ChoiceList.Visibility = Visibility.Visible;
            SlashOverlay.Visibility = Visibility.Visible;
        }

        private void ChoiceList_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (ChoiceList.SelectedItem is ChoiceItem c) AcceptChoice(c);
        }

        private void AcceptChoice(ChoiceItem item)
        {
            // The overlay is hidden before the callback runs, so a restart triggered by the pick
            // happens with the menu already closed.
            HideSlashMenu();
            _choiceCallback?.Invoke(item.Value);
        }

        // ---- utilities ----

        private void ScrollToBottom()
        {
            // Queued at Background priority so the scroll happens after newly added text has been
            // laid out.
            Dispatcher.BeginInvoke(() => MsgScroll.ScrollToEnd(),
                                   System.Windows.Threading.DispatcherPriority.Background);
        }

        private void OnUi(Action action)
        {
            // Runs inline on the UI thread. From other threads it is queued without waiting, so
            // order is kept only relative to other queued work.
            if (Dispatcher.CheckAccess()) action();
            else Dispatcher.BeginInvoke(action);
        }

        // Slash menu projection: Match is the typed prefix, Suffix the completion.
        private record SlashMatchItem(string Full, string Match, string Suffix);
        /// <summary>
        /// Records bound by the two lists. IsSelected is fixed when the menu opens and is used only
        /// to pick the starting selection.
        /// </summary>
        private record ChoiceItem(string Label, string? Value, bool IsSelected);
    }
}
