namespace Zaltavik.Core.Storage;

/// <summary>
/// App-internal paths in the folder system are dot-prefixed and treated as hidden.
/// </summary>
public static class HiddenPaths
{
    public const char Prefix = '.';

    /// <summary>True when <paramref name="name"/> is a hidden (dot-prefixed) file or directory name.</summary>
    public static bool IsHiddenName(string name)
        => !string.IsNullOrEmpty(name) && name[0] == Prefix;

    /// <summary>True when any segment of <paramref name="relativePath"/> (<c>/</c> or <c>\</c> separated) is hidden.</summary>
    public static bool IsHidden(string relativePath)
    {
        if (string.IsNullOrEmpty(relativePath))
        {
            return false;
        }

        // Empty segments from doubled or trailing separators are not hidden, because IsHiddenName
        // rejects empty names.
        foreach (var segment in relativePath.Split('/', '\\'))
        {
            if (IsHiddenName(segment))
            {
                return true;
            }
        }

        return false;
    }
}
