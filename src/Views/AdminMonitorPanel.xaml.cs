using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views;

public partial class AdminMonitorPanel : UserControl
{
    /// <summary>
    /// The L suffix keeps the products in long. 10 GB is 10,737,418,240 bytes, which overflows int.
    /// </summary>
    private const long DbLimitBytes  = 500L * 1024 * 1024;   // 500 MB
    private const long R2LimitBytes  = 10L * 1024 * 1024 * 1024; // 10 GB
    private bool _showStorage;
    private List<DailyStat> _growthData = [];

    /// <summary>관리자 페이지를 닫아 달라는 요청(닫기 버튼).</summary>
    public event EventHandler? CloseRequested;

    public AdminMonitorPanel()
    {
        InitializeComponent();
    }

    public async void Refresh() => await LoadAsync();

    /// <summary>페이지가 열릴 때: 관리자 통계 세 가지를 불러와 카드·차트를 채운다.</summary>
    public async Task LoadAsync()
    {
        SetStatus("불러오는 중...", isLoading: true);

        try
        {
            var supa = ((App)Application.Current).Supabase;
            var statsTask  = supa.GetAdminStatsAsync();
            var growthTask = supa.GetAdminGrowthStatsAsync();
            var activeTask = supa.GetAdminActiveUsersAsync();
            var profilesTask = supa.GetAllProfilesAsync();
            // The requests run concurrently. WhenAll rethrows a failure, which the catch
            // turns into the status message.
            await Task.WhenAll(statsTask, growthTask, activeTask, profilesTask);

            var stats = statsTask.Result;
            // Only missing stats abort before any card is updated. Missing growth or user data is
            // tolerated further down.
            if (stats is null)
            {
                SetStatus("데이터를 가져올 수 없습니다. get_admin_stats RPC가 설치됐는지 확인하세요.", isError: true);
                return;
            }

            ApplyStats(stats);
            ApplyGrowthStats(growthTask.Result);
            ApplyActiveUsers(activeTask.Result);
            // 전체 계정: 이름(없으면 id)과 관리자·테스터 표시
            ProfilesList.ItemsSource = profilesTask.Result
                .Select(p => (p.Name is { Length: > 0 } n ? n : p.Id) + (p.IsAdmin ? " · 관리자" : "") + (p.IsTester ? " · 테스터" : ""))
                .ToList();
            HideStatus();
            LastUpdatedText.Text = $"업데이트: {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            SetStatus("오류: " + ex.Message, isError: true);
        }
    }

    private void ApplyStats(AdminStats s)
    {
        DbSizeText.Text   = FormatBytes(s.DbSizeBytes);
        DbMaxText.Text    = "/ " + FormatBytes(DbLimitBytes);
        SetProgress(DbFillCol, DbEmptyCol, s.DbSizeBytes, DbLimitBytes);
        DbPercentText.Text = FormatPercent(s.DbSizeBytes, DbLimitBytes);

        StorageText.Text   = FormatBytes(s.TotalAttachmentBytes);
        StorageMaxText.Text = "/ " + FormatBytes(R2LimitBytes);
        SetProgress(StorageFillCol, StorageEmptyCol, s.TotalAttachmentBytes, R2LimitBytes);
        StoragePercentText.Text = FormatPercent(s.TotalAttachmentBytes, R2LimitBytes);

        MessageCountText.Text   = s.MessageCount.ToString("N0");
        FolderCountText.Text    = $"폴더 {s.FolderCount:N0}개";
    }

    private void ApplyActiveUsers(List<ActiveUser> users)
    {
        UserCountText.Text = (users?.Count ?? 0).ToString("N0");
    }

    private void ApplyGrowthStats(AdminGrowthStats? g)
    {
        _growthData = g?.DailyStats ?? [];
        DrawGrowthChart();
    }

