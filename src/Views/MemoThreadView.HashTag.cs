/*
 * Lets the user pick hashtags for a memo from a filterable dropdown built from TagService, either
 * for a new memo or for a message being edited inline. For a new memo the chosen ids live in
 * _selectedTagIds, are mirrored to the view model as a comma-joined string, and are shown as
 * removable chips in four input areas. When _editingTagMessage is set, selection comes from that
 * message's EditTagIds, and saving compares normalized id lists before calling the view model.
 * Most selection changes rebuild the chips and, if the dropdown is open, the dropdown too. The
 * file also resizes the hashtag popup and runs a snippet suggestion popup that replaces a typed
 * token at the caret.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views;

public partial class MemoThreadView
{
    // ── 팝업 빌더 ────────────────────────────────────────────
    private void RebuildHashTagButtons(string filter = "")
    {
        // The host and both lists are cleared together so that index i in _hashTagDropdownBtns
        // keeps matching index i in _hashTagDropdownItems once AddHashTagDropdownButtons refills
        // them.
        HashTagHost.Children.Clear();
        _hashTagDropdownBtns.Clear();
        _hashTagDropdownItems.Clear();
        var source = TagService.Items;
        // An empty filter keeps every tag; otherwise the name must start with the filter, ignoring
        // case, so "wo" matches "Work" but not "Homework".
        var matched = filter.Length == 0
            ? source.ToList()
            : source.Where(t => t.Name.StartsWith(filter, StringComparison.OrdinalIgnoreCase)).ToList();
        // With no match only a message row is added and both lists stay empty, so there is no
        // button to select.
        if (matched.Count == 0)
        {
            HashTagHost.Children.Add(new TextBlock
            {
                Text = filter.Length > 0 ? "일치하는 태그가 없습니다." : "태그가 없습니다.",
                FontSize = (double)FindResource("Fs12"),
                Foreground = (Brush)FindResource("TextMutedBrush"),
                Margin = new Thickness(12, 6, 12, 6),
            });
            return;
        }

        // Selected tags come first and unselected ones after, each group in TagService order; the
        // divider is added only when both groups are non-empty.
        var selected = matched.Where(t => IsHashTagSelected(t.Id)).ToList();
        var unselected = matched.Where(t => !IsHashTagSelected(t.Id)).ToList();
        AddHashTagDropdownButtons(selected);
        if (selected.Count > 0 && unselected.Count > 0)
            HashTagHost.Children.Add(BuildHashTagDropdownSeparator());
        AddHashTagDropdownButtons(unselected);
    }

    /// <summary>
    /// Each button and its tag are appended at the same position in the two lists, which is how a
    /// button is later mapped back to its tag.
    /// </summary>
    private void AddHashTagDropdownButtons(IEnumerable<TagItem> tags)
    {
        foreach (var tag in tags)
        {
            var btn = BuildHashTagMenuButton(tag);
            btn.Click += HashTagDropdownItem_Click;
            _hashTagDropdownBtns.Add(btn);
            _hashTagDropdownItems.Add(tag);
            HashTagHost.Children.Add(btn);
        }
    }

    /// <summary>
    /// A thin, semi-transparent divider that does not take clicks.
    /// </summary>
    private Border BuildHashTagDropdownSeparator()
    {
        var lineBrush = (Brush)FindResource("LineBrush");
        return new Border
        {
            Height = 1,
            Margin = new Thickness(10, 6, 10, 6),
            Background = lineBrush,
            Opacity = 0.55,
            IsHitTestVisible = false,
        };
    }

    /// <summary>
    /// The row shows a '#' chip tinted with the tag colour at 20% opacity, the name, and a check
    /// mark when selected; tag.Color must parse as a colour, otherwise ConvertFromString throws.
    /// </summary>
    private Button BuildHashTagMenuButton(TagItem tag)
    {
        var isSelected = IsHashTagSelected(tag.Id);
        var color = (Color)ColorConverter.ConvertFromString(tag.Color);
        var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var chip = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(0, 0, 8, 0),
            Background = new SolidColorBrush(color) { Opacity = 0.2 },
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "#",
                FontSize = (double)FindResource("Fs13"),
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(tag.Color)),
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        content.Children.Add(chip);
        content.Children.Add(new TextBlock
        {
            Text = tag.Name,
            FontSize = (double)FindResource("Fs13"),
            Foreground = (Brush)FindResource("TextBrush")
        });
        if (isSelected)
        {
            content.Children.Add(new TextBlock
            {
                Text = "✓",
                FontSize = (double)FindResource("Fs12"),
                Foreground = (Brush)FindResource("TextMutedBrush"),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
        }
        return new Button { Style = (Style)FindResource("SlashMenuItem"), Content = content };
    }

    /// <summary>
    /// During inline editing, selection is read from the edited message's pending EditTagIds;
    /// otherwise it is read from the new-memo list.
    /// </summary>
    private bool IsHashTagSelected(string tagId)
        => _editingTagMessage == null
            ? _selectedTagIds.Contains(tagId)
            : SplitTagIds(_editingTagMessage.EditTagIds).Contains(tagId);

    /// <summary>
    /// Toggles the tag in the new-memo list, which keeps insertion order, so choosing a then b
    /// stores "a,b"; an empty list stores null rather than an empty string.
    /// </summary>
    private void ApplySelectedTag(TagItem tag)
    {
        if (DataContext is not IRoomVm vm) return;

        if (_selectedTagIds.Contains(tag.Id))
            _selectedTagIds.Remove(tag.Id);
        else
            _selectedTagIds.Add(tag.Id);
        vm.NewMemoTagIds = _selectedTagIds.Count > 0 ? string.Join(",", _selectedTagIds) : null;

        RebuildSelectedTagChips();
        if (_hashTagDropdownOpen)
            RebuildHashTagButtons(_hashTagCurrentFilter);
    }

    /// <summary>
    /// Hides the chip areas directly instead of calling RebuildSelectedTagChips, and does not
    /// refresh an open dropdown.
    /// </summary>
    private void ClearAllSelectedTags()
    {
        if (DataContext is not IRoomVm vm) return;
        _selectedTagIds.Clear();
        vm.NewMemoTagIds = null;
        foreach (var area in new[] { SelectedTagsArea, SelectedTagsAreaCode, SelectedTagsAreaSheet, SelectedTagsAreaTodo })
        {
            area.Children.Clear();
            area.Visibility = Visibility.Collapsed;
        }
        UpdateInputBoxTopSpacing();
    }

    /// <summary>
    /// Loads the selection from a view-model string with trimming, blank removal and
    /// de-duplication, so " a, ,b,a" becomes [a, b]; unlike SplitTagIds it does not strip brackets
    /// or quotes.
    /// </summary>
    private void SyncSelectedTagsFromVm(string? tagIds)
    {
        _selectedTagIds.Clear();
        if (!string.IsNullOrWhiteSpace(tagIds))
        {
            foreach (var id in tagIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!_selectedTagIds.Contains(id))
                    _selectedTagIds.Add(id);
            }
        }
        RebuildSelectedTagChips();
        if (_hashTagDropdownOpen)
            RebuildHashTagButtons(_hashTagCurrentFilter);
    }

    /// <summary>
    /// Every area gets its own chip instances, because one WPF element can have only one visual
    /// parent.
    /// </summary>
    private void RebuildSelectedTagChips()
    {
        var areas = new[] { SelectedTagsArea, SelectedTagsAreaCode, SelectedTagsAreaSheet, SelectedTagsAreaTodo };
        foreach (var area in areas)
        {
            area.Children.Clear();
            area.Visibility = Visibility.Collapsed;
        }

        if (_selectedTagIds.Count == 0)
        {
            UpdateInputBoxTopSpacing();
            return;
        }

        foreach (var id in _selectedTagIds.ToList())
        {
            var tag = TagService.GetById(id);
            // Ids that TagService no longer knows are skipped for display but stay selected.
            if (tag == null) continue;
            foreach (var area in areas)
                area.Children.Add(BuildSelectedTagChip(tag));
        }
        UpdateOuterSelectedTagsVisibility();
        UpdateInputBoxTopSpacing();

        // The three mode areas become visible whenever any id is selected, even if no chip was
        // built; the main area's visibility is set by UpdateOuterSelectedTagsVisibility.
        foreach (var area in areas.Where(h => !ReferenceEquals(h, SelectedTagsArea)))
            area.Visibility = Visibility.Visible;
    }

    private void UpdateOuterSelectedTagsVisibility()
    {
        if (_selectedTagIds.Count == 0)
        {
            SelectedTagsArea.Visibility = Visibility.Collapsed;
            return;
        }
        SelectedTagsArea.Visibility = _codeMode || _sheetMode || _todoMode
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// With tags present the top padding grows from 8 to 14 to leave room for the chips, and the
    /// placeholder margin follows so it stays level with the text.
    /// </summary>
    private void UpdateInputBoxTopSpacing()
    {
        var hasTags = _selectedTagIds.Count > 0;
        InputBox.Padding = hasTags
            ? new Thickness(3, 14, 8, 4)
            : new Thickness(3, 8, 8, 4);
        InputPlaceholder.Margin = hasTags
            ? new Thickness(9, 14, 0, 0)
            : new Thickness(9, 8, 0, 0);
    }

    /// <summary>
    /// The label size is the bubble font size minus 2, clamped to 10–14: a size of 18 gives 14, 11
    /// gives 10, and a null Vm (default 14) gives 12.
    /// </summary>
    private FrameworkElement BuildSelectedTagChip(TagItem tag)
    {
        var color = (Color)ColorConverter.ConvertFromString(tag.Color);
        var chipFontSize = Vm?.BubbleFontSize ?? 14d;
        var chipLabelSize = Math.Min(Math.Max(10d, chipFontSize - 2d), 14d);
        var chip = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 4, 0),
            Background = new SolidColorBrush(color) { Opacity = 0.2 },
        };
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        var hashLabel = new TextBlock
        {
            Text = $"#{tag.Name}",
            FontSize = chipLabelSize,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A resource reference instead of a fixed brush lets the label follow theme changes.
        hashLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        content.Children.Add(hashLabel);
        var removeBtn = new Button
        {
            Width = 14,
            Height = 14,
            Margin = new Thickness(6, 0, 0, 0),
            IsTabStop = false,
            FocusVisualStyle = null,
            Cursor = System.Windows.Input.Cursors.Arrow,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Tag = tag.Id
        };
        removeBtn.SetResourceReference(Control.ForegroundProperty, "TextMutedBrush");
        var removeIcon = new System.Windows.Shapes.Path
        {
            Data = (Geometry)FindResource("IconX"),
            Width = 8,
            Height = 8,
            StrokeThickness = 1.7,
            Stretch = Stretch.Uniform,
        };
        // The X icon's stroke binds to the enclosing button's Foreground, so the hover handlers
        // that swap Foreground also recolour the icon.
        removeIcon.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Button), 1)
        });
        removeBtn.Content = removeIcon;
        // A bare template with a transparent Border makes the whole 14×14 area clickable and drops
        // the default button chrome.
        var removeTemplate = new ControlTemplate(typeof(Button));
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        borderFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        presenterFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenterFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        borderFactory.AppendChild(presenterFactory);
        removeTemplate.VisualTree = borderFactory;
        removeBtn.Template = removeTemplate;
        removeBtn.MouseEnter += (_, _) => removeBtn.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        removeBtn.MouseLeave += (_, _) => removeBtn.SetResourceReference(Control.ForegroundProperty, "TextMutedBrush");
        // Removes the tag and updates the view model the same way ApplySelectedTag does, then
        // rebuilds the chips, which discards this chip.
        removeBtn.Click += (_, _) =>
        {
            _selectedTagIds.Remove(tag.Id);
            if (DataContext is IRoomVm vm)
                vm.NewMemoTagIds = _selectedTagIds.Count > 0 ? string.Join(",", _selectedTagIds) : null;
            RebuildSelectedTagChips();
            if (_hashTagDropdownOpen)
                RebuildHashTagButtons(_hashTagCurrentFilter);
        };
        content.Children.Add(removeBtn);
        chip.Child = content;
        return chip;
    }

    /// <summary>
    /// Normalizes a stored id string by splitting on commas, trimming, stripping surrounding [ ]
    /// and quote characters, dropping empties and de-duplicating; for example ["a","b","a"] becomes
    /// [a, b].
    /// </summary>
    private static List<string> SplitTagIds(string? tagIds)
    {
        if (string.IsNullOrWhiteSpace(tagIds)) return new List<string>();
        return tagIds
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(id => id.Trim().Trim('[', ']', '"'))
            .Where(id => id.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Returns null for an empty result, so "no tags" has a single representation.
    /// </summary>
    private static string? JoinTagIds(IEnumerable<string> ids)
    {
        var clean = ids
            .Select(id => id.Trim().Trim('[', ']', '"'))
            .Where(id => id.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        return clean.Count == 0 ? null : string.Join(",", clean);
    }

    /// <summary>
    /// Compares normalized forms in order, so "a, b" matches ["a","b"] but "a,b" does not match
    /// "b,a".
    /// </summary>
    private static bool SameTagIds(string? left, string? right)
        => string.Equals(JoinTagIds(SplitTagIds(left)), JoinTagIds(SplitTagIds(right)), StringComparison.Ordinal);

    /// <summary>
    /// Copies the message's saved tags into EditTagIds in normalized form before editing starts.
    /// </summary>
    private void PrepareEditTags(MemoMessage m)
    {
        m.EditTagIds = JoinTagIds(SplitTagIds(m.TagIds));
        m.RefreshTagDisplay();
    }

    /// <summary>
    /// List.Remove returns false when the id is absent, so the toggle appends it at the end
    /// instead.
    /// </summary>
    private void ToggleEditingTag(MemoMessage m, TagItem tag)
    {
        var ids = SplitTagIds(m.EditTagIds);
        if (!ids.Remove(tag.Id)) ids.Add(tag.Id);
        m.EditTagIds = JoinTagIds(ids);
    }

    /// <summary>
    /// Switches the dropdown to edit mode for the button's message, anchored 4 pixels below the
    /// button; clearing the inline box and token length detaches filtering from typed text, and the
    /// empty filter lists all tags.
    /// </summary>
    private void EditTagAddBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not MemoMessage m) return;
        _editingTagMessage = m;
        _hashTagInlineEditBox = null;
        _hashTagActiveTokenLength = 0;
        HashTagDropdownPopup.PlacementTarget = fe;
        HashTagDropdownPopup.Placement = PlacementMode.Bottom;
        HashTagDropdownPopup.HorizontalOffset = 0;
        HashTagDropdownPopup.VerticalOffset = 4;
        FilterHashDropdown("");
    }

    /// <summary>
    /// Removing a tag is saved immediately; the dropdown is refreshed only if the same message is
    /// still being edited and the dropdown is open.
    /// </summary>
    private async void EditTagRemoveBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not TagItem tag) return;
        var m = FindEditingMessage(fe);
        if (m == null) return;
        var ids = SplitTagIds(m.EditTagIds);
        ids.Remove(tag.Id);
        m.EditTagIds = JoinTagIds(ids);
        await SaveInlineEditTagsAsync(m);
        if (ReferenceEquals(_editingTagMessage, m) && _hashTagDropdownOpen)
            RebuildHashTagButtons(_hashTagCurrentFilter);
    }

    /// <summary>
    /// Skips the view-model call when the normalized ids equal the saved ones; an empty set is sent
    /// as null.
    /// </summary>
    private async Task SaveInlineEditTagsAsync(MemoMessage m)
    {
        var tagIds = JoinTagIds(SplitTagIds(m.EditTagIds));
        if (SameTagIds(tagIds, m.TagIds)) return;
        await Vm.UpdateMemoTagsAsync(m.Id, tagIds);
    }

    private async Task SaveInlineEditChangesAsync(MemoMessage m, string? newContent)
    {
        // Trailing newlines, spaces and tabs are trimmed, and empty or unchanged content is not
        // sent; tags are saved after the content either way.
        var content = newContent?.TrimEnd('\r', '\n', ' ', '\t');
        if (!string.IsNullOrEmpty(content) && content != m.Content)
            await Vm.EditMemoCommand.ExecuteAsync((m.Id, content));
        await SaveInlineEditTagsAsync(m);
    }

    /// <summary>
    /// Removes the most recently added tag only when the input is blank after trimming, and reports
    /// whether a tag was removed.
    /// </summary>
    private bool TryRemoveLastSelectedTagFromEmptyInput()
    {
        if (_selectedTagIds.Count == 0) return false;
        var text = new TextRange(InputBox.Document.ContentStart, InputBox.Document.ContentEnd).Text.Trim();
        if (text.Length > 0) return false;
        if (DataContext is not IRoomVm vm) return false;
        _selectedTagIds.RemoveAt(_selectedTagIds.Count - 1);
        vm.NewMemoTagIds = _selectedTagIds.Count > 0 ? string.Join(",", _selectedTagIds) : null;
        RebuildSelectedTagChips();
        if (_hashTagDropdownOpen)
            RebuildHashTagButtons(_hashTagCurrentFilter);
        return true;
    }

    /// <summary>
    /// Memo tag displays are refreshed and an open dropdown is rebuilt, with the highlight reset to
    /// the first button, or to -1 when there is none.
    /// </summary>
    private void OnTagServiceChanged()
    {
        foreach (var memo in Vm?.MemoMessages ?? new())
            memo.RefreshTagDisplay();

        if (_hashTagDropdownOpen)
        {
            RebuildHashTagButtons(_hashTagCurrentFilter);
            SetHashTagDropdownSelection(_hashTagDropdownBtns.Count > 0 ? 0 : -1);
        }
    }

    /// <summary>
    /// Width is clamped between MinWidth and 500 and height between MinHeight and 600, and the
    /// offsets shift by half the growth; dragging a 300-wide popup by +40 gives 340 and moves it
    /// right by 20, computed before Width is assigned.
    /// </summary>
    private void HashTagResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        double newW = Math.Clamp(HashTagPopupBorder.Width  + e.HorizontalChange, HashTagPopupBorder.MinWidth,  500);
        double newH = Math.Clamp(HashTagPopupBorder.Height + e.VerticalChange,   HashTagPopupBorder.MinHeight, 600);
        HashTagPopup.HorizontalOffset += (newW - HashTagPopupBorder.Width)  / 2;
        HashTagPopup.VerticalOffset   += (newH - HashTagPopupBorder.Height) / 2;
        HashTagPopupBorder.Width  = newW;
        HashTagPopupBorder.Height = newH;
    }

    /// <summary>
    /// Group 1 of the regex match is the token, matched case-insensitively as a prefix of snippet
    /// shortcuts; with no match or no snippet the popup closes.
    /// </summary>
    private void UpdateSnippetSuggest(string caretText)
    {
        var m = _suggestTokenRegex.Match(caretText);
        if (!m.Success) { CloseSnippetSuggest(); return; }
        var token = m.Groups[1].Value;
        var matched = SnippetService.Items
            .Where(s => s.Shortcut.StartsWith(token, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (matched.Count == 0) { CloseSnippetSuggest(); return; }

        _suggestToken = token;
        SnippetSuggestHost.Children.Clear();
        _suggestButtons.Clear();
        _suggestItems.Clear();
        foreach (var s in matched)
        {
            var btn = BuildSnippetMenuButton(s);
            btn.Click += SuggestItem_Click;
            _suggestButtons.Add(btn);
            _suggestItems.Add(s);
            SnippetSuggestHost.Children.Add(btn);
        }
        _suggestCaretRect = InputBox.CaretPosition.GetCharacterRect(LogicalDirection.Forward);
        SnippetSuggestPopup.HorizontalOffset = _suggestCaretRect.X - 8;
        RepositionSnippetSuggest();
        SnippetSuggestPopup.IsOpen = true;
        SetSuggestSelection(0);
    }

    /// <summary>
    /// Places the popup 14 pixels above the caret's top; the popup height is known only after
    /// layout, so SizeChanged runs this again.
    /// </summary>
    private void RepositionSnippetSuggest()
    {
        SnippetSuggestPopup.VerticalOffset =
            _suggestCaretRect.Top - SnippetSuggestBorder.ActualHeight - 14;
    }

    private void SnippetSuggestBorder_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (SnippetSuggestPopup.IsOpen) RepositionSnippetSuggest();
    }

    /// <summary>
    /// Returns early when nothing is highlighted and the popup is already closed.
    /// </summary>
    private void CloseSnippetSuggest()
    {
        if (_suggestIdx < 0 && !SnippetSuggestPopup.IsOpen) return;
        _suggestIdx = -1;
        SnippetSuggestPopup.IsOpen = false;
    }

    /// <summary>
    /// The highlight is carried by the button Tag string "selected"; every other button gets null.
    /// </summary>
    private void SetSuggestSelection(int idx)
    {
        _suggestIdx = idx;
        for (int i = 0; i < _suggestButtons.Count; i++)
            _suggestButtons[i].Tag = (i == idx) ? "selected" : null;
    }

    private void SuggestItem_Click(object sender, RoutedEventArgs e)
    {
        int idx = _suggestButtons.IndexOf((Button)sender);
        if (idx >= 0) ActivateSuggest(idx);
    }

    /// <summary>
    /// Replaces the token plus one more character ending at the caret, so the token "sig" removes
    /// four characters; if that offset falls before the document start, the range collapses to the
    /// caret and the snippet is only inserted.
    /// </summary>
    private void ActivateSuggest(int idx)
    {
        if (idx < 0 || idx >= _suggestItems.Count) return;
        var item = _suggestItems[idx];
        int replaceLen = _suggestToken.Length + 1;
        CloseSnippetSuggest();
        var caret = InputBox.CaretPosition;
        var from = caret.GetPositionAtOffset(-replaceLen, LogicalDirection.Backward);
        var range = new TextRange(from ?? caret, caret);
        range.Text = item.Content;
        InputBox.CaretPosition = range.End;
        InputBox.Focus();
    }
}
