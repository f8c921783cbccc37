/*
 * A one-method message sink that returns nothing, so callers get no delivery result.
 */
namespace Zaltavik.App.Tray;

public interface INotifier
{
	void Notify(string message);
}
