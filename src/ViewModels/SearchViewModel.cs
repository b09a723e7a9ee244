/*
 * Two enums: the kinds of entry a search result list can hold, and the categories a search can be
 * narrowed to.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.ViewModels;

public enum SearchResultKind
{
    Project,
    Folder,
    Room,
    Command,
    Message,
    SectionHeader,
    Tag,
}

public enum SearchFilter
{
    All,
    Project,
    Shortcut,
    Menu,
    Feature,
    Tag,
    Chat,
}
