/*
 * Lists the project folders under the root's "projects" directory and matches a requested name
 * against that list. A name must be a single plain segment that also passes the path guard, and
 * linked folders are dropped. Find can therefore only return a name that List produced.
 */
namespace Zaltavik.Mcp;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class McpProjects
{
    /// <summary>
    /// Requires one segment with no surrounding whitespace and no leading dot: "Work" passes, while
    /// " Work" and "a/b" do not.
    /// </summary>
    public static bool IsValidName(string? name) =>
        !string.IsNullOrWhiteSpace(name) && name == name.Trim() && !name.StartsWith('.')
        && !name.Contains('/') && !name.Contains('\\')
        && McpPathGuard.IsAllowedRelativePath(name);

    /// <summary>Names of the project folders.</summary>
    public static IReadOnlyList<string> List(string root)
    {
        string projectsFolder = Path.Combine(root, "projects");
        if (!Directory.Exists(projectsFolder)) return Array.Empty<string>();
        try
        {
            return Directory.EnumerateDirectories(projectsFolder).Select(Path.GetFileName)
                .OfType<string>()
                .Where(name => IsValidName(name) && !McpPathGuard.HasReparsePoint(projectsFolder, name))
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // If enumeration fails, the result is an empty list rather than an exception.
            return Array.Empty<string>();
        }
    }

    /// <summary>The case-insensitively matching project name, or null when it is not there.</summary>
    public static string? Find(string root, string? name)
    {
        // Trimming first means " work " is looked up as "work", and the match returns the folder's
        // own casing, for example "Work".
        var target = name?.Trim();
        if (!IsValidName(target)) return null;
        return List(root).FirstOrDefault(p => p.Equals(target, StringComparison.CurrentCultureIgnoreCase));
    }
}
