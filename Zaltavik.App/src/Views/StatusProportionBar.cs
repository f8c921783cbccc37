/*
 * Draws a horizontal bar split into rounded segments whose widths follow each segment's share of
 * the total count, colored by status. Segments with a count of zero or less are skipped, and if
 * none remain, a single track in the stroke color fills the width. Because Segments affects
 * rendering, setting it redraws the bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Zaltavik.App.ViewModels;

namespace Zaltavik.App.Views;

/// <summary>
/// Anteilsbalken: Projektanteile nach Statusfarbe.
/// </summary>
public sealed class StatusProportionBar : FrameworkElement
{
    private const double Gap = 2;

    public static readonly DependencyProperty SegmentsProperty = DependencyProperty.Register(
        nameof(Segments),
        typeof(IReadOnlyList<BarSegment>),
        typeof(StatusProportionBar),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<BarSegment>? Segments
    {
        get => (IReadOnlyList<BarSegment>?)GetValue(SegmentsProperty);
        set => SetValue(SegmentsProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Under infinite available width the bar asks for 0 width, and otherwise it takes all the
        // width offered.
        var width = double.IsInfinity(availableSize.Width) ? 0.0 : availableSize.Width;
        // Height is NaN when not set, and NaN > 0 is false, so the default of 5 applies.
        var height = Height;
        return new Size(width, height > 0 ? height : 5);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // Half the height as radius gives each segment pill-shaped ends.
        var radius = height / 2;
        var parts = (Segments ?? Array.Empty<BarSegment>()).Where(s => s.Count > 0).ToList();
        var total = parts.Sum(s => s.Count);

        if (total == 0)
        {
            dc.DrawRoundedRectangle(Brush("ControlStrokeColorDefaultBrush"), null,
                new Rect(0, 0, width, height), radius, radius);
            return;
        }

        // Gaps are subtracted first: width 100 with three parts leaves 96, and counts 1, 1, 2
        // (total 4) give widths 24, 24 and 48 at x = 0, 26 and 52.
        var available = Math.Max(0.0, width - Gap * (parts.Count - 1));
        var x = 0.0;
        foreach (var part in parts)
        {
            var segmentWidth = available * part.Count / total;
            dc.DrawRoundedRectangle(Brush(StatusBrushKey(part.StatusKey)), null,
                new Rect(x, 0, segmentWidth, height), radius, radius);
            x += segmentWidth + Gap;
        }
    }

    /// <summary>Statusschlüssel → Statusfarb-Ressource.</summary>
    private static string StatusBrushKey(string status) => status switch
    {
        "working" => "StatusWorkingBrush",
        "done" => "StatusDoneBrush",
        "out" => "StatusOutBrush",
        _ => "StatusDraftBrush",
    };

    /// <summary>
    /// A missing resource, or one that is not a Brush, falls back to gray.
    /// </summary>
    private Brush Brush(string key)
    {
        return TryFindResource(key) is Brush brush ? brush : Brushes.Gray;
    }
}
