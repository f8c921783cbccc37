using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Panel = System.Windows.Controls.Panel;

namespace Zaltavik.App.Controls;

/// <summary>
/// Toolbar panel with an overflow: items that do not fit remain in
/// <see cref="OverflowedChildren"/> and the caller hosts them behind
/// <see cref="MoreButton"/>. Elements with <c>IsSeparator</c> = true end a group;
/// a separator is only drawn between two groups that are shown. Visibility changes require
/// <see cref="Panel.InvalidateMeasure"/> to be called by the caller.
/// </summary>
public sealed class OverflowToolbarPanel : Panel
{
    public static readonly DependencyProperty IsSeparatorProperty =
        DependencyProperty.RegisterAttached(
            "IsSeparator", typeof(bool), typeof(OverflowToolbarPanel),
            new FrameworkPropertyMetadata(false));

    public static bool GetIsSeparator(DependencyObject element) =>
        (bool)element.GetValue(IsSeparatorProperty);

    public static void SetIsSeparator(DependencyObject element, bool value) =>
        element.SetValue(IsSeparatorProperty, value);

    private readonly List<UIElement> _overflowed = new();
    private readonly HashSet<UIElement> _shownSeparators = new();

    /// <summary>Elements that did not fit at the last measurement, in document order.</summary>
    public IReadOnlyList<UIElement> OverflowedChildren => _overflowed;

    /// <summary>The &quot;more&quot; button, expected to be the last child of the panel.</summary>
    public UIElement? MoreButton =>
        InternalChildren.Count > 0 ? InternalChildren[InternalChildren.Count - 1] : null;

    /// <summary>True if this element begins a new group - the preceding element is a separator.</summary>
    public bool StartsGroup(UIElement child)
    {
        var index = InternalChildren.IndexOf(child);
        return index > 0 && GetIsSeparator(InternalChildren[index - 1]);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (UIElement child in InternalChildren)
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));

        _overflowed.Clear();
        _shownSeparators.Clear();
        var more = MoreButton;
        // The more button's width is reserved up front, so it always has room even when nothing
        // overflows.
        var usedWidth = more?.DesiredSize.Width ?? 0.0;
        var height = more?.DesiredSize.Height ?? 0.0;
        var overflowing = false;
        UIElement? pendingSeparator = null;
        var groupVisible = false;

        for (var i = 0; i < InternalChildren.Count - 1; i++)
        {
            var child = InternalChildren[i];
            if (child.Visibility == Visibility.Collapsed)
                continue;
            if (GetIsSeparator(child))
            {
                // A separator is only kept pending after a group with a shown item, so leading and
                // doubled separators are never drawn.
                pendingSeparator = groupVisible ? child : null;
                continue;
            }

            height = Math.Max(height, child.DesiredSize.Height);
            // A pending separator is charged with the item after it, so a separator is only shown
            // together with a following item that fits.
            var width = child.DesiredSize.Width + (pendingSeparator?.DesiredSize.Width ?? 0);
            // Once one item overflows, all later items overflow too, keeping the shown items a
            // prefix in document order.
            if (!overflowing && usedWidth + width <= availableSize.Width)
            {
                usedWidth += width;
                groupVisible = true;
                if (pendingSeparator != null)
                    _shownSeparators.Add(pendingSeparator);
            }
            else
            {
                overflowing = true;
                _overflowed.Add(child);
            }

            // An item that overflowed also drops its pending separator.
            pendingSeparator = null;
        }

        return new Size(
            double.IsInfinity(availableSize.Width) ? usedWidth : Math.Min(usedWidth, availableSize.Width),
            height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var x = 0.0;
        for (var i = 0; i < InternalChildren.Count - 1; i++)
        {
            var child = InternalChildren[i];
            if (child.Visibility == Visibility.Collapsed
                || _overflowed.Contains(child)
                || (GetIsSeparator(child) && !_shownSeparators.Contains(child)))
            {
                // Hidden items get a zero rectangle so nothing of their previous position stays
                // drawn.
                child.Arrange(new Rect(0, 0, 0, 0));
                continue;
            }

            child.Arrange(new Rect(x, 0, child.DesiredSize.Width, finalSize.Height));
            x += child.DesiredSize.Width;
        }

        // The more button is placed right after the last shown item rather than at the right edge.
        MoreButton?.Arrange(new Rect(x, 0, MoreButton.DesiredSize.Width, finalSize.Height));
        return finalSize;
    }
}
