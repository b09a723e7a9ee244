/*
 * Hosts one WebView2 per room, created the first time ShowTerminal sees that room, with only the
 * active room's view shown. The page sends JSON messages of type ready, input and resize, which
 * OnWebMessage turns into starting, writing to or resizing that room's session through
 * TerminalSessionManager. Session output goes back through a per-room cached handler as output
 * messages, and _ready, _lastSize and _outputHandlers hold per-room state until CloseTerminal
 * clears all of it. Font, focus, loading and snapshot calls act on the views.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TalkRemind_WPF.Helpers;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.Services.Terminal;

namespace TalkRemind_WPF.Views;

/// <summary>
/// 코딩 에이전트 방의 터미널 화면. 방마다 WebView2 하나에 xterm.js(Assets/terminal/terminal.html)를 띄우고,
/// 그 방의 의사 콘솔 세션(TerminalSessionManager)과 입출력을 잇는다.
/// </summary>
public partial class TerminalHostView : System.Windows.Controls.UserControl
{
    private const string AssetHost = "terminal.app";
    /// <summary>
    /// This is static, so every room and instance shares one environment and user data folder. It
    /// is created on first need.
    /// </summary>
    private static CoreWebView2Environment? _env;
    private readonly Dictionary<string, WebView2> _views = new();
    /// <summary>xterm.js가 열리고 세션이 붙은 방.</summary>
    private readonly HashSet<string> _ready = new();
    private string? _activeRoomId;
    private bool _loading;

    /// <summary>방의 터미널이 화면·세션 모두 준비됐을 때 (roomId).</summary>
    public event Action<string>? TerminalReady;

    public TerminalHostView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This is null when no room is active or when the active room's view failed to start.
    /// </summary>
    private WebView2? ActiveView =>
        _activeRoomId != null && _views.TryGetValue(_activeRoomId, out var v) ? v : null;

    public bool IsReady(string roomId) => _ready.Contains(roomId);

    /// <summary>방의 터미널을 만들거나(최초) 그 방 것만 표시한다.</summary>
    public async void ShowTerminal(string roomId)
    {
        // The room is recorded before any await, so a later call for another room made during
        // startup wins the check after the block.
        _activeRoomId = roomId;
        if (!_views.TryGetValue(roomId, out var view))
        {
            // The view stays Collapsed until the loop at the end chooses its visibility.
            view = new WebView2 { Visibility = Visibility.Collapsed };
            _views[roomId] = view;
            TerminalContent.Children.Add(view);
            view.SizeChanged += (_, _) => WebViewEdgeClipper.Schedule(view);
            view.IsVisibleChanged += (_, e) => { if (e.NewValue is true) WebViewEdgeClipper.Schedule(view); };
            try
            {
                _env ??= await CoreWebView2Environment.CreateAsync(
                    null, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tellator", "WebView2"), null);
                await view.EnsureCoreWebView2Async(_env);
                view.CoreWebView2.SetVirtualHostNameToFolderMapping(AssetHost,
                    Path.Combine(AppContext.BaseDirectory, "Assets", "terminal"), CoreWebView2HostResourceAccessKind.Allow);
                // A local copy of the room id goes into the message handler, so each view's
                // messages are tied to its own room.
                var captured = roomId;
                view.CoreWebView2.WebMessageReceived += (_, e) => OnWebMessage(captured, view, e.WebMessageAsJson);
                view.CoreWebView2.Navigate($"https://{AssetHost}/terminal.html?fontSize={SettingsService.LoadTerminalFontSizePt()}");
            }
            catch (Exception ex)
            {
                // Dropping the failed view lets a later ShowTerminal for this room try again. A
                // text message takes its place on screen.
                _views.Remove(roomId);
                TerminalContent.Children.Remove(view);
                TerminalContent.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = $"터미널을 시작할 수 없습니다.\nWebView2 런타임이 필요합니다.\n\n{ex.Message}",
                    Foreground = System.Windows.Media.Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(24)
                });
                return;
            }
        }
        // If another room became active during the awaits, that call sets visibility instead.
        if (_activeRoomId != roomId) return;
        foreach (var (key, v) in _views)
            v.Visibility = key != roomId ? Visibility.Collapsed : _loading ? Visibility.Hidden : Visibility.Visible;
    }

    /// <summary>page → host: ready(cols,rows) / input(data) / resize(cols,rows).</summary>
    private void OnWebMessage(string roomId, WebView2 view, string json)
    {
        // Message types other than these three are ignored.
        using var doc = JsonDocument.Parse(json);
        var m = doc.RootElement;
        switch (m.GetProperty("type").GetString())
        {
            case "ready":
                StartSession(roomId, view, m.GetProperty("cols").GetInt32(), m.GetProperty("rows").GetInt32());
                break;
            case "input":
                var data = m.GetProperty("data").GetString() ?? "";
                var session = TerminalSessionManager.Instance.Get(roomId);
                // 끝난 세션에 입력이 오면 같은 크기로 다시 띄운다(종료 안내 뒤 아무 키나 누르면 재시작).
                if (session is { IsAlive: true }) session.Write(data);
                else if (_ready.Contains(roomId)) StartSession(roomId, view, _lastSize.GetValueOrDefault(roomId).cols, _lastSize.GetValueOrDefault(roomId).rows);
                break;
            case "resize":
                // The size is stored so a restart after exit opens at the current grid size.
                _lastSize[roomId] = (m.GetProperty("cols").GetInt32(), m.GetProperty("rows").GetInt32());
                TerminalSessionManager.Instance.Get(roomId)?.Resize(_lastSize[roomId].cols, _lastSize[roomId].rows);
                break;
        }
    }

    private readonly Dictionary<string, (int cols, int rows)> _lastSize = new();

    private void StartSession(string roomId, WebView2 view, int cols, int rows)
    {
        // The size is recorded before the start attempt, so even a failed start leaves a size for
        // a retry through input.
        _lastSize[roomId] = (cols, rows);
        try
        {
            // GetOrStart can return a session that already exists, so Resize applies the page's
            // current grid to it.
            var session = TerminalSessionManager.Instance.GetOrStart(roomId, cols, rows);
            session.Resize(cols, rows);
            // OutputHandler returns the same cached delegate for the room. Removing it before
            // adding means a reused session holds only one subscription.
            session.Output -= OutputHandler(roomId, view);
            session.Output += OutputHandler(roomId, view);
            session.Exited += () => Dispatcher.BeginInvoke(() =>
                Post(view, new { type = "output", data = "\r\n\x1b[90m[프로세스가 종료되었습니다 — 아무 키나 누르면 다시 시작합니다]\x1b[0m\r\n" }));
        }
        catch (Exception ex)
        {
            Post(view, new { type = "output", data = $"\x1b[31m{ex.Message}\x1b[0m\r\n" });
        }
        // The room is marked ready even when the start threw. Any later keypress then retries
        // through the input branch.
        _ready.Add(roomId);
        TerminalReady?.Invoke(roomId);
    }

    /// <summary>방마다 하나의 출력 처리기 — 세션 재사용 시 중복 구독을 피하려고 캐시한다.</summary>
    private readonly Dictionary<string, Action<string>> _outputHandlers = new();

    private Action<string> OutputHandler(string roomId, WebView2 view)
    {
        if (!_outputHandlers.TryGetValue(roomId, out var h))
        {
            // Output is queued to the dispatcher before posting to the view. The handler is cached
            // until CloseTerminal removes it.
            h = text => Dispatcher.BeginInvoke(() => Post(view, new { type = "output", data = text }));
            _outputHandlers[roomId] = h;
        }
        return h;
    }

    private static void Post(WebView2 view, object message)
    {
        // Before initialization CoreWebView2 is null and nothing is sent. Posting errors are
        // swallowed.
        try { view.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message)); }
        catch (Exception) { }
    }

    /// <summary>방의 터미널 화면과 세션을 닫는다(방 삭제 등).</summary>
    public void CloseTerminal(string roomId)
    {
        TerminalSessionManager.Instance.DisposeRoom(roomId, true);
        _ready.Remove(roomId);
        _lastSize.Remove(roomId);
        _outputHandlers.Remove(roomId);
        // All per-room state is cleared first, so a later ShowTerminal for the same id starts a
        // fresh view and handler.
        if (_views.Remove(roomId, out var view))
        {
            TerminalContent.Children.Remove(view);
            try { view.Dispose(); } catch (Exception) { }
        }
        if (_activeRoomId == roomId) _activeRoomId = null;
    }

    public void FocusTerminal()
    {
        var view = ActiveView;
        if (view == null) return;
        view.Focus();
        // WPF focus goes to the host control, and the message asks the page to focus the terminal
        // inside it.
        Post(view, new { type = "focus" });
    }

    /// <summary>
    /// WebView2는 WPF 위에 그려지는 별도 창이라 로딩 오버레이를 가린다 — 로딩 중에는 자리만 유지한 채 숨긴다.
    /// </summary>
    public void SetLoading(bool loading)
    {
        // The flag is stored so that views shown later by ShowTerminal also start Hidden while
        // loading.
        _loading = loading;
        var view = ActiveView;
        if (view != null) view.Visibility = loading ? Visibility.Hidden : Visibility.Visible;
    }

    /// <summary>글꼴 크기를 delta pt만큼 바꿔 저장하고 열린 모든 터미널에 적용한다.</summary>
    public void AdjustFontSize(int delta)
    {
        // 0 = 아직 설정 안 함 → 페이지 기본값 13pt에서 시작
        var current = SettingsService.LoadTerminalFontSizePt();
        // For example, an unset size of 0 with delta +1 gives 14, and 32 with +1 stays 32.
        var size = Math.Clamp((current > 0 ? current : 13) + delta, 8, 32);
        SettingsService.SaveTerminalFontSizePt(size);
        // Every open view gets the new size, including hidden ones.
        foreach (var view in _views.Values) Post(view, new { type = "font", size });
    }

    /// <summary>현재 터미널 화면을 이미지로 찍는다(가릴 스냅샷용). 실패하면 null.</summary>
    public async Task<BitmapSource?> CaptureSnapshotAsync()
    {
        var core = ActiveView?.CoreWebView2;
        if (core == null) return null;
        try
        {
            using var ms = new MemoryStream();
            await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
            // The capture leaves the stream position at its end, so it is rewound before decoding.
            ms.Position = 0;
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = ms;
            // OnLoad decodes the whole stream inside EndInit, so disposing the stream on return is
            // fine. Freeze lets other threads use the bitmap.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
