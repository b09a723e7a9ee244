/*
 * Sticky note model: generated observable properties notify bindings, while position, size, sort
 * order and creation time are plain properties that raise no change events.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalkRemind_WPF.Models;

public partial class StickyNote : ObservableObject
{
    public string Id { get; set; } = "";
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _content = "";
    public double FloatX { get; set; }
    public double FloatY { get; set; }
    public double FloatWidth { get; set; } = 300;
    public double FloatHeight { get; set; } = 250;
    [ObservableProperty] private bool _isFloating;
    [ObservableProperty] private double _fontSize = 20;
    [ObservableProperty] private string _bgColor = "";
    public int SortOrder { get; set; }
    public string CreatedAt { get; set; } = "";

    /// <summary>
    /// Falls back to a fixed placeholder when Title is null, empty or whitespace.
    /// </summary>
    public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? "제목 없음" : Title;

    /// <summary>
    /// The generated setters call these hooks, which re-announce DisplayTitle so bound headers
    /// refresh.
    /// </summary>
    partial void OnTitleChanged(string value) => OnPropertyChanged(nameof(DisplayTitle));
    partial void OnContentChanged(string value) => OnPropertyChanged(nameof(DisplayTitle));
}
