using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace TalkRemind_WPF.Helpers;

/// <summary>
/// 패널 검색창: 입력이 멈추고 debounceMs가 지나면 다듬은 검색어로 onQuery를 부른다.
/// Esc는 검색어를 지우고 바로 적용한다. 인스턴스는 TextBox 이벤트에 매달려 살아 있다.
/// </summary>
public sealed class PanelSearch
{
    private readonly TextBox _box;
    private readonly Action<string> _onQuery;
    private readonly DispatcherTimer _timer;

    public PanelSearch(TextBox searchBox, Action<string> onQuery, int debounceMs)
    {
        _box = searchBox;
        _onQuery = onQuery;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(0, debounceMs)) };
        _timer.Tick += (_, _) => Apply();
        _box.TextChanged += (_, _) => { _timer.Stop(); _timer.Start(); };
        _box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape || _box.Text.Length == 0) return;
            _box.Clear();
            Apply();
            e.Handled = true;
        };
    }

    private void Apply()
    {
        _timer.Stop();
        _onQuery(_box.Text.Trim());
    }
}
