using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;

namespace Zaltavik.App.Editor;

/// <summary>
/// The autocomplete list under a text position of the editor. It never takes keyboard focus: the
/// editor keeps typing, and <see cref="MarkdownEditorAssist"/> moves the selection with
/// <see cref="Move"/> and accepts it. A click on a row chooses it.
/// </summary>
internal sealed class CompletionPopup
{
    private const double MaxListHeight = 260;
    private const double MinListWidth = 220;

    private readonly TextView _textView;
    private readonly Popup _popup;
    private readonly ListBox _list;

    public CompletionPopup(TextView textView)
    {
        _textView = textView;
        _list = new ListBox
        {
            Focusable = false,
            MaxHeight = MaxListHeight,
            MinWidth = MinListWidth,
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        _list.PreviewMouseLeftButtonUp += OnListClicked;

        var border = new Border { BorderThickness = new Thickness(1), Padding = new Thickness(2), Child = _list };
        border.SetResourceReference(Border.BackgroundProperty, "ApplicationBackgroundBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");

        _popup = new Popup
        {
            Child = border,
            PlacementTarget = textView,
            Placement = PlacementMode.Relative,
            StaysOpen = true,
            Focusable = false,
            AllowsTransparency = true,
        };
    }

    /// <summary>Raised when a row is clicked.</summary>
    public event Action<CompletionEntry>? Chosen;

    public bool IsOpen => _popup.IsOpen;

    /// <summary>The highlighted row, or null when the list is empty.</summary>
    public CompletionEntry? Selected => (_list.SelectedItem as ListBoxItem)?.Tag as CompletionEntry;

    /// <summary>
    /// Lists <paramref name="entries"/> with the first one highlighted, just below the 1-based
    /// <paramref name="line"/> and <paramref name="column"/>.
    /// </summary>
    public void Show(IReadOnlyList<CompletionEntry> entries, int line, int column)
    {
        _list.Items.Clear();
        foreach (var entry in entries)
            _list.Items.Add(new ListBoxItem { Content = RowFor(entry), Tag = entry, Focusable = false });
        _list.SelectedIndex = entries.Count > 0 ? 0 : -1;
        if (_list.SelectedItem is { } first)
            _list.ScrollIntoView(first);

        var position = _textView.GetVisualPosition(new TextViewPosition(line, column), VisualYPosition.LineBottom) - _textView.ScrollOffset;
        _popup.HorizontalOffset = position.X;
        _popup.VerticalOffset = position.Y;
        _popup.IsOpen = true;
    }

    public void Hide() => _popup.IsOpen = false;

    /// <summary>Moves the highlight by <paramref name="delta"/> rows, stopping at the first and last.</summary>
    public void Move(int delta)
    {
        if (_list.Items.Count == 0)
            return;

        _list.SelectedIndex = Math.Clamp(_list.SelectedIndex + delta, 0, _list.Items.Count - 1);
        _list.ScrollIntoView(_list.SelectedItem);
    }

    private void OnListClicked(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject source
            && ItemsControl.ContainerFromElement(_list, source) is ListBoxItem { Tag: CompletionEntry entry })
        {
            e.Handled = true;
            Chosen?.Invoke(entry);
        }
    }

    /// <summary>The label, with the hint after it in the secondary text colour.</summary>
    private static UIElement RowFor(CompletionEntry entry)
    {
        var row = new DockPanel { LastChildFill = true };
        if (entry.Detail is { Length: > 0 } detail)
        {
            var hint = new TextBlock { Text = detail, Margin = new Thickness(16, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            DockPanel.SetDock(hint, Dock.Right);
            row.Children.Add(hint);
        }

        var label = new TextBlock { Text = entry.Label, TextTrimming = TextTrimming.CharacterEllipsis };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        row.Children.Add(label);
        return row;
    }
}
