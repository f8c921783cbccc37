using Zaltavik.Core.Models;

namespace Zaltavik.App.ViewModels;

/// <summary>
/// List-node keys are namespaced by one area letter (n: snippets, p: projects,
/// v: vault).
/// </summary>
public static class NoteKeyAreas
{
    /// <summary>The area a note row key names, or null for any other row.</summary>
    public static NoteArea? Of(string key) => key.Length >= 2 ? key[..2] switch
    {
        "n:" => NoteArea.Snippets,
        "p:" => NoteArea.Projects,
        "v:" => NoteArea.Vault,
        _ => null,
    } : null;

    /// <summary>Snippet and project notes (the two shareable areas).</summary>
    public static bool IsShareable(string key) => Of(key) is NoteArea.Snippets or NoteArea.Projects;

    /// <summary>The share area for a row key; only meaningful for a shareable key.</summary>
    public static NoteArea ShareArea(string key) => Of(key) ?? NoteArea.Snippets;
}
