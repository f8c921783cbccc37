using Zaltavik.Core.Models;

namespace Zaltavik.App.ViewModels;

/// <summary>A row in a template picker — a template and its display name.</summary>
public sealed record TemplateChoice(string Name, NoteTemplate Template);
