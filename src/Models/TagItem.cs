/*
 * Tag model whose name, color and editing flag are generated observable properties that notify
 * bindings; Id, sort order and creation time are plain.
 */
using System;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalkRemind_WPF.Models;

public partial class TagItem : ObservableObject
{
    public string Id { get; set; } = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _color = "#888888";
    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    [ObservableProperty] private bool _isEditing;
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