    private void DrawGrowthChart()
    {
        // Clearing comes before the empty-data check, so a refresh that returns no days removes
        // the old chart.
        GrowthCanvas.Children.Clear();
        GrowthXAxis.Children.Clear();
        GrowthXAxis.ColumnDefinitions.Clear();

        if (_growthData.Count == 0) return;

        double w = GrowthCanvas.ActualWidth;
        double h = GrowthCanvas.ActualHeight;
        // ActualWidth is 0 before layout. GrowthCanvas_Loaded redraws once the canvas has a size.
        if (w <= 0) return;

        double[] values = _showStorage
            ? _growthData.Select(d => (double)d.BytesAdded).ToArray()
            : _growthData.Select(d => (double)d.MsgCount).ToArray();

        double maxVal = values.Max();
        // When every day is zero, dividing by 1 keeps all points on the baseline instead of
        // producing NaN coordinates.
        if (maxVal == 0) maxVal = 1;
        int n = _growthData.Count;
        double barW = w / n;

        // 배경 그리드선
        var gridBrush = new SolidColorBrush(Color.FromArgb(30, 128, 128, 128));
        for (int gi = 1; gi <= 3; gi++)
        {
            // Grid lines use the same h-6 scale as the points, at 1/4, 2/4 and 3/4 of it. With
            // h=120 the first is at y=91.5.
            double y = h - ((double)gi / 4 * (h - 6));
            GrowthCanvas.Children.Add(new Line
            {
                X1 = 0, Y1 = y, X2 = w, Y2 = y,
                Stroke = gridBrush, StrokeThickness = 1,
                StrokeDashArray = [3, 3]
            });
        }

        // 포인트 좌표 계산
        var pts = new Point[n];
        for (int i = 0; i < n; i++)
        {
            // Six pixels of headroom keep the peak below the top edge. With h=120, the highest
            // point lands at y=6, so the 7-pixel dot still fits inside the clipped canvas.
            double barH = values[i] / maxVal * (h - 6);
            // Each point is centred in its slot. With w=300 and n=30, barW=10 and the first x is
            // 5.
            pts[i] = new Point(i * barW + barW / 2, h - barH);
        }

        var lineColor = _showStorage
            ? Color.FromRgb(249, 115, 22)
            : Color.FromRgb(37, 99, 235);

        // Catmull-Rom → Bezier 부드러운 곡선
        var (curveGeo, fillGeo) = BuildSmoothPaths(pts, h);

        // 영역 채우기
        GrowthCanvas.Children.Add(new Path
        {
            Data = fillGeo,
            Fill = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint   = new Point(0, 1),
                GradientStops =
                [
                    new GradientStop(Color.FromArgb(55, lineColor.R, lineColor.G, lineColor.B), 0),
                    new GradientStop(Color.FromArgb(0,  lineColor.R, lineColor.G, lineColor.B), 1)
                ]
            }
        });

        // 선
        GrowthCanvas.Children.Add(new Path
        {
            Data = curveGeo,
            Stroke = new SolidColorBrush(lineColor),
            StrokeThickness = 2,
            Fill = Brushes.Transparent,
            StrokeLineJoin = PenLineJoin.Round
        });

        // 최대값 점 표시
        int maxIdx = Array.IndexOf(values, values.Max());
        // Array.IndexOf picks the first day when several share the maximum.
        var dot = new Ellipse
        {
            Width = 7, Height = 7,
            Fill = new SolidColorBrush(lineColor),
            Stroke = new SolidColorBrush(Colors.White),
            StrokeThickness = 1.5
        };
        // Offsetting by half the 7-pixel size centres the dot on the point.
        Canvas.SetLeft(dot, pts[maxIdx].X - 3.5);
        Canvas.SetTop(dot,  pts[maxIdx].Y - 3.5);
        dot.ToolTip = $"최대 — {_growthData[maxIdx].Day}  {(_showStorage ? FormatBytes((long)values[maxIdx]) : $"{values[maxIdx]:N0}건")}";
        GrowthCanvas.Children.Add(dot);

