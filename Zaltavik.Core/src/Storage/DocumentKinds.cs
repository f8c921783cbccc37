namespace Zaltavik.Core.Storage;

/// <summary>
/// Metadata of the note kinds: display order, keys, default folders and templates.
/// </summary>
public static class DocumentKinds
{
    /// <summary>All kinds in display order; <see cref="DocumentKind.Note"/> first – the default.</summary>
    public static IReadOnlyList<DocumentKind> Ordered { get; } =
    [
        DocumentKind.Note, DocumentKind.Analysis, DocumentKind.Specification,
        DocumentKind.Plan, DocumentKind.Decision, DocumentKind.Summary
    ];

    /// <summary>Kinds shipping their own template; the classic Note creates a note without one.</summary>
    public static IReadOnlyList<DocumentKind> Templated { get; } = Ordered.Where(HasTemplate).ToList();

    /// <summary>
    /// Only Note has no template, so every kind added later gets one by default.
    /// </summary>
    public static bool HasTemplate(DocumentKind kind) => kind != DocumentKind.Note;

    /// <summary>Index in <see cref="Ordered"/> – a stable sort key; unlisted kinds sort last.</summary>
    public static int DefaultIndex(DocumentKind kind)
    {
        // The position in Ordered is the sort key, so reordering that list changes both display
        // order and sort order.
        for (var i = 0; i < Ordered.Count; i++)
        {
            if (Ordered[i] == kind)
            {
                return i;
            }
        }

        // Kinds not in Ordered return Ordered.Count, one past the last index, so they sort after
        // all listed kinds.
        return Ordered.Count;
    }

    /// <summary>
    /// Decision is the fallback arm, so any unlisted kind maps to "decision"; these keys also form
    /// the template file names and label keys.
    /// </summary>
    public static string Key(DocumentKind kind) => kind switch
    {
        DocumentKind.Analysis => "analysis",
        DocumentKind.Plan => "plan",
        DocumentKind.Summary => "summary",
        DocumentKind.Note => "note",
        DocumentKind.Specification => "specification",
        _ => "decision",
    };

    /// <summary>Short description of the kind's purpose – UI hint spelled out next to the selector.</summary>
    public static string Purpose(DocumentKind kind) => kind switch
    {
        DocumentKind.Note => "collecting information, ideas and notes; the default template, no fixed structure",
        DocumentKind.Analysis => "analysis of the problem, requirements and business rules (question, findings, options, conclusion)",
        DocumentKind.Specification => "defining what the system should do (purpose, requirements, constraints, acceptance criteria)",
        DocumentKind.Plan => "how it will be implemented: goal, steps as a task list, open questions; work for a developer",
        DocumentKind.Decision => "decisions made during implementation and the reasons for deviating from the plan (context, options, decision, consequences)",
        _ => "results, final review and lessons learned (what was done, deviations from the plan, open items)",
    };

    /// <summary>Default note folder of the kind.</summary>
    public static string DefaultFolder(DocumentKind kind) => kind switch
    {
        DocumentKind.Analysis => "analysis",
        DocumentKind.Plan => "plans",
        DocumentKind.Summary => "summaries",
        DocumentKind.Note => "notes",
        DocumentKind.Specification => "specification",
        _ => "decisions",
    };

    /// <summary>UI label key.</summary>
    public static string LabelKey(DocumentKind kind) => "kind." + Key(kind);

    /// <summary>Template file name of the kind.</summary>
    public static string TemplateFileName(DocumentKind kind) => Key(kind) + ".md";

    /// <summary>Is the file name a kind template (<c>analysis.md</c> …).</summary>
    public static bool IsKindTemplateFile(string fileName) =>
        Templated.Any(kind => TemplateFileName(kind)
            .Equals(fileName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Template content of the kind.</summary>
    public static string TemplateText(DocumentKind kind)
    {
        // Kinds without an arm, Note included, fall back to the Decision template; callers check
        // HasTemplate first.
        var (name, body) = kind switch
        {
            DocumentKind.Analysis => ("Analysis",
                "## Question\n\n## Findings\n\n## Options\n\n## Conclusion\n"),
            DocumentKind.Specification => ("Specification",
                "## Purpose\n\n## Requirements\n\n## Constraints\n\n## Acceptance criteria\n"),
            DocumentKind.Plan => ("Plan",
                "## Goal\n\n## Steps\n\n## Open questions\n"),
            DocumentKind.Summary => ("Summary",
                "## What was done\n\n## Deviations from the plan\n\n## Decisions\n\n## Open\n"),
            _ => ("Decision",
                "## Context\n\n## Options considered\n\n## Decision\n\n## Consequences\n"),
        };

        // Quadrupled braces in an interpolated string produce literal "{{title}}" and "{{now}}"
        // placeholders for later substitution.
        return
            $"---\n" +
            $"_name: {name}\n" +
            $"_title: \"{{{{title}}}}\"\n" +
            $"_tags: []\n" +
            $"_created: \"{{{{now}}}}\"\n" +
            $"_updated: \"{{{{now}}}}\"\n" +
            $"---\n\n{body}";
    }
}
