namespace Zaltavik.Core.Clipboard.SmartFolders;

/// <summary>
/// One configurable option of a smart-folder group. Values are stored as strings in
/// settings; <see cref="SmartFolderOptionValues"/> reads them back typed.
/// </summary>
/// <param name="Key">Option key inside the group, for example <c>minItems</c>.</param>
/// <param name="LabelKey">Loc key of the label shown beside the input.</param>
/// <param name="Kind">Which input the dialog builds.</param>
/// <param name="Default">The value used when none is stored or the stored one is invalid.</param>
/// <param name="Min">Lowest accepted number, inclusive; <see cref="SmartFolderOptionKind.Number"/> only.</param>
/// <param name="Max">Highest accepted number, inclusive; <see cref="SmartFolderOptionKind.Number"/> only.</param>
/// <param name="Choices">The offered values; <see cref="SmartFolderOptionKind.Choice"/> only.</param>
public sealed record SmartFolderOption(
    string Key,
    string LabelKey,
    SmartFolderOptionKind Kind,
    string Default,
    int Min = 0,
    int Max = int.MaxValue,
    IReadOnlyList<SmartFolderChoice>? Choices = null);

/// <summary>One value of a <see cref="SmartFolderOptionKind.Choice"/> option and its Loc label key.</summary>
public sealed record SmartFolderChoice(string Value, string LabelKey);
