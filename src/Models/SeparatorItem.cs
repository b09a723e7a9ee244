/*
 * Wraps a memo message so a separator shares its selection: reads and writes go straight to the
 * message, and the message's IsSelected changes are re-raised as this item's own.
 */
using System.ComponentModel;

namespace TalkRemind_WPF.Models;

/// <summary>메모 카드 사이 경계선 항목 — 메시지의 선택 상태를 따른다.</summary>
public class SeparatorItem : INotifyPropertyChanged
{
    private readonly MemoMessage _message;

    public string MessageId => _message.Id;

    public bool IsSelected
    {
        get => _message.IsSelected;
        set => _message.IsSelected = value;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public SeparatorItem(MemoMessage message)
    {
        _message = message;
        // Forwarding relies on this handler; nothing in this class unsubscribes it.
        _message.PropertyChanged += Message_PropertyChanged;
    }

    private void Message_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MemoMessage.IsSelected))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
}
