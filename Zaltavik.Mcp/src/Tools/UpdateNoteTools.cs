/*
 * Exposes the update_item tool, which changes the body, tags or fields of an existing snippet or
 * project document. UpdateNote opens a session and checks the edit setting, the write tag on the
 * item and, for project documents, the draft or working status. It then validates the request: at
 * most one text mode, a version for whole-body replacement, length limits and a secret check.
 * Before text is overwritten it saves a backup, applies the change through WithFinalNewline,
 * ApplyReplacement or Separator, refreshes progress and status, saves, updates the index and audit
 * log, and returns the reloaded item's new version.
 */
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Zaltavik.Core.Models;
using Zaltavik.Core.Storage;

namespace Zaltavik.Mcp.Tools;

[McpServerToolType]
public sealed class UpdateNoteTools
{
    // A single list item start (unordered `- `, `* `, `+ ` or ordered `1. `/`1) `),
    // optionally indented.
    private static readonly Regex ListItem = new(@"^\s*(?:[-*+]|\d+[.)])\s", RegexOptions.Compiled);

    private readonly McpContext _context;

    public UpdateNoteTools(McpContext context) => _context = context;

    // The path shown in the audit log and the backup name: project documents are
    // shown with their full path (projects/<name>/...) so the two areas are not mixed up.
    internal static string LoggedPath(NoteServices services, string relativePath) =>
        services.IsProject ? "projects/" + services.Project + "/" + relativePath : relativePath;

    /// <summary>
    /// Strips every trailing CR and LF and adds one LF, so the body ends in exactly one line break;
    /// e.g. "a\r\n\n" becomes "a\n" and an empty string becomes "\n".
    /// </summary>
    private static string WithFinalNewline(string text) => text.TrimEnd('\r', '\n') + "\n";

    // Glues an addition to the end of existing text: continues lists with one line break,
    // starts new content with an empty line.
    private static string Separator(string existing, string addition)
    {
        // TrimEnd drops trailing blank lines first, so the last line that has text is the one
        // tested.
        var tail = existing.TrimEnd().Split('\n')[^1];
        // Only the first line of the addition decides; e.g. existing "- a\n" with addition "- b"
        // gives "\n", while addition "Text" gives "\n\n".
        var first = addition.Split('\n')[0];
        return ListItem.IsMatch(tail) && ListItem.IsMatch(first) ? "\n" : "\n\n";
    }

    /// <summary>
    /// Shape of the replace argument, bound from JSON as {old, new, all}; ApplyReplacement checks
    /// its values before use.
    /// </summary>
    public sealed class TextReplacement
    {
        [System.Text.Json.Serialization.JsonPropertyName("old")]
        [Description("Exact text to find, with its line breaks and indentation. Must occur exactly once unless all is true.")]
        public string? Old { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("new")]
        [Description("Text to put in its place (may be empty to delete).")]
        public string? New { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("all")]
        [Description("Replace every occurrence instead of requiring a single one.")]
        public bool All { get; set; }
    }

    // Finds the exact, unique place to change (ordinal comparison).
    internal static string ApplyReplacement(string content, TextReplacement replace)
    {
        // An empty Old is refused because it would match at index 0 of any content.
        if (string.IsNullOrEmpty(replace.Old))
        {
            throw new McpException("replace.old must be the exact text to find.");
        }

        if (replace.New is null)
        {
            throw new McpException("replace.new is missing (use an empty string to delete the text).");
        }

        // Identical texts are refused so a call that changes nothing fails instead of being saved
        // and backed up.
        if (replace.Old == replace.New)
        {
            throw new McpException("replace.old and replace.new are the same, so nothing would change.");
        }

        var index = content.IndexOf(replace.Old, StringComparison.Ordinal);
        if (index < 0)
        {
            throw new McpException("replace.old was not found in the item. Read it again with get_item; the text must match exactly.");
        }

        // Without All, a second search starting just past the first match must find nothing;
        // because it starts after the whole match, overlapping hits such as "aa" in "aaa" are not
        // counted as a second occurrence.
        if (!replace.All && content.IndexOf(replace.Old, index + replace.Old.Length, StringComparison.Ordinal) >= 0)
        {
            throw new McpException("replace.old occurs more than once. Include more of the surrounding text to make it unique, or set all to true.");
        }

        // Only the new text is encoded; Old is matched against the stored content exactly as
        // given.
        var new_ = NoteInput.EncodeLinkSpaces(replace.New);
        // With All every ordinal occurrence is replaced; otherwise the text before and after the
        // single match is joined around the new text.
        return replace.All
            ? content.Replace(replace.Old, new_, StringComparison.Ordinal)
            : string.Concat(content.AsSpan(0, index), new_, content.AsSpan(index + replace.Old.Length));
    }

