/*
 * Project model where only Name and LockedAt changes are announced to bindings through
 * PropertyChanged; the other settable properties are plain and raise nothing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TalkRemind_WPF.Models;

public class Project : INotifyPropertyChanged
{
    public string Id { get; set; } = "";
    private string _name = "";
    public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }
    public string Icon { get; set; }
    public string Color { get; set; }
    public string CreatedAt { get; set; } = "";
    public string DeletedAt { get; set; }
    public string ArchivedAt { get; set; }
    private string _lockedAt;
    /// <summary>
    /// Also raises IsLocked, because that value is derived from LockedAt; any non-empty string
    /// counts as locked.
    /// </summary>
    public string LockedAt { get => _lockedAt; set { _lockedAt = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsLocked)); } }
    public bool IsLocked => !string.IsNullOrEmpty(LockedAt);
    /// <summary>
    /// Shows the first ten characters of ArchivedAt after a label, or the whole string if it is
    /// shorter; empty when there is no archive time.
    /// </summary>
    public string ArchivedDateDisplay => !string.IsNullOrEmpty(ArchivedAt)
        ? "보관: " + (ArchivedAt.Length >= 10 ? ArchivedAt[..10] : ArchivedAt) : "";

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public override string ToString() => Name;
}
