using Zaltavik.Core.Search;

namespace Zaltavik.App;

public partial class MainWindow
{
    /// <summary>One way a search result can be offered in the flyout.</summary>
    private sealed record SearchSuggestion(SearchResult Result, string Text)
    {
        /// <summary>
        /// The flyout shows an item's ToString, so this makes it display Text.
        /// </summary>
        public override string ToString() => Text;
    }
}
