using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalkRemind_WPF.Models;

/// <summary>
/// An issue the user follows on the tracker page. Saved as JSON in the local settings; the Last*
/// values are the baseline the next poll is compared with, NewIssueIds the linked issues not yet
/// seen. DotState is "ok", "changed" or "error".
/// </summary>
public partial class TrackedIssue : ObservableObject
{
    public int IssueId { get; set; }
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _projectName = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _dotState = "ok";
    [ObservableProperty] private string _lastChangeText = "";
    public string LastStatus { get; set; } = "";
    public List<int> LastChildIds { get; set; } = new();
    public List<int> LastRelationIds { get; set; } = new();
    public List<int> NewIssueIds { get; set; } = new();
    public int FailCount { get; set; }
    public string AddedAt { get; set; } = "";

    /// <summary>Unseen linked issues (badge).</summary>
    [JsonIgnore]
    public int NewCount => NewIssueIds.Count;

    /// <summary>NewIssueIds is changed in place, so its holder raises the count.</summary>
    public void RaiseNewCountChanged() => OnPropertyChanged(nameof(NewCount));
}
