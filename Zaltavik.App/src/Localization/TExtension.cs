using System.Windows.Markup;
using Zaltavik.Core.Localization;

namespace Zaltavik.App.Localization;

/// <summary>
/// XAML markup extension that returns the localized string for a key, e.g.
/// <c>{loc:T notesPanel.openInExplorer}</c>.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension
{
    public TExtension(string key) => Key = key;

    public string Key { get; set; }

    /// <summary>
    /// The lookup runs once when the XAML is loaded; a later language change does not update the
    /// value.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.T(Key);
}
