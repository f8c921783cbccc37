using System.Dynamic;

namespace Zaltavik.Core.Localization;

/// <summary>
/// The strings as a binding source for XAML: <c>Path=[menu.about]</c> reads a key, and
/// <c>Strings.maintenance_run</c> reads <c>maintenance.run</c> (a property path cannot hold dots,
/// so underscores stand for them).
/// </summary>
public sealed class LocBindingSource
{
    public string this[string key] => Loc.T(key);

    public object Strings { get; } = new DottedKeys();

    private sealed class DottedKeys : DynamicObject
    {
        public override bool TryGetMember(GetMemberBinder binder, out object? result)
        {
            result = Loc.T(binder.Name.Replace('_', '.'));
            return true;
        }
    }
}
