using CommunityToolkit.Mvvm.ComponentModel;

namespace TalkRemind_WPF.Models;

/// <summary>
/// A soft-deleted project, folder or room shown in the trash. Type is "project", "folder" or
/// "thread"; the restore target and path text are filled in after loading.
/// </summary>
public partial class TrashItem : ObservableObject
{
    public string Type { get; set; } = "";
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string DeletedAt { get; set; } = "";
    public string? Icon { get; set; }
    public string? Color { get; set; }
    public string? ProjectId { get; set; }
    public string? FolderId { get; set; }
    [ObservableProperty] private bool _canRestoreToOriginal;
    [ObservableProperty] private string _originalPathText = "";
    [ObservableProperty] private bool _isSelected;

    public string TypeLabel => Type switch
    {
        "project" => "프로젝트",
        "folder" => "폴더",
        _ => "채팅방",
    };
}
