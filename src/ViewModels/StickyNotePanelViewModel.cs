/*
 * Forwards sticky-note operations to StickyNoteService and exposes the service's own Notes
 * collection, so the service holds the list and its persistence. The view model keeps only
 * ExpandedNote, the one note open for editing. Creating a note expands it, and deleting the
 * expanded note clears it. The Schedule methods pass edits straight to the service's scheduled
 * saves.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.ViewModels;

public partial class StickyNotePanelViewModel : ObservableObject
{
    private readonly StickyNoteService _service;

    [ObservableProperty] private StickyNote? _expandedNote;

    /// <summary>
    /// Returns the service's collection itself, so bindings see every change the service makes to
    /// it.
    /// </summary>
    public ObservableCollection<StickyNote> Notes => _service.Notes;

    public StickyNotePanelViewModel(StickyNoteService service) => _service = service;

    public async Task LoadAsync() => await _service.LoadAsync();

    [RelayCommand]
    private async Task CreateNote(string? title)
    {
        var created = await _service.CreateAsync(title ?? "");
        ExpandedNote = created; // 방금 만든 메모를 바로 펼쳐 편집
    }

    [RelayCommand]
    private async Task CreateAndFloat(string? title)
    {
        var created = await _service.CreateAsync(title ?? "");
        // Unlike CreateNote, this leaves ExpandedNote unchanged and only marks the new note as
        // floating.
        await _service.SetFloatingAsync(created, true);
    }

    /// <summary>
    /// IsFloating is read when the command runs, and the opposite value is requested.
    /// </summary>
    [RelayCommand]
    private async Task ToggleFloat(StickyNote note) =>
        await _service.SetFloatingAsync(note, !note.IsFloating);

    /// <summary>
    /// The command parameter must be a (note, delta) tuple.
    /// </summary>
    [RelayCommand]
    private async Task ReorderNote((StickyNote note, int delta) p) =>
        await _service.ReorderAsync(p.note, p.delta);

    [RelayCommand]
    private async Task Delete(StickyNote note)
    {
        // Cleared before the await, so the view is not left bound to a note that is being deleted.
        if (ExpandedNote == note) ExpandedNote = null;
        await _service.DeleteAsync(note);
    }

    public void ScheduleContentSave(StickyNote note, string content) =>
        _service.ScheduleContentSave(note, content);

    public void ScheduleTitleSave(StickyNote note, string title) =>
        _service.ScheduleTitleSave(note, title);

    public void ScheduleBgColorSave(StickyNote note, string bgColor) =>
        _service.ScheduleBgColorSave(note, bgColor);
}
