namespace Zaltavik.Core.Models;

/// <summary>
/// One place a note or a folder can live: an area, and where below its root.
///
/// The area is always explicit — <c>Projects/billing</c> is NOT the same
/// destination as <c>Vault/billing</c> — so a path is never ambiguous and
/// never has to be inferred from which box it was typed into.
/// </summary>
public sealed record FolderDestination(NoteArea Area, string FolderPath)
{
    /// <summary>
    /// Normalising here means two spellings of the same folder build equal records.
    /// </summary>
    public static FolderDestination Of(NoteArea area, string folderPath) =>
        new(area, DestinationRules.Normalize(folderPath));
}

/// <summary>
/// What makes a destination legal. Pure on purpose: every place that picks a
/// destination has to refuse exactly the same things, so the rules live in
/// one place and are unit-testable on their own.
/// </summary>
public static class DestinationRules
{
    /// <summary>Separator-normalised and trimmed: one spelling per place.</summary>
    public static string Normalize(string? folderPath) =>
        string.Join('/', (folderPath ?? string.Empty)
            .Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>
    /// Projects needs TWO segments: the project and the kind folder —
    /// kind folders are where a project's notes get organised, and a card
    /// directly under a project root is the mistake this check prevents.
    /// The Vault needs to be unlocked; everything else is fine.
    /// </summary>
    public static DestinationProblem Check(FolderDestination destination, bool vaultUnlocked)
    {
        // The Vault lock is checked first, so a locked Vault reports VaultLocked whatever the
        // path.
        if (destination.Area == NoteArea.Vault && !vaultUnlocked)
            return DestinationProblem.VaultLocked;

        if (destination.Area != NoteArea.Projects) return DestinationProblem.None;

        string normalized = Normalize(destination.FolderPath);
        // An empty Projects path means no project was chosen; one segment such as "billing" means
        // the project without a kind folder.
        if (normalized.Length == 0) return DestinationProblem.ProjectNeeded;
        return normalized.Contains('/') ? DestinationProblem.None : DestinationProblem.KindFolderNeeded;
    }

    /// <summary>
    /// Which areas a note can move between. Between two different areas a
    /// note only moves to or from Snippets.
    /// </summary>
    public static bool CanMoveBetween(NoteArea from, NoteArea to) =>
        from != to && (from == NoteArea.Snippets || to == NoteArea.Snippets);

    /// <summary>
    /// A note move: same-area moves and supported area changes still follow
    /// <see cref="Check"/>'s rules for the destination.
    /// </summary>
    public static DestinationProblem CheckNoteMove(
        NoteArea source, FolderDestination destination, bool vaultUnlocked)
    {
        // Same-area moves skip the area rule; Projects to Vault and back are refused in both
        // directions.
        if (destination.Area != source && !CanMoveBetween(source, destination.Area))
            return DestinationProblem.AreaNotSupported;
        return Check(destination, vaultUnlocked);
    }

    /// <summary>
    /// A folder move must not cross into or out of the Vault and must not
    /// land inside itself.
    /// </summary>
    public static DestinationProblem CheckFolderMove(
        FolderDestination moving, FolderDestination destination, bool vaultUnlocked)
    {
        // Folders may cross between Snippets and Projects but never into or out of the Vault,
        // unlike notes.
        if (moving.Area != destination.Area
            && (moving.Area == NoteArea.Vault || destination.Area == NoteArea.Vault))
            return DestinationProblem.FolderAreaNotSupported;

        if (destination.Area == NoteArea.Vault && !vaultUnlocked)
            return DestinationProblem.VaultLocked;

        string from = Normalize(moving.FolderPath);
        string to = Normalize(destination.FolderPath);
        // An empty source path is the area root and is not treated as containing the destination.
        // The "/" suffix keeps "billing2" from counting as inside "billing", and the check only
        // applies within one area.
        return moving.Area == destination.Area && from.Length > 0
               && (to.Equals(from, StringComparison.OrdinalIgnoreCase)
                   || to.StartsWith(from + "/", StringComparison.OrdinalIgnoreCase))
            ? DestinationProblem.InsideItself
            : DestinationProblem.None;
    }
}
