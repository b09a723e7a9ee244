using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TalkRemind_WPF.Views;

/// <summary>
/// 목록 안에서 끌어서 순서 바꾸기 (세로 목록 공용).
/// 시작 시 행 위치를 한 번 재고, 끌리는 행은 커서를 따라 translate로 움직이며 다른 행들은 빈자리만큼 밀린다.
/// 레이아웃·컬렉션은 드래그 중 건드리지 않고, 놓을 때(FinishAsync(true)) 자리가 바뀌었으면
/// onCommit(source, newIdx, oldIdx)만 부른다. newIdx/oldIdx는 넘겨받은 rows(원본 포함) 안의 화면 순서 위치다.
/// </summary>
public sealed class ReorderDrag<T> where T : class
{
    private sealed class Row
    {
        public required FrameworkElement Element;
        public double Top, Height;
        public TranslateTransform Shift = null!;
        public Transform? OriginalTransform;
        public double OriginalY;
    }

    private readonly List<Row> _rows;          // 원본 제외, 화면 순서
    private readonly Row _src;
    private readonly List<Row> _extra;
    private readonly Func<T, int, int, Task> _onCommit;
    private readonly FrameworkElement _container;
    private readonly FrameworkElement? _card;
    private readonly object? _cardOpacity, _zIndex;
    private readonly bool _clamp, _raiseZ, _animate;
    private readonly ScrollViewer? _scroll;
    private readonly int _oldIdx;
    private readonly double _stride, _minDy, _maxDy;
    private readonly Point _origin;
    private int _newIdx, _applied = -1;
    private bool _suspended, _dead, _finished;

    public T Source { get; }

    private ReorderDrag(FrameworkElement container, List<Row> others, Row src, int oldIdx, List<Row> extra, T source,
        Func<T, int, int, Task> onCommit, FrameworkElement? card, bool clamp, bool raiseZ, bool animate, bool cancelOnScroll)
    {
        _container = container; _rows = others; _src = src; _oldIdx = _newIdx = oldIdx; _extra = extra;
        Source = source; _onCommit = onCommit; _card = card; _clamp = clamp; _raiseZ = raiseZ; _animate = animate;
        _origin = Mouse.GetPosition(container);

        // One slot = the source's height plus the spacing to its neighbour, which is what the
        // other rows move by to fill or open the gap.
        double spacing = oldIdx < others.Count ? others[oldIdx].Top - (src.Top + src.Height)
            : oldIdx > 0 ? src.Top - (others[oldIdx - 1].Top + others[oldIdx - 1].Height) : 0;
        _stride = src.Height + Math.Max(0, spacing);
        var all = others.Append(src).ToList();
        _minDy = all.Min(r => r.Top) - src.Top;
        _maxDy = all.Max(r => r.Top + r.Height) - (src.Top + src.Height);

        foreach (var r in all.Concat(extra)) Attach(r);
        if (raiseZ)
        {
            _zIndex = src.Element.ReadLocalValue(Panel.ZIndexProperty);
            Panel.SetZIndex(src.Element, 1000);
        }
        if (card != null)
        {
            _cardOpacity = card.ReadLocalValue(UIElement.OpacityProperty);
            card.Opacity = 0.85;
        }
        if (cancelOnScroll)
        {
            for (DependencyObject? d = container; d != null; d = VisualTreeHelper.GetParent(d))
                if (d is ScrollViewer sv) { _scroll = sv; break; }
            if (_scroll != null) _scroll.ScrollChanged += OnScrollChanged;
        }
    }

