using Zaltavik.Core.Models;

namespace Zaltavik.App.ViewModels;

/// <summary>Everything the dialog needs to know about why it was opened.</summary>
public sealed record ItemDialogRequest(
    ItemDialogMode Mode,
    string WindowTitle,
    string ConfirmText,
    string Summary = "",
    FolderDestination? Initial = null,
    FolderDestination? MovingFolder = null,
    NoteArea? SourceArea = null,
    string Title = "",
    string Content = "",
    bool ContentEditable = false,
    string Error = "",
    bool DestinationCollapsed = false);
