using Zaltavik.Core.Models;

namespace Zaltavik.App.ViewModels;

// An area row; Project is set only for a focused project.
public sealed record AreaEntry(NoteArea Area, string? Project = null)
{
    /// <summary>
    /// True only when a project name was given; a plain area row has a null Project.
    /// </summary>
    public bool IsFocusedProject => Project != null;
}
