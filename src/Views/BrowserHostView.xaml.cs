using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TalkRemind_WPF.Helpers;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views;

/// <summary>
/// 방별 브라우저 호스트. 방 ID별로 WebView2를 하나씩 만들어 유지하고,
/// 활성 방의 WebView2만 표시한다. 상단에 주소창/버튼 툴바가 있다.
/// </summary>
public partial class BrowserHostView : System.Windows.Controls.UserControl
{
    private CoreWebView2Environment? _env;
    /// <summary>
    /// One WebView2 per room. Each stays alive while hidden, so switching rooms keeps page state.
    /// Entries are removed only by CloseBrowser, DisposeAll or a failed ShowBrowser.
    /// </summary>
    private readonly Dictionary<string, WebView2> _views = new();
    private string? _activeRoomId;
    private System.Windows.Threading.DispatcherTimer? _cookiePersistTimer;
    /// <summary>
    /// Kept in a field so DisposeAll can unsubscribe the same delegate from the static
    /// App.ThemeChanged.
    /// </summary>
    private readonly System.Action<string> _themeChangedHandler;

    public BrowserHostView()
    {
        InitializeComponent();
        // 앱 테마 변경 시 살아있는 WebView2에도 프로필 색상 스킴 반영
        _themeChangedHandler = _ => ApplyColorScheme();
        App.ThemeChanged += _themeChangedHandler;
    }

    /// <summary>현재 앱 테마를 WebView2가 이해하는 다크/라이트 스킴으로 변환.</summary>
    private static CoreWebView2PreferredColorScheme PreferredScheme =>
        App.CurrentTheme is "dark" or "midnight"
            ? CoreWebView2PreferredColorScheme.Dark
            : CoreWebView2PreferredColorScheme.Light;

    /// <summary>모든 살아있는 WebView2에 프로필 색상 스킴 적용 — CSS(prefers-color-scheme)
    /// 와 네이티브 폼 콘트롤 테마를 한 번에 맞춘다.</summary>
    private void ApplyColorScheme()
    {
        foreach (var view in _views.Values)
        {
            try
            {
                if (view.CoreWebView2 != null)
                    view.CoreWebView2.Profile.PreferredColorScheme = PreferredScheme;
            }
            catch (Exception)
            {
            }
        }
    }

    private WebView2? ActiveView =>
        _activeRoomId != null && _views.TryGetValue(_activeRoomId, out var v) ? v : null;