    [McpServerTool(Name = "update_item", ReadOnly = false, Destructive = true, Idempotent = false), Description(
        "Changes an existing item (a snippet with area=snippets, a project document with area=projects). " +
        "Needs the user's permission in Zaltavik settings and an item with the settings' tag (the ones create_item made have it). " +
        "Text change, one of: replace {old, new} (like the Edit tool: smallest change, works on long items, no version needed), " +
        "append (add at the end), content (whole new text; needs the version from get_item; a copy of the old text is kept). Also: add tags or set fields. " +
        "The status of a project document is never set here (only the user sets it, in Zaltavik); only draft and working documents can be changed, and a changed draft becomes working. " +
        "Title, folder, file name and the tag stay. Checkboxes update progress. " +
        "Fails if the item changed after you read it (pass version to check). Secrets are refused.")]
    public async Task<string> UpdateNote(
        [Description("Path as returned by search_items.")] string path,
        [Description("The version from get_item. Required for content; checked when given with the other changes.")] string? version = null,
        [Description("The new text of the whole body. Not together with append or replace.")] string? content = null,
        [Description("Text to add at the end. Continues a list if the item ends with one and this starts with a list item. Not together with content or replace.")] string? append = null,
        [Description("Tags to add. Existing tags stay. The access tag from the user's settings is reserved and managed by the user: never add it (it is ignored if given).")] string[]? tags = null,
        [Description("New values for fields the item already has, e.g. {\"status\": \"Done\"}. Choice fields accept only their options, dates are yyyy-MM-dd; progress cannot be set.")] Dictionary<string, string>? fields = null,
        [Description("Required: snippets or projects: the area of the path.")] string? area = null,
        [Description("Replace part of the text: {old, new, all?}. Not together with content or append.")] TextReplacement? replace = null,
        CancellationToken cancellationToken = default)
    {
        // The services returned for the given area are the ones every load, backup and save below
        // goes through.
        var session = await _context.OpenAsync(cancellationToken);
        var services = session.RequireArea(area);
        if (!session.Workspace.McpAllowEdit)
        {
            throw new McpException("Editing items is switched off. The user can allow it in Zaltavik settings (MCP server).");
        }

        // Without a write tag no item can be edited at all, since the tag on the item is what
        // grants access.
        var tag = session.WriteTag ??
                  throw new McpException("Editing items needs a tag, and none is set. The user can set it in Zaltavik settings (MCP server).");

        var note = await NoteAccess.LoadAsync(services, path, cancellationToken);
        // The tag comparison ignores case, so "Ai" on the note matches a setting of "ai".
        if (!note.Tags.Contains(tag, StringComparer.CurrentCultureIgnoreCase))
        {
            throw new McpException(
                $"This note does not carry the tag '{tag}', so it may not be changed. The user can add that tag to the note in Zaltavik to allow it.");
        }

        // Project documents with another status are not changed from here:
        // only draft and working documents may be edited.
        if (services.IsProject)
        {
            var status = NoteStatus.Get(note);
            if (status != DocumentStatus.Draft && status != DocumentStatus.Working)
            {
                throw new McpException(
                    $"This document is {NoteStatus.Key(status)}, so it may not be changed. The user can set it back to working in Zaltavik to allow it.");
            }
        }

        var replacing = content is not null;
        var appending = append is not null;
        var patching = replace is not null;
        // The reserved write tag is dropped from the requested tags, so it can neither be added
        // nor count as a change.
        var addedTags = NoteInput.ValidateTags(tags).Where(t => !string.Equals(t, tag, StringComparison.CurrentCultureIgnoreCase)).ToList();
        var fieldValues = NoteFieldInput.Validate(note, fields);

        // At most one of the three text modes may be given; tags and fields may accompany any of
        // them.
        if (new[] { replacing, appending, patching }.Count(b => b) > 1)
        {
            throw new McpException("Give only one of content (whole new text), append (add at the end) or replace (change part of the text), not both.");
        }

        // A request whose only tag is the write tag ends up here, because that tag was filtered
        // out above.
        if (!replacing && !appending && !patching && addedTags.Count == 0 && fieldValues.Count == 0)
        {
            throw new McpException("There is nothing to change: give content, append, replace, tags or fields.");
        }

        // The version is derived from the serialized note as just loaded, so any change to body,
        // tags or fields gives a different value.
        var currentVersion = ToolOutput.Version(services.Serializer.Serialize(note));
        if (replacing && string.IsNullOrWhiteSpace(version))
        {
            throw new McpException("Replacing the text needs the version of the item from get_item. Read the item first.");
        }

        // A version is optional for append, replace, tags and fields, but when given it must
        // match, compared trimmed and ignoring case.
        if (!string.IsNullOrWhiteSpace(version) && !string.Equals(version.Trim(), currentVersion, StringComparison.OrdinalIgnoreCase))
        {
            throw new McpException("The item was changed after you read it, or the version is wrong. Read it again with get_item and redo the change.");
        }

        if (replacing)
        {
            // Whole-body replacement is refused above 50000 characters; appending remains possible
            // for such items.
            if (note.Content.Length > 50000)
            {
                throw new McpException("The item is longer than get_item shows, so its text cannot be replaced. Append to it instead.");
            }

            NoteInput.ValidateText(content!, true);
        }

        if (appending)
        {
            NoteInput.ValidateText(append!, false);
            // The + 2 leaves room for the blank-line separator Separator may insert between old
            // and new text.
            if (note.Content.Length + append!.Length + 2 > 200000)
            {
                throw new McpException("The item would become too long (at most 200000 characters).");
            }
        }

        // Encoding comes after validation and length checks, so those checks see the text as the
        // caller gave it.
        content = content is null ? null : NoteInput.EncodeLinkSpaces(content);
        append = append is null ? null : NoteInput.EncodeLinkSpaces(append);

        string? replaced = null;
        if (patching)
        {
            // Patching works on the current body, and its result is then checked for emptiness,
            // length and text rules like a full replacement.
            replaced = ApplyReplacement(note.Content, replace!);
            if (string.IsNullOrWhiteSpace(replaced))
            {
                throw new McpException("The item would be left without content.");
            }

            if (replaced.Length > 200000)
            {
                throw new McpException("The item would become too long (at most 200000 characters).");
            }

            NoteInput.ValidateText(replaced, true);
        }

        // All caller-supplied strings go through one secret check: the texts, the added tags and
        // the field values, the latter two each joined by line breaks.
        var secret = SecretCheck.Check(content, append, replace?.New, string.Join("\n", addedTags), string.Join("\n", fieldValues.Select(f => f.Value?.ToString())));
        if (secret is not null)
        {
            throw new McpException(secret);
        }

        var relativePath = note.RelativePath;
        var loggedPath = LoggedPath(services, relativePath);
        // Only the modes that overwrite text make a backup; append keeps the old text in place. A
        // failed backup stops the call before the note is touched.
        if (replacing || patching)
        {
            // Keep a copy of the old text before anything is overwritten.
            try
            {
                _context.Backups.Save(session.WorkspaceId, loggedPath, services.Resolver.ResolveFile(relativePath));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw new McpException("A safety copy of the item could not be made, so nothing was changed.");
            }
        }

        if (replacing)
        {
            note.Content = WithFinalNewline(content!);
        }
        else if (patching)
        {
            note.Content = WithFinalNewline(replaced!);
        }
        else if (appending)
        {
            var text = append!.Trim('\r', '\n');
            // Trailing whitespace of the body is trimmed before joining; e.g. body "- a\n\n" plus
            // "- b" becomes "- a\n- b\n".
            note.Content = WithFinalNewline(note.Content.Length == 0
                ? text
                : note.Content.TrimEnd() + Separator(note.Content, text) + text);
        }

        // Fields are set first; for text changes TaskProgress then writes progress from the
        // checkboxes of the new body.
        NoteFieldInput.Apply(note, fieldValues);
        if (replacing || appending || patching)
        {
            TaskProgress.WriteTo(note.Fields, note.Content);
            // A document still marked as a draft becomes a working document once it is edited.
            if (services.IsProject && NoteStatus.Get(note) == DocumentStatus.Draft)
            {
                NoteStatus.Set(note, DocumentStatus.Working, null);
            }
        }

        // added collects only tags not already on the note (ignoring case), so the response
        // reports a tag change only when one happened.
        var added = new List<string>();
        foreach (var t in addedTags)
        {
            if (!note.Tags.Contains(t, StringComparer.CurrentCultureIgnoreCase))
            {
                note.Tags.Add(t);
                added.Add(t);
            }
        }

        try
        {
            // A conflict becomes an instruction to reread; file access errors become a plain save
            // failure.
            await services.Repository.SaveAsync(note, false, cancellationToken);
        }
        catch (NoteConflictException)
        {
            throw new McpException("The item was changed in Zaltavik while you were editing it. Read it again with get_item and redo the change.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new McpException("The item could not be saved (file access problem). Nothing was saved.");
        }

        // The index and audit log are updated only after the save succeeded.
        services.Index.Update(note);
        _context.Audit.Write("update_item", session.WorkspaceName, loggedPath);
        // The item is reloaded so the returned version and tags match what was written; if loading
        // gives null, the in-memory note is used.
        var saved = await services.Repository.LoadAsync(relativePath, cancellationToken) ?? note;
        // changes lists only the kinds that applied: text replaced (content or replace), text
        // appended, tags added and fields set.
        return ToolOutput.Json(new
        {
            updated = true,
            path = relativePath,
            area = services.Area,
            project = services.Project,
            version = ToolOutput.Version(services.Serializer.Serialize(saved)),
            changes = new[] { replacing || patching ? "text replaced" : appending ? "text appended" : null, added.Count > 0 ? "tags added" : null,
                fieldValues.Count > 0 ? "fields set" : null }.Where(c => c is not null),
            tags = saved.Tags,
            status = services.IsProject ? NoteStatus.Key(NoteStatus.Get(saved)) : null,
        });
    }
}
