namespace Zaltavik.Core.Storage;

using Zaltavik.Core.Models;

public interface ITemplateService
{
    /// <summary>
    /// Reads the fields a template's text defines; null when its header cannot be read.
    /// </summary>
    TemplateFieldSet? ReadFields(string text);

    /// <summary>
    /// Writes the fields and the default field back into the template text.
    /// </summary>
    string WriteFields(string text, IReadOnlyList<TemplateField> fields, string? defaultField);

    Task<TemplateLoadResult> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Falls back to the default template when the folder has none of its own.
    /// </summary>
    Task<NoteTemplate> GetForFolderAsync(
        string area,
        string folderPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds a note from the template; toVault targets the vault.
    /// </summary>
    Note CreateNote(
        NoteTemplate template,
        string title,
        string folderPath,
        string? initialContent = null,
        bool toVault = false);

    Task<string> ReadTextAsync(
        string fileName,
        CancellationToken cancellationToken = default);

    Task SaveTextAsync(
        string fileName,
        string text,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks template text and returns the validation result as a string; null when it is valid.
    /// </summary>
    string? Validate(string text);

    /// <summary>
    /// Returns the new template's file name.
    /// </summary>
    Task<string> CreateTemplateAsync(
        string name,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Templates are addressed by file name.
    /// </summary>
    Task RenameTemplateAsync(
        string fileName,
        string newName,
        CancellationToken cancellationToken = default);

    Task DeleteTemplateAsync(
        string fileName,
        CancellationToken cancellationToken = default);
}
