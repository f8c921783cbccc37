/*
 * Three field kinds with no explicit values, so an unset FieldKind equals Text.
 */
namespace Zaltavik.App.ViewModels;

public enum FieldKind
{
	Text,
	List,
	Complex
}
