/*
 * Groups trashed threads under one folder; FolderItem is non-null only when the folder itself is
 * trashed, as IsFolderInTrash reports.
 */
using System.Collections.ObjectModel;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.ViewModels;

public class TrashFolderGroup
{
    public string FolderId { get; set; } = "";
    public string FolderName { get; set; } = "";
    public TrashItem? FolderItem { get; set; }
    public bool IsFolderInTrash => FolderItem != null;
    public ObservableCollection<TrashItem> Threads { get; } = new();
}
