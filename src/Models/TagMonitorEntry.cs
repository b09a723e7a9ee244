/*
 * Per-tag row for a monitor view: identity fields are plain, while the count, the monitoring flag
 * and the separator flag notify bindings when changed.
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalkRemind_WPF.Models;

public partial class TagMonitorEntry : ObservableObject
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#888888";
    [ObservableProperty] private int _count;
    [ObservableProperty] private bool _isMonitored;
    [ObservableProperty] private bool _showBarSeparator;
}
