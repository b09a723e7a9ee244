/*
 * How the notepad window is opened: with no special mode, as a new note, or for import.
 */
namespace TalkRemind_WPF.Views;

public enum NotepadOpenMode { None, New, Import }
