using System.ComponentModel;
using System.Net.Http;
using System.Net.WebSockets;

namespace TalkRemind_WPF.Services;

/// <summary>
/// Online/offline state behind the offline banner. The realtime socket reports its state, and
/// calls to the server report success or failure. Only failures to reach the server (no
/// connection, timeout) count as offline; an error answer from the server does not.
/// </summary>
public class ConnectivityService : INotifyPropertyChanged
{
    public static ConnectivityService Instance { get; } = new();

    private bool _socketDown;
    private bool _requestFailed;

    public bool IsOffline => _socketDown || _requestFailed;

    public event PropertyChangedEventHandler? PropertyChanged;

    public void SetFromSocket(bool open)
    {
        // An open socket means the server is reachable again, which also clears a failed request.
        Update(!open, open ? false : _requestFailed);
    }

    public void ReportSuccess() => Update(_socketDown, false);

    public void ReportFailure(Exception ex)
    {
        if (ex is HttpRequestException or TaskCanceledException or TimeoutException or WebSocketException)
            Update(_socketDown, true);
    }

    private void Update(bool socketDown, bool requestFailed)
    {
        var was = IsOffline;
        _socketDown = socketDown;
        _requestFailed = requestFailed;
        if (was == IsOffline) return;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOffline)));
    }
}
