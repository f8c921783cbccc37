using Zaltavik.Core.Models;

namespace Zaltavik.Core.Storage;

/// <summary>
/// A field definition paired with its resolved value from a specific template.
/// </summary>
public sealed record TemplateField(string Name, object? Value, FieldDefinition Definition);

/// <summary>
/// An ordered field list ready for form rendering, plus the template's <see cref="DefaultField"/>.
/// </summary>
public sealed record TemplateFieldSet(
    IReadOnlyList<TemplateField> Fields,
    string? DefaultField);
