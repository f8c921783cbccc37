using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Models;

namespace Zaltavik.Core.Search;

/// <summary>
/// One entry shown in the Search Window. Exactly one of <see cref="Note"/> or
/// <see cref="ClipboardItem"/> is set by search itself. <see cref="FieldName"/> is
/// set by the UI when the query suggests that a matching metadata value should be
/// shown as its own result.
/// </summary>
public sealed record SearchResult(
    SearchMatch Match,
    Note? Note = null,
    ClipboardItem? ClipboardItem = null,
    string? FieldName = null);
