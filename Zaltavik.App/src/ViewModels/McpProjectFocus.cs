using Zaltavik.Core.Settings;

namespace Zaltavik.App.ViewModels;

/// <summary>
/// The project the user locks the MCP server to, and the narrowing (scope) inside it. Both are kept
/// in the active workspace's <see cref="Workspace.McpFocusedProject"/> and
/// <see cref="Workspace.McpFocusedScope"/>, which the MCP server reads on every request: the project
/// as its folder name under the projects area, the scope relative to the project root (a folder, or
/// a note when it ends in ".md").
/// </summary>
public sealed class McpProjectFocus
{
    private readonly ISettingsService _settings;

    public McpProjectFocus(ISettingsService settings)
    {
        _settings = settings;
    }

    /// <summary>Raised after the focus or its scope changed; may run off the UI thread.</summary>
    public event EventHandler? Changed;

    /// <summary>The focused project's folder path, or empty when the server is not locked.</summary>
    public string Current { get; private set; } = string.Empty;

    /// <summary>The scope relative to the project, or empty when the whole project is in focus.</summary>
    public string Scope { get; private set; } = string.Empty;

    /// <summary>The scope as a projects-area path ("project/scope"), or empty without a scope.</summary>
    public string ScopeFullPath => Current.Length > 0 && Scope.Length > 0 ? Current + "/" + Scope : string.Empty;

    /// <summary>Reads the focus of the active workspace; raises no <see cref="Changed"/>.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        var workspace = WorkspaceCatalog.GetActive(await _settings.LoadAsync(cancellationToken));
        Current = workspace?.McpFocusedProject.Trim() ?? string.Empty;
        Scope = Current.Length > 0 ? workspace!.McpFocusedScope.Trim().Trim('/') : string.Empty;
    }

    /// <summary>Locks the server to <paramref name="project"/>, or frees it with null. Another project drops the scope.</summary>
    public Task SetAsync(string? project)
    {
        var next = project ?? string.Empty;
        if (!Same(next, Current))
            Scope = string.Empty;
        Current = next;
        return SaveAsync();
    }

    /// <summary>
    /// Narrows the focus to the folder or note at <paramref name="fullPath"/> (a projects-area
    /// path inside the focused project); null, or a path outside it, removes the narrowing.
    /// </summary>
    public Task SetScopeAsync(string? fullPath)
    {
        Scope = RelativeToProject(fullPath ?? string.Empty);
        return SaveAsync();
    }

    /// <summary>Follows a projects-area folder renamed or moved from <paramref name="oldPath"/> to <paramref name="newPath"/>.</summary>
    public Task RenamedAsync(string oldPath, string newPath)
    {
        var scope = ScopeFullPath;
        if (Current.Length > 0 && Same(Current, oldPath))
        {
            // The scope is relative to the project, so it moves along unchanged.
            Current = newPath;
        }
        else if (scope.Length > 0 && IsAtOrUnder(scope, oldPath))
        {
            // A folder on the scope's path moved: the scope follows, or ends when it left the project.
            Scope = RelativeToProject(newPath + scope[oldPath.Length..]);
        }
        else
        {
            return Task.CompletedTask;
        }

        return SaveAsync();
    }

    /// <summary>Drops the focus when the deleted projects-area folder held the project, or the scope when it held the scope.</summary>
    public Task DeletedAsync(string path)
    {
        if (Current.Length > 0 && IsAtOrUnder(Current, path))
            (Current, Scope) = (string.Empty, string.Empty);
        else if (ScopeFullPath is { Length: > 0 } scope && IsAtOrUnder(scope, path))
            Scope = string.Empty;
        else
            return Task.CompletedTask;

        return SaveAsync();
    }

    /// <summary>Writes the focus into the active workspace (load then save, so nothing else is clobbered).</summary>
    private async Task SaveAsync()
    {
        var settings = await _settings.LoadAsync();
        if (WorkspaceCatalog.GetActive(settings) is { } workspace)
        {
            workspace.McpFocusedProject = Current;
            workspace.McpFocusedScope = Scope;
            await _settings.SaveAsync(settings);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private string RelativeToProject(string fullPath)
    {
        var prefix = Current + "/";
        return Current.Length > 0 && fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? fullPath[prefix.Length..].Trim('/')
            : string.Empty;
    }

    /// <summary>Whether <paramref name="path"/> is <paramref name="folder"/> or lies inside it.</summary>
    private static bool IsAtOrUnder(string path, string folder) =>
        Same(path, folder) || path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
