using System.Windows;

namespace TalkRemind_WPF.Views;

/// <summary>
/// The confirm dialog result: the primary button, the secondary button, or cancel.
/// </summary>
public enum ConfirmChoice { Primary, Secondary, Cancel }