    /// <summary>지정 방의 WebView2를 만들거나(최초) 해당 방 것만 표시 + 그 방의 마지막 URL로 복원.</summary>
    public async void ShowBrowser(string roomId)
    {
        // Set before any await, so event handlers and toolbar syncs compare against the most
        // recently requested room.
        _activeRoomId = roomId;
        try
        {
            if (!_views.TryGetValue(roomId, out var view))
            {
                // 처음에는 숨긴 채로 만들고, 아래에서 활성 방 것만 표시한다.
                var tmpView = new WebView2 { Visibility = Visibility.Collapsed };

                // Registered before the awaits, so a second call for the same room during
                // initialization reuses this view instead of creating another.
                view = tmpView;
                _views[roomId] = view;
                BrowserContent.Children.Add(view);

                // 크기나 표시 상태가 바뀔 때마다 가장자리 클리핑을 다시 적용
                view.SizeChanged += (_, _) => WebViewEdgeClipper.Schedule(view);
                view.IsVisibleChanged += (_, e) =>
                {
                    if (e.NewValue is true) WebViewEdgeClipper.Schedule(view);
                };

                // Created once and shared by every view with one user-data folder, so all rooms
                // share one profile and cookie store.
                _env ??= await CoreWebView2Environment.CreateAsync(
                    null, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tellator", "WebView2"), null);
                await view.EnsureCoreWebView2Async(_env);

                // 앱 테마를 WebView2 프로필에 반영 — CSS(prefers-color-scheme)와 네이티브 폼
                // 콘트롤(캘린더 팝업·날짜/숫자 입력, 스크롤바) 팔레트를 라이트/다크에 맞춘다.
                try { view.CoreWebView2.Profile.PreferredColorScheme = PreferredScheme; }
                catch (Exception) { }

                var captured = roomId;
                // 주소가 바뀔 때마다 방별 마지막 URL 저장
                view.CoreWebView2.SourceChanged += (_, _) =>
                {
                    // Only the active room's view updates the toolbar. Background rooms still save
                    // their URL.
                    if (_activeRoomId == captured) { SyncToolbar(); }
                    var src = view.CoreWebView2.Source;
                    // Empty and about:blank are not saved, so a restore never lands on a blank
                    // page.
                    if (!string.IsNullOrEmpty(src) && src != "about:blank")
                        SettingsService.SaveBrowserRoomLastUrl(captured, src);
                };
                view.CoreWebView2.HistoryChanged += (_, _) => { if (_activeRoomId == captured) SyncToolbar(); };
                view.CoreWebView2.NewWindowRequested += (_, e) =>
                {
                    // 새 창(popup) 거부 후 같은 WebView에서 탐색
                    e.Handled = true;
                    // Popup targets open in this same view.
                    view.CoreWebView2.Navigate(e.Uri);
                };
                // 로드 완료마다 세션 쿠키를 영속화해 앱 종료 후에도 로그인이 유지되도록 한다.
                view.CoreWebView2.NavigationCompleted += async (_, _) => await PersistSessionCookiesAsync();

                // 5분 주기 — 그 사이에 로드 완료가 안 일어나는 경우에도 최소 5분 간격으로
                // 영속화 보장. 모든 방이 닫혔을 때만 정지한다.
                if (_cookiePersistTimer == null)
                {
                    // One timer serves all rooms and is created only with the first view.
                    _cookiePersistTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
                    _cookiePersistTimer.Tick += async (_, _) => await PersistSessionCookiesAsync();
                    _cookiePersistTimer.Start();
                }

                // 마지막으로 본 URL이 있으면 우선 복원, 없으면 방의 기본 URL
                var url = SettingsService.LoadBrowserRoomLastUrl(captured)
                       ?? SettingsService.LoadBrowserRoomUrl(captured);
                // With no saved or default URL, the view stays blank until the user navigates.
                if (url != null) { view.CoreWebView2.Navigate(url); }
            }

            // Follows the container state: while content is suspended, the newly active view stays
            // collapsed until ResumeContent.
            var vis = BrowserContent.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
            foreach (var tb in BrowserContent.Children.OfType<System.Windows.Controls.TextBlock>().ToList())
                BrowserContent.Children.Remove(tb);
            // 활성 방의 WebView2만 보이게 하고 나머지는 숨김
            foreach (var (key, v) in _views) { v.Visibility = key == _activeRoomId ? vis : Visibility.Collapsed; }

            SyncToolbar();
        }
        catch (Exception ex)
        {
            // On any failure, including a missing WebView2 runtime, the panel is replaced by an
            // error message.
            if (_views.TryGetValue(roomId, out var failed)) BrowserContent.Children.Remove(failed);
            _views.Remove(roomId);
            foreach (var other in _views.Values) other.Visibility = Visibility.Collapsed;
            BrowserContent.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"브라우저를 시작할 수 없습니다.\nWebView2 런타임이 필요합니다.\n\n{ex.Message}",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(24)
            });
        }
    }

    public void CloseBrowser(string roomId)
    {
        if (!_views.TryGetValue(roomId, out var view)) return;
        _views.Remove(roomId);
        BrowserContent.Children.Remove(view);
        try { view.Dispose(); }
        catch (Exception) { }
        // With no active room, ActiveView is null and the toolbar actions do nothing.
        if (_activeRoomId == roomId) _activeRoomId = null;
        // 영속화 타이머는 살아있는 WebView2가 하나도 없을 때만 정지
        if (_views.Count == 0)
        {
            try { _cookiePersistTimer?.Stop(); }
            catch (Exception) { }
            // Nulled so the next newly created view starts a fresh timer.
            _cookiePersistTimer = null;
        }
    }

    public void DisposeAll()
    {
        try { App.ThemeChanged -= _themeChangedHandler; }
        catch (Exception) { }
        try { _cookiePersistTimer?.Stop(); }
        catch (Exception) { }
        _cookiePersistTimer = null;
        foreach (var view in _views.Values)
        {
            try { BrowserContent.Children.Remove(view); }
            catch (Exception) { }
            try { view.Dispose(); }
            catch (Exception) { }
        }
        _views.Clear();
        _activeRoomId = null;
    }

    /// <summary>
    /// 만료 없는 세션 쿠키를 +1년 만료로 재등록해 앱 종료 후에도 보존한다.
    /// </summary>
    private async Task PersistSessionCookiesAsync()
    {
        // Any initialized view works, since all views share the environment's cookie store.
        var core = _views.Values.FirstOrDefault(v => v.CoreWebView2 != null)?.CoreWebView2;
        if (core == null) return;
        try
        {
            var cm = core.CookieManager;
            var cookies = await cm.GetCookiesAsync(null);
            // Computed once per pass. Each pass pushes the expiry forward, e.g. a pass at time T
            // sets T plus one year.
            var fixedExpiry = DateTime.Now.AddYears(1);
            foreach (var c in cookies)
            {
                // Cookies that already have an expiry are left unchanged.
                if (!c.IsSession) continue;
                c.Expires = fixedExpiry; // 세션 쿠키 → 만료 있는 쿠키로 승격
                cm.AddOrUpdateCookie(c);
            }
        }
        catch (Exception) { }
    }

    private void SyncToolbar()
    {
        var core = ActiveView?.CoreWebView2;
        BackBtn.IsEnabled = core?.CanGoBack ?? false;
        ForwardBtn.IsEnabled = core?.CanGoForward ?? false;
        // 주소창은 포커스가 없는 동안만 채운다 — 사용자가 주소를 직접 입력하는
        // 도중에 SourceChanged가 값을 밀어넣지 않도록.
        if (core != null && !AddressBox.IsKeyboardFocused) { AddressBox.Text = core.Source; }
    }

    private void BackBtn_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveView?.CoreWebView2?.CanGoBack == true) ActiveView.CoreWebView2.GoBack();
    }

    private void ForwardBtn_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveView?.CoreWebView2?.CanGoForward == true) ActiveView.CoreWebView2.GoForward();
    }

    private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        => ActiveView?.CoreWebView2?.Reload();

    private void AddressBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        => AddressBox.SelectAll();

    /// <summary>
    /// 포커스가 없는 상태에서의 클릭은 커서 배치+포커스만 하고 삼킨다 — 기본 동작을 두면
    /// GotKeyboardFocus→SelectAll에 이어 버블의 MouseUp이 막 만든 선택을 다시 지워버린다.
    /// </summary>
    private void AddressBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!AddressBox.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            AddressBox.Focus();
        }
    }

    private void AddressBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        var text = AddressBox.Text.Trim();
        if (text.Length == 0) return;
        try { ActiveView?.CoreWebView2?.Navigate(ToNavigationTarget(text)); }
        catch (Exception) { }
        // Moving focus to the page lets SyncToolbar refill the address box, which it skips while
        // the box has keyboard focus.
        ActiveView?.Focus();
        e.Handled = true;
    }

    /// <summary>
    /// http(s)로 시작하면 그대로, 공백 없이 점이 있고 호스트에도 점이 있으면 https://를
    /// 붙여 URL로, 나머지는 검색어로 본다.
    /// </summary>
    private static string ToNavigationTarget(string input)
    {
        if (input.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return input;
        if (!input.Contains(' ') && input.Contains('.') &&
            Uri.TryCreate("https://" + input, UriKind.Absolute, out var parsed) &&
            parsed.Host.Contains('.'))
            return "https://" + input;
        // EscapeDataString encodes the query, e.g. a space becomes %20.
        return "https://www.google.com/search?q=" + Uri.EscapeDataString(input);
    }

    /// <summary>
    /// 숨기기 전에 현재 WebView2 화면을 이미지로 찍어 스냅샷으로 대신 보여 주고,
    /// 그 다음 WebView2 영역을 숨긴다.
    /// </summary>
    public async Task SuspendContentAsync()
    {
        var view = ActiveView;
        if (view?.CoreWebView2 != null)
        {
            try
            {
                // The stream is disposed when the try block ends. OnLoad decodes the whole image
                // during EndInit, so the bitmap no longer needs it.
                await using var ms = new MemoryStream();
                await view.CoreWebView2
                    .CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
                ms.Position = 0;
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = ms;
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                // Frozen so the bitmap is immutable and can be assigned as an image source without
                // further changes.
                bmp.Freeze();
                BrowserSnapshot.Source = bmp;
                BrowserSnapshot.Visibility = Visibility.Visible;
                // 스냅샷이 그려질 때까지 기다린 뒤에 숨긴다
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            }
            catch
            {
                // 캡처 실패 시에는 스냅샷 없이 숨김만 수행
            }
        }
        // Always hidden, even with no active view or after a failed capture.
        BrowserContent.Visibility = Visibility.Collapsed;
    }

    public void ResumeContent()
    {
        BrowserContent.Visibility = Visibility.Visible;
        // The active view may have been collapsed by ShowBrowser while suspended, so it is shown
        // again here.
        if (_activeRoomId != null && _views.TryGetValue(_activeRoomId, out var view))
            view.Visibility = Visibility.Visible;
        BrowserSnapshot.Visibility = Visibility.Collapsed;
        // Drops the reference to the snapshot bitmap.
        BrowserSnapshot.Source = null;
    }

    /// <summary>스냅샷 이미지만 제거(WebView2 표시 상태는 그대로).</summary>
    public void ClearSnapshot()
    {
        BrowserSnapshot.Visibility = Visibility.Collapsed;
        BrowserSnapshot.Source = null;
    }

    /// <summary>캡처 없이 곧바로 숨김.</summary>
    public void SuspendContentImmediate()
    {
        BrowserContent.Visibility = Visibility.Collapsed;
        ClearSnapshot();
    }

}
