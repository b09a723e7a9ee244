using System.Windows;
using System.Windows.Threading;
using TalkRemind_WPF.Behaviors;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views;

/// <summary>
/// 타이머 메모(/타이머)의 단일 활성 타이머. 상태는 이 프로세스에 하나이고, 실행·일시정지·끝·중지가
/// 바뀔 때마다 SupabaseService의 timer_states로 올려 다른 기기와 맞춘다(다른 기기는 realtime으로 받음).
/// 화면은 StateTick 구독자(메모 뷰의 타이머 말풍선)와 TimerPopupWindow가 그린다.
/// </summary>
public static class TimerPopup
{
    /// <summary>(남은 시간, 전체 시간, 진행 중 여부, 일시정지 여부) — 상태가 바뀔 때와 진행 중 매 틱마다.</summary>
    public static event Action<TimeSpan, TimeSpan, bool, bool>? StateTick;

    /// <summary>자기 기기가 올린 변경이 realtime으로 되돌아올 때 걸러내기 위한 이 실행의 ID.</summary>
    private static readonly string DeviceId = Guid.NewGuid().ToString("N");

    private static TimeSpan _total;
    private static DateTime _endUtc;          // 실행 중일 때 끝나는 시각
    private static TimeSpan _pausedRemaining; // 일시정지 중 남은 시간
    private static bool _active, _paused;
    private static DispatcherTimer? _ticker;
    private static bool _dbSyncStarted;
    private static TimerPopupWindow? _window;

    private static SupabaseService? Supa => (Application.Current as App)?.Supabase;

    public static TimeSpan Remaining =>
        !_active ? TimeSpan.Zero
        : _paused ? _pausedRemaining
        : TimeSpan.FromTicks(Math.Max(0, (_endUtc - DateTime.UtcNow).Ticks));

    public static TimeSpan Total => _total;
    public static bool IsActive => _active;
    public static bool IsPaused => _paused;

    /// <summary>새 타이머를 (창을 띄우지 않고) 바로 시작한다. 진행 중이던 타이머는 대체된다.</summary>
    public static void StartNewBackground(TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero) return;
        _total = duration;
        _endUtc = DateTime.UtcNow + duration;
        _active = true;
        _paused = false;
        OnStateChanged(push: true);
    }

    public static void TogglePause()
    {
        if (!_active) return;
        if (_paused)
        {
            _endUtc = DateTime.UtcNow + _pausedRemaining;
            _paused = false;
        }
        else
        {
            _pausedRemaining = Remaining;
            _paused = true;
        }
        OnStateChanged(push: true);
    }

    /// <summary>같은 길이로 처음부터 다시.</summary>
    public static void Restart() => StartNewBackground(_total);

    /// <summary>타이머를 없앤다(말풍선 표시도 비움).</summary>
    public static void Stop()
    {
        _active = false;
        _paused = false;
        _total = TimeSpan.Zero;
        OnStateChanged(push: true);
    }

    public static void ShowPopup()
    {
        if (_window == null)
        {
            _window = new TimerPopupWindow();
            _window.Closed += (_, _) => _window = null;
            _window.Show();
        }
        else
        {
            _window.Activate();
        }
        _window.Refresh();
    }

    /// <summary>진행 중인 타이머가 있으면 틱을 다시 돌리고 현재 상태를 한 번 알린다(새로 만든 뷰가 곧바로 그리도록).</summary>
    public static void RestoreIfActive()
    {
        if (!_active) return;
        OnStateChanged(push: false);
    }

    /// <summary>로그인 후 한 번: 서버의 마지막 상태를 가져오고 다른 기기의 변경을 구독한다.</summary>
    public static async Task InitDbSyncAsync()
    {
        if (_dbSyncStarted || Supa is not { } supa) return;
        _dbSyncStarted = true;
        var dispatcher = Application.Current.Dispatcher;
        try
        {
            var row = await supa.FetchTimerStateAsync();
            if (row != null) Apply(row);
            await supa.SubscribeTimerStateChangesAsync(r => dispatcher.BeginInvoke(() => Apply(r)));
        }
        catch (Exception)
        {
            _dbSyncStarted = false;
        }
    }

    /// <summary>로그아웃 시: 구독을 끊고 로컬 타이머도 비운다(다음 사용자에게 넘어가지 않게).</summary>
    public static void ResetDbSync()
    {
        if (_dbSyncStarted) _ = Supa?.UnsubscribeTimerStateChangesAsync();
        _dbSyncStarted = false;
        _active = false;
        _paused = false;
        _total = TimeSpan.Zero;
        OnStateChanged(push: false);
        _window?.Close();
    }

    /// <summary>다른 기기가 올린 상태를 받아들인다. 자기 기기가 올린 것은 무시.</summary>
    private static void Apply(TimerStateRow row)
    {
        if (row.DeviceId == DeviceId) return;
        _total = TimeSpan.FromSeconds(row.TotalSeconds);
        _paused = row.Paused;
        _pausedRemaining = TimeSpan.FromSeconds(row.RemainingSeconds);
        _endUtc = row.EndEpoch is { } end ? DateTimeOffset.FromUnixTimeSeconds(end).UtcDateTime : DateTime.UtcNow + _pausedRemaining;
        // 끝났거나, 실행 중인데 종료 시각이 이미 지난 상태는 진행 중이 아니다.
        _active = !row.Done && _total > TimeSpan.Zero && (row.Paused || _endUtc > DateTime.UtcNow);
        OnStateChanged(push: false);
    }

    private static void OnStateChanged(bool push)
    {
        if (_active && !_paused)
        {
            if (_ticker == null)
            {
                _ticker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                _ticker.Tick += (_, _) => Tick();
            }
            _ticker.Start();
        }
        else
        {
            _ticker?.Stop();
        }
        Raise();
        if (push) PushState();
    }

    private static void Tick()
    {
        if (_active && !_paused && Remaining <= TimeSpan.Zero)
        {
            _active = false;
            _ticker?.Stop();
            Raise();
            PushState();
            (Application.Current as App)?.ShowNotification("타이머", $"{TimerBlockParser.DisplayText(_total)} 타이머가 끝났습니다.");
            return;
        }
        Raise();
    }

    private static void Raise()
    {
        StateTick?.Invoke(Remaining, _total, _active, _paused);
        _window?.Refresh();
    }

    /// <summary>현재 상태 스냅샷을 서버에 올린다(틱마다가 아니라 상태가 바뀔 때만).</summary>
    private static void PushState()
    {
        if (!_dbSyncStarted || Supa is not { } supa) return;
        long? endEpoch = _active && !_paused ? new DateTimeOffset(_endUtc).ToUnixTimeSeconds() : null;
        _ = supa.UpsertTimerStateAsync(_total.TotalSeconds, endEpoch, Remaining.TotalSeconds, _paused, !_active, DeviceId)
            .ContinueWith(_ => { }, TaskScheduler.Default);
    }
}