        // X축 날짜 레이블 (7일 간격 + 첫날 + 마지막날)
        for (int i = 0; i < n; i++)
            GrowthXAxis.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        foreach (int idx in new[] { 0, 7, 14, 21, n - 1 })
        {
            // Series shorter than 22 days skip the fixed indices that fall outside it.
            if (idx >= n) continue;
            // Days that don't parse get no label and leave their column empty.
            if (!DateTime.TryParse(_growthData[idx].Day, out var date)) continue;
            var lbl = new TextBlock
            {
                Text = date.ToString("M/d"),
                FontSize = 9,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = idx == n - 1 ? HorizontalAlignment.Right : HorizontalAlignment.Left
            };
            lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            Grid.SetColumn(lbl, idx);
            GrowthXAxis.Children.Add(lbl);
        }

        long totalVal = _showStorage
            ? _growthData.Sum(d => d.BytesAdded)
            : _growthData.Sum(d => d.MsgCount);
        GrowthTotalText.Text = _showStorage
            ? $"30일 합계  {FormatBytes(totalVal)}"
            : $"30일 합계  {totalVal:N0}건";
    }

    /// <summary>Catmull-Rom 스플라인 → 곡선 Path + 채우기 Path 반환</summary>
    private static (PathGeometry curve, PathGeometry fill) BuildSmoothPaths(Point[] pts, double h)
    {
        var lineFig = new PathFigure { StartPoint = pts[0] };
        // The fill starts on the baseline under the first point and rises to the curve with an
        // unstroked line. IsClosed then brings it back to that baseline start.
        var fillFig = new PathFigure { StartPoint = new Point(pts[0].X, h), IsClosed = true };
        fillFig.Segments.Add(new LineSegment(pts[0], isStroked: false));

        for (int i = 0; i < pts.Length - 1; i++)
        {
            // Clamping the neighbour index repeats the end point, so the first and last segments
            // still get a tangent without reading past the array.
            var p0 = pts[Math.Max(0, i - 1)];
            var p1 = pts[i];
            var p2 = pts[i + 1];
            var p3 = pts[Math.Min(pts.Length - 1, i + 2)];

            // Catmull-Rom to cubic Bezier: each control point sits one sixth of the
            // neighbour-to-neighbour span from its end point. With p0=(0,100), p1=(10,50),
            // p2=(20,80), c1 is (13.3, 46.7).
            var c1 = new Point(p1.X + (p2.X - p0.X) / 6.0, p1.Y + (p2.Y - p0.Y) / 6.0);
            var c2 = new Point(p2.X - (p3.X - p1.X) / 6.0, p2.Y - (p3.Y - p1.Y) / 6.0);

            lineFig.Segments.Add(new BezierSegment(c1, c2, p2, isStroked: true));
            fillFig.Segments.Add(new BezierSegment(c1, c2, p2, isStroked: true));
        }

        // Dropping to the baseline under the last point closes the area under the curve.
        fillFig.Segments.Add(new LineSegment(new Point(pts[^1].X, h), isStroked: true));

        return (new PathGeometry([lineFig]), new PathGeometry([fillFig]));
    }

    private void ChartMsgTab_Click(object sender, MouseButtonEventArgs e)
    {
        _showStorage = false;
        UpdateChartTabStyle();
        // Switching tabs redraws the chart. The hover label keeps the old series until the pointer
        // moves.
        DrawGrowthChart();
    }

    private void ChartStorageTab_Click(object sender, MouseButtonEventArgs e)
    {
        _showStorage = true;
        UpdateChartTabStyle();
        DrawGrowthChart();
    }

    private void UpdateChartTabStyle()
    {
        var activeBrush   = (Brush)FindResource("PrimaryBrush");
        var inactiveBrush = (Brush)FindResource("TextMutedBrush");

        ChartMsgTab.Background        = _showStorage ? Brushes.Transparent : activeBrush;
        ChartMsgTabText.Foreground    = _showStorage ? inactiveBrush : Brushes.White;

        ChartStorageTab.Background    = _showStorage ? activeBrush : Brushes.Transparent;
        ChartStorageTabText.Foreground = _showStorage ? Brushes.White : inactiveBrush;
    }

    private static void SetProgress(ColumnDefinition fill, ColumnDefinition empty, long used, long limit)
    {
        // Usage over the limit fills the bar completely, while FormatPercent still shows the real
        // value. Used 250 MB of 500 MB gives 50* and 50*.
        double pct = limit > 0 ? Math.Clamp((double)used / limit * 100, 0, 100) : 0;
        fill.Width  = new GridLength(pct,       GridUnitType.Star);
        empty.Width = new GridLength(100 - pct, GridUnitType.Star);
    }

    private static string FormatPercent(long used, long limit)
        => limit <= 0 ? "--" : $"{(double)used / limit * 100:0.#}%";

    private static string FormatBytes(long bytes)
    {
        // Zero and negative sizes both show as "0 B".
        if (bytes <= 0) return "0 B";
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024):0.#} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";
    }

    private void SetStatus(string msg, bool isLoading = false, bool isError = false)
    {
        StatusBanner.Visibility = Visibility.Visible;
        StatusText.Text = msg;
        StatusIcon.Data = isError
            ? (Geometry)FindResource("IconTriangleAlert")
            : (Geometry)FindResource("IconRotateCcw");
    }

    private void HideStatus() => StatusBanner.Visibility = Visibility.Collapsed;

    private void RefreshBtn_Click(object sender, RoutedEventArgs e) => Refresh();

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>페이지가 닫힐 때: 차트 데이터와 호버 표시를 비운다(다음 열기에 새로 불러온다).</summary>
    public Task UnloadAsync()
    {
        _growthData = [];
        GrowthCanvas.Children.Clear();
        HoverLine.Visibility  = Visibility.Collapsed;
        HoverLabel.Visibility = Visibility.Collapsed;
        return Task.CompletedTask;
    }

    private void GrowthCanvas_Loaded(object sender, RoutedEventArgs e) => DrawGrowthChart();

    private void GrowthHoverOverlay_MouseMove(object sender, MouseEventArgs e)
    {
        if (_growthData.Count == 0) return;
        double w = GrowthHoverOverlay.ActualWidth;
        double h = GrowthHoverOverlay.ActualHeight;
        if (w <= 0) return;

        var pos = e.GetPosition(GrowthHoverOverlay);
        // The overlay shares the chart's grid cell, so the same slot width puts the hover line on
        // the curve's points.
        double barW = w / _growthData.Count;
        // A pointer on the right edge gives pos.X/barW == n, so clamping keeps the index in range.
        // With w=300 and n=30, x=299 maps to 29.
        int idx = Math.Clamp((int)(pos.X / barW), 0, _growthData.Count - 1);
        var day = _growthData[idx];

        // 세로선 위치
        double lineX = idx * barW + barW / 2;
        HoverLine.X1 = HoverLine.X2 = lineX;
        HoverLine.Y2 = h;
        HoverLine.Visibility = Visibility.Visible;

        // 레이블 내용
        HoverLabelDate.Text  = day.Day;
        HoverLabelValue.Text = _showStorage
            ? FormatBytes(day.BytesAdded)
            : $"{day.MsgCount:N0}건";

        // 레이블 크기 측정 후 위치 계산
        HoverLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double labelW = HoverLabel.DesiredSize.Width;

        double labelX = lineX + 8;
        // If the label would run past the right edge, it flips to the left of the line.
        if (labelX + labelW > w) labelX = lineX - labelW - 8;

        Canvas.SetLeft(HoverLabel, labelX);
        Canvas.SetTop(HoverLabel, 4);
        HoverLabel.Visibility = Visibility.Visible;
    }

    private void GrowthHoverOverlay_MouseLeave(object sender, MouseEventArgs e)
    {
        HoverLine.Visibility  = Visibility.Collapsed;
        HoverLabel.Visibility = Visibility.Collapsed;
    }
}
