using Zaltavik.Core.Models;

namespace Zaltavik.App.ViewModels;

/// <summary>What the user committed, as the parent window reads it back.</summary>
public sealed record ItemDialogResult(
    FolderDestination Destination,
    string Title,
    NoteTemplate Template,
    string Content);
