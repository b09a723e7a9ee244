/*
 * Draws the CPU and memory history as small line charts on two canvases, rebuilding them whenever
 * the view model raises PropertyChanged or the control is resized. The view model's event is
 * subscribed when the DataContext changes, and the old view model is unsubscribed so it no longer
 * triggers redraws. Each chart is rescaled so its peak stays below the top edge, and is drawn as a
 * shaded area with a line on top.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views;

/// <summary>
/// PerfMonitorPanelView.xaml 的交互逻辑
/// </summary>
public partial class PerfMonitorPanelView : UserControl
{
    public PerfMonitorPanelView()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
        SizeChanged += (_, _) => DrawCharts();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooks the previous view model so replacing the DataContext does not leave it redrawing
        // this control.
        if (e.OldValue is PerfMonitorViewModel oldVm)
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;

        if (e.NewValue is PerfMonitorViewModel newVm)
            newVm.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e) => DrawCharts();

    private void DrawCharts()
    {
        var vm = DataContext as PerfMonitorViewModel;
        if (vm == null) return;

        DrawSingleChart(CpuChartCanvas, vm.CpuHistory, "#2563eb", 100);
        // Memory is scaled to MemoryTotalMb when that is positive and otherwise to a fixed 16000.
        DrawSingleChart(MemChartCanvas, vm.MemHistory, "#f97316", vm.MemoryTotalMb > 0 ? vm.MemoryTotalMb : 16000);
    }

    private static void DrawSingleChart(Canvas canvas, ObservableCollection<float> data, string colorHex, float maxValue)
    {
        // A polyline needs at least two points, and the x spacing below divides by Count - 1.
        if (data.Count < 2) return;
        var w = canvas.ActualWidth;
        var h = canvas.ActualHeight;
        if (w <= 0 || h <= 0) return;

        canvas.Children.Clear();

        var maxV = data.Max();
        // Keeps 10% headroom above the peak. For example, a scale of 100 with a peak of 95 becomes
        // 104.5.
        maxValue = Math.Max(maxValue, maxV * 1.1f);

        var points = new PointCollection();
        var padding = 2.0;
        for (int i = 0; i < data.Count; i++)
        {
            // Spreads the samples evenly inside a 2-unit margin. With a width of 104 and 5
            // samples, x is 2, 27, 52, 77 and 102.
            var x = padding + (w - padding * 2) * i / (data.Count - 1);
            // Inverts y so larger values sit higher. With a height of 54 and a scale of 100, a
            // value of 25 gives y = 2 + 50 × 0.75 = 39.5.
            var y = padding + (h - padding * 2) * (1 - data[i] / maxValue);
            points.Add(new Point(x, y));
        }

        var fillPoints = new PointCollection(points);
        // Adds the bottom-left and bottom-right corners so the fill closes down to the baseline.
        fillPoints.Insert(0, new Point(padding, h - padding));
        fillPoints.Add(new Point(w - padding, h - padding));

        var brush = (Brush)new BrushConverter().ConvertFromString(colorHex)!;

        var fill = new Polygon
        {
            Points = fillPoints,
            Fill = brush,
            Opacity = 0.15
        };
        canvas.Children.Add(fill);

        var line = new Polyline
        {
            Points = points,
            Stroke = brush,
            StrokeThickness = 1.5,
            StrokeLineJoin = PenLineJoin.Round
        };
        canvas.Children.Add(line);
    }
}