    /// <summary>
    /// Null when the source is not among the rows or the rows cannot be measured against the
    /// container. sourceCard is the visual card that shows the lifted look; clampToRows keeps the
    /// dragged row between the first and last row; raiseZIndex draws it above the other rows;
    /// extraDragRows (not in rows) travel with it; animate=false moves rows without easing;
    /// cancelOnScroll ends the drag without a reorder as soon as the enclosing list scrolls.
    /// </summary>
    public static ReorderDrag<T>? TryStart(
        FrameworkElement container,
        IEnumerable<(T item, FrameworkElement element)> rows,
        T source,
        FrameworkElement sourceElement,
        Func<T, int, int, Task> onCommit,
        FrameworkElement? sourceCard = null,
        bool clampToRows = false,
        bool raiseZIndex = false,
        IEnumerable<FrameworkElement>? extraDragRows = null,
        bool animate = true,
        bool cancelOnScroll = false)
    {
        try
        {
            Row? src = null;
            var others = new List<Row>();
            foreach (var (item, element) in rows)
            {
                bool isSource = ReferenceEquals(item, source);
                var el = isSource ? sourceElement : element;
                if (el == null || !el.IsVisible) continue;
                var row = new Row { Element = el, Top = el.TranslatePoint(new Point(0, 0), container).Y, Height = el.ActualHeight };
                if (isSource) src = row; else others.Add(row);
            }
            if (src == null) return null;
            others.Sort((a, b) => a.Top.CompareTo(b.Top));
            int oldIdx = others.Count(r => r.Top < src.Top);
            var extra = (extraDragRows ?? Enumerable.Empty<FrameworkElement>())
                .Select(e => new Row { Element = e, Height = e.ActualHeight }).ToList();
            return new ReorderDrag<T>(container, others, src, oldIdx, extra, source, onCommit,
                sourceCard, clampToRows, raiseZIndex, animate, cancelOnScroll);
        }
        catch (InvalidOperationException)
        {
            // TranslatePoint throws for an element outside the container's tree.
            return null;
        }
    }

    public void Update(MouseEventArgs e)
    {
        if (_dead || _finished) return;
        double dy = e.GetPosition(_container).Y - _origin.Y;
        if (_clamp) dy = Math.Clamp(dy, _minDy, _maxDy);
        SetY(_src, dy, false);
        foreach (var r in _extra) SetY(r, dy, false);
        if (_suspended) return;

        double center = _src.Top + _src.Height / 2 + dy;
        _newIdx = _rows.Count(r => r.Top + r.Height / 2 < center);
        ApplyShifts();
    }

    /// <summary>
    /// While suspended (the cursor is over another drop target) the other rows go back to their
    /// places and no reorder is pending; the dragged row still follows the cursor.
    /// </summary>
    public void SetSuspended(bool suspended)
    {
        if (_suspended == suspended) return;
        _suspended = suspended;
        if (suspended) { _newIdx = _oldIdx; ApplyShifts(); }
    }

    /// <summary>Puts every row back, then, on commit with a changed place, awaits onCommit.</summary>
    public async Task FinishAsync(bool commit)
    {
        if (_finished) return;
        _finished = true;
        Restore();
        if (commit && !_dead && !_suspended && _newIdx != _oldIdx)
            await _onCommit(Source, _newIdx, _oldIdx);
    }

    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (e.VerticalChange == 0 || _dead) return;
        _dead = true;
        Restore();
    }

    private void ApplyShifts()
    {
        if (_applied == _newIdx) return;
        _applied = _newIdx;
        // Other row k sits at k when it is before the new slot, else at k + 1; its original slot
        // was k before the old one and k + 1 after it.
        for (int k = 0; k < _rows.Count; k++)
        {
            int from = k < _oldIdx ? k : k + 1;
            int to = k < _newIdx ? k : k + 1;
            SetY(_rows[k], (to - from) * _stride, _animate);
        }
    }

    private void Attach(Row r)
    {
        r.OriginalTransform = r.Element.RenderTransform;
        if (r.Element.RenderTransform is TranslateTransform t && !t.IsFrozen)
        {
            r.Shift = t;
            r.OriginalY = t.Y;
        }
        else
        {
            r.Shift = new TranslateTransform();
            r.Element.RenderTransform = r.Shift;
        }
    }

    private void SetY(Row r, double y, bool animate)
    {
        if (animate)
            r.Shift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(r.OriginalY + y, TimeSpan.FromMilliseconds(140)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        else
        {
            r.Shift.BeginAnimation(TranslateTransform.YProperty, null);
            r.Shift.Y = r.OriginalY + y;
        }
    }

    private void Restore()
    {
        if (_scroll != null) _scroll.ScrollChanged -= OnScrollChanged;
        foreach (var r in _rows.Append(_src).Concat(_extra))
        {
            r.Shift.BeginAnimation(TranslateTransform.YProperty, null);
            r.Shift.Y = r.OriginalY;
            if (!ReferenceEquals(r.OriginalTransform, r.Shift)) r.Element.RenderTransform = r.OriginalTransform;
        }
        if (_raiseZ) RestoreLocal(_src.Element, Panel.ZIndexProperty, _zIndex);
        if (_card != null) RestoreLocal(_card, UIElement.OpacityProperty, _cardOpacity);
    }

    private static void RestoreLocal(DependencyObject o, DependencyProperty p, object? value)
    {
        if (value == null || value == DependencyProperty.UnsetValue) o.ClearValue(p);
        else o.SetValue(p, value);
    }
}
