using System.Globalization;
using System.Windows.Data;
using Zaltavik.App.ViewModels;

namespace Zaltavik.App.Views;

/// <summary>
/// Turns the dashboard's board columns into one list of its document cards: the pinned
/// (flagged) ones first, then the rest, each part most recently edited first.
/// </summary>
public sealed class BoardDocumentsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A column holds loose cards and topic folders; a folder's cards count as the column's own.
        var cards = (value as IEnumerable<BoardColumnItem> ?? [])
            .SelectMany(column => column.Entries)
            .SelectMany(entry => entry switch
            {
                BoardCardItem card => [card],
                BoardTopicItem topic => topic.Cards,
                _ => Array.Empty<BoardCardItem>(),
            });
        return cards
            .OrderByDescending(card => card.Item.IsFlagged)
            .ThenByDescending(card => card.Note?.Updated ?? card.Note?.FileLastWriteUtc)
            .ToList();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
