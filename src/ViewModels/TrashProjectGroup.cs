/*
 * Groups folder groups under one project; ProjectItem is non-null only when the project itself is
 * trashed, as IsProjectInTrash reports.
 */
using System.Collections.ObjectModel;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.ViewModels;

public class TrashProjectGroup
{
    public string ProjectId { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public TrashItem? ProjectItem { get; set; }
    public bool IsProjectInTrash => ProjectItem != null;
    public ObservableCollection<TrashFolderGroup> FolderGroups { get; } = new();
}
