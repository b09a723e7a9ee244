/*
 * Editable to-do line whose text and done flag notify bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalkRemind_WPF.Models;

public partial class TodoEditItem : ObservableObject
{
    [ObservableProperty]
    private string _text = "";
    [ObservableProperty]
    private bool _done;
}
