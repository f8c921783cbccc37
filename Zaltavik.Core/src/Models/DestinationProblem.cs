namespace Zaltavik.Core.Models;

/// <summary>چرا مقصدِ انتخاب‌شده نمی‌شود پذیرفت.</summary>
public enum DestinationProblem
{
    /// <summary>می‌شود پذیرفت.</summary>
    None,

    /// <summary>گاوصندوق قفل است.</summary>
    VaultLocked,

    /// <summary>پروژه انتخاب نشده است.</summary>
    ProjectNeeded,

    /// <summary>
    /// The destination needs a folder for the document kind.
    /// </summary>
    KindFolderNeeded,

    /// <summary>فولدر در فولدر خودش یا یکی از زیرفولده‌هایش است.</summary>
    InsideItself,

    /// <summary>
    /// The chosen area cannot take this item.
    /// </summary>
    AreaNotSupported,

    /// <summary>
    /// The chosen area does not support folders.
    /// </summary>
    FolderAreaNotSupported
}
