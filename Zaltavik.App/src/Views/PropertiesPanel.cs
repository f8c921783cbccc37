using System.Windows.Controls;
using Zaltavik.App.ViewModels;
using Zaltavik.Core.Localization;
using Wpf.Ui.Controls;

namespace Zaltavik.App.Views;

/// <summary>
/// Properties panel — shows the properties of the current selection.
/// With nothing selected it shows the empty hint.
/// </summary>
public partial class PropertiesPanel : UserControl
{
    public PropertiesPanel()
    {
        InitializeComponent();
        // Starts out in the empty state, so the header shows the hint before any selection
        // arrives.
        Show(null);
    }

    /// <summary>Displays the selection's properties; null shows the empty hint.</summary>
    public void Show(SelectionProperties? properties)
    {
        var has = properties != null;
        Body.Visibility = has ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // The null-forgiving operator is safe here because has is true only when properties is
        // non-null.
        Header.Status = has ? $"{properties!.TypeLabel}: {properties.Title}" : Loc.T("props.empty");
        Header.SetSymbol(properties?.Symbol ?? SymbolRegular.Info24);
        DescriptionText.Text = properties?.Description ?? string.Empty;
        // The description line collapses when the text is null or empty, so it leaves no blank
        // gap.
        DescriptionText.Visibility = string.IsNullOrEmpty(properties?.Description)
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
        // A null selection clears the rows by setting ItemsSource to null.
        Rows.ItemsSource = properties?.Rows;
    }
}
