// Stand-in for the WPF-UI package (Wpf.Ui.Abstractions.Controls).
namespace Wpf.Ui.Abstractions.Controls;

/// <summary>
/// The App only imports this namespace; this marker keeps the namespace present.
/// </summary>
public interface INavigationAware
{
}
