using System.Globalization;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;
using Zaltavik.Core.Storage;
using Wpf.Ui.Controls;

namespace Zaltavik.App.ViewModels;

/// <summary>
/// The shapes the Properties panel renders: a toolbox node or document becomes a header plus a
/// labeled table, the same treatment regardless of what kind of thing was selected.
/// </summary>
public sealed record SelectionProperties(
    SymbolRegular Symbol,
    string TypeLabel,
    string Title,
    string Description,
    IReadOnlyList<PropertyRow> Rows)
{
    /// <summary>Builds the properties of the given toolbox node.</summary>
    public static SelectionProperties ForNode(FolderNodeViewModel node, ProjectInfo? project)
    {
        var rows = new List<PropertyRow>();

        // The "Projects" root counts documents rather than items.
        var isProjectsRoot = node.IsProjectsNode;
        // Smart folders and their groups are checked first, so they are labeled smart folders even if
        // another flag also holds.
        var typeLabel = node.Kind switch
        {
            NodeKind.SmartFolder or NodeKind.SmartGroup => Loc.T("props.type.smartFolder"),
            _ when node.IsProject => Loc.T("props.type.project"),
            _ when node.IsNotesFolder => Loc.T("props.type.folder"),
            _ => Loc.T("props.type.area"),
        };

        if (node.IsKindFolder && node.DocKind is { } kind)
        {
            // The kind label is looked up as "kind." plus the kind's key.
            rows.Add(new PropertyRow(Loc.T("props.kind"), Loc.T("kind." + DocumentKinds.Key(kind))));
        }
        // A folder with an empty path, such as the notes root, gets no location row.
        if (node.IsNotesFolder && node.FolderPath.Length > 0)
        {
            rows.Add(new PropertyRow(Loc.T("props.location"), node.DisplayPath));
        }
        // The count row is always present; only its label changes for the Projects root.
        rows.Add(new PropertyRow(Loc.T(isProjectsRoot ? "props.documents" : "props.items"), node.NoteCount.ToString(CultureInfo.CurrentCulture)));
        // The subfolder row appears only for notes nodes that actually have children.
        if (node.IsNotesNode && node.Children.Count > 0)
        {
            rows.Add(new PropertyRow(Loc.T("props.subfolders"), node.Children.Count.ToString(CultureInfo.CurrentCulture)));
        }
        if (node.IsMcpFocus)
        {
            rows.Add(new PropertyRow(Loc.T("props.mcpFocus"), Loc.T("props.yes")));
        }

        // No project gives no description at all, while a project with only whitespace gets the
        // "no description" text.
        var description = project is null ? string.Empty
            : project.Description.Trim().Length > 0 ? project.Description.Trim()
            : Loc.T("props.noDescription");
        return new SelectionProperties(node.Symbol, typeLabel, node.Header, description, rows);
    }

    /// <summary>Builds the properties of the given note or document: location and timestamps.</summary>
    public static SelectionProperties ForNote(Note note, string location)
    {
        var rows = new List<PropertyRow> { new(Loc.T("props.location"), location) };
        if (note.IsProject)
        {
            // Only projects get a status row here, unlike the bin view, which always shows one.
            rows.Add(new PropertyRow(Loc.T("props.status"), Loc.T("status." + NoteStatus.Key(NoteStatus.Get(note)))));
        }
        if (note.Tags.Count > 0)
        {
            rows.Add(new PropertyRow(Loc.T("props.tags"), string.Join(", ", note.Tags)));
        }
        rows.Add(new PropertyRow(Loc.T("props.created"), Format(note.Created)));
        rows.Add(new PropertyRow(Loc.T("props.createdBy"), Person(note.CreatedBy)));
        rows.Add(new PropertyRow(Loc.T("props.changed"), Format(note.Updated)));
        rows.Add(new PropertyRow(Loc.T("props.changedBy"), Person(note.UpdatedBy)));

        var typeLabel = Loc.T(note.IsVault ? "props.type.vaultSnippet" : note.IsProject ? "props.type.document" : "props.type.snippet");
        // The symbol follows the same vault, project, snippet precedence as the type label.
        var symbol = note.IsVault ? SymbolRegular.ShieldKeyhole24
            : note.IsProject ? SymbolRegular.Document24
            : SymbolRegular.TextT24;
        return new SelectionProperties(symbol, typeLabel, note.Title, string.Empty, rows);
    }

    /// <summary>Builds the properties of a deleted document in the bin: where it came from, when it was deleted.</summary>
    public static SelectionProperties ForBinItem(BinItem item, Note note)
    {
        // A deleted document always lists its status, whatever kind the note is.
        var rows = new List<PropertyRow>
        {
            new(Loc.T("props.location"), item.Location),
            new(Loc.T("props.deleted"), Format(item.DeletedAt)),
            new(Loc.T("props.status"), Loc.T("status." + NoteStatus.Key(NoteStatus.Get(note)))),
        };
        if (note.Tags.Count > 0)
        {
            rows.Add(new PropertyRow(Loc.T("props.tags"), string.Join(", ", note.Tags)));
        }
        rows.Add(new PropertyRow(Loc.T("props.created"), Format(note.Created)));
        rows.Add(new PropertyRow(Loc.T("props.createdBy"), Person(note.CreatedBy)));
        rows.Add(new PropertyRow(Loc.T("props.changed"), Format(note.Updated)));
        rows.Add(new PropertyRow(Loc.T("props.changedBy"), Person(note.UpdatedBy)));

        // The bin item's own title is used rather than the note's.
        return new SelectionProperties(SymbolRegular.Document24, Loc.T("props.type.document"), item.Title, string.Empty, rows);
    }

    /// <summary>
    /// The pattern comes from localization but is applied with the invariant culture; a missing
    /// date shows as a dash.
    /// </summary>
    private static string Format(DateTime? value) => value?.ToString(Loc.T("format.dateTime"), CultureInfo.InvariantCulture) ?? "—";

    /// <summary>
    /// Both null and empty names show the localized "unknown" text.
    /// </summary>
    private static string Person(string? name) => string.IsNullOrEmpty(name) ? Loc.T("props.unknown") : name;
}

/// <summary>One labeled row of the properties table, e.g. <c>Created — …</c>.</summary>
public sealed record PropertyRow(string Label, string Value);
