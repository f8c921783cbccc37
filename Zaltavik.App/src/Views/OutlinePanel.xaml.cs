using System.Windows;
using System.Windows.Controls;
using Zaltavik.App.ViewModels;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Markdown;

namespace Zaltavik.App.Views;

/// <summary>
/// The document outline as a sidebar list; sidebars instead of a popup leave the window behind them usable.
/// </summary>
public partial class OutlinePanel : UserControl
{
    private readonly Action<OutlineHeading> _goTo;
    private bool _showing;

    public OutlinePanel(Action<OutlineHeading> goTo)
    {
        _goTo = goTo;
        InitializeComponent();
    }

    /// <summary>
    /// Builds the indented list and says why it is empty; <paramref name="hasText"/> tells "no card" from "no headings".
    /// </summary>
    public void Show(IReadOnlyList<OutlineHeading> headings, bool hasText)
    {
        // Guards against reacting to the selection changes raised while the items are replaced.
        _showing = true;
        // With no headings the minimum has no input, so 1 stands in; no rows use it.
        var minLevel = headings.Count == 0 ? 1 : headings.Min(h => h.Level);
        HeadingList.ItemsSource = headings.Select(h => new Row(h, minLevel)).ToList();
        _showing = false;
        Header.Status = !hasText
            ? Loc.T("outlinePanel.none")
            : headings.Count == 0
                ? Loc.T("outlinePanel.empty")
                : Loc.F("outlinePanel.status", headings.Count);
    }

    private void HeadingList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_showing || HeadingList.SelectedItem is not Row row)
        {
            return;
        }

        // A one-shot jump, not a list to keep selected in, so clear it.
        HeadingList.SelectedItem = null;
        // Clearing the selection re-enters this handler with nothing selected, which returns early
        // before the jump.
        _goTo(row.Heading);
    }

    public sealed class Row
    {
        public Row(OutlineHeading heading, int minLevel)
        {
            Heading = heading;
            // 14 px base plus 14 per level below the shallowest; with headings from h2, an h4 gets
            // 14 + 2 * 14 = 42.
            Indent = new Thickness(14 + (heading.Level - minLevel) * 14, 0, 0, 0);
            // Weight by relative depth so a card that starts its own headings at h2 still reads
            // its top level as the top level.
            Weight = heading.Level == minLevel ? FontWeights.SemiBold : FontWeights.Normal;
        }

        public OutlineHeading Heading { get; }

        /// <summary>
        /// An empty heading shows a dash so its row keeps a height and can still be clicked.
        /// </summary>
        public string Text => Heading.Text.Length > 0 ? Heading.Text : "—";

        public Thickness Indent { get; }

        public FontWeight Weight { get; }
    }
}
