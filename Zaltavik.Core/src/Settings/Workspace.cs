using System;

namespace Zaltavik.Core.Settings;

/// <summary>
/// A folder of Markdown documents Zaltavik works with.
/// </summary>
public sealed class Workspace
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string McpFocusedProject { get; set; } = string.Empty;
    public string McpFocusedScope { get; set; } = string.Empty;

    public Workspace()
    {
    }

    /// <summary>
    /// New workspaces start with MCP access, creation and editing all enabled; the parameterless
    /// constructor leaves them off for deserialization.
    /// </summary>
    public Workspace(string name, string path)
    {
        Id = NewId();
        Name = name;
        Path = path;
        McpEnabled = true;
        McpAllowCreate = true;
        McpAllowEdit = true;
    }

    /// <summary>Whether agents may access this workspace over MCP.</summary>
    public bool McpEnabled { get; set; }

    /// <summary>Whether agents may create documents here.</summary>
    public bool McpAllowCreate { get; set; }

    /// <summary>Whether agents may change documents here.</summary>
    public bool McpAllowEdit { get; set; }

    /// <summary>
    /// Apply the workspace MCP tag to the new notes created via MCP.
    /// </summary>
    public bool McpTagNewNotes { get; set; }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N");
}
