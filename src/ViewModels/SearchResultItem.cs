/*
 * Row model for a tree-indented search result list, with Depth setting the left margin and an
 * optional Action delegate attached. IsExpanded is the only notifying property, generated by the
 * toolkit's ObservableProperty attribute.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalkRemind_WPF.ViewModels;

public partial class SearchResultItem : ObservableObject
{
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string IconKey { get; init; } = "IconMessageSquare";
    public SearchResultKind Kind { get; init; }
    public string? IconColorHex { get; init; }
    public string? ItemId { get; init; }
    public string? GroupId { get; init; }
    public int Depth { get; init; }
    public bool IsLastChild { get; init; }
    public System.Action? Action { get; init; }
    public bool ShouldClose { get; init; } = true;
    /// <summary>
    /// Depth 2 indents by 36; other depths use 12 per level, so depth 1 gives 12.
    /// </summary>
    public System.Windows.Thickness IndentMargin => Depth == 2 ? new System.Windows.Thickness(36, 0, 0, 0) : new System.Windows.Thickness(Depth * 12, 0, 0, 0);
    public string? PreviewLabel { get; init; }
    public string? PreviewDetail { get; init; }
    public bool CanExpand { get; init; }

    [ObservableProperty]
    private bool _isExpanded;
}
