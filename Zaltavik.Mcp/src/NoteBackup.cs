namespace Zaltavik.Mcp;

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public sealed class NoteBackup
{
    public const int CopiesPerNote = 10;

    private readonly string _folder;

    public NoteBackup(string folder) => _folder = folder;

    /// <summary>Copy the note's current bytes; the oldest copies of that note go past the cap.</summary>
    public void Save(string workspaceId, string relativePath, string noteFile)
    {
        var dir = FolderOf(workspaceId, relativePath);
        Directory.CreateDirectory(dir);

        // Millisecond stamps sort chronologically by ordinal order, which the pruning below relies
        // on.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmssfff");
        var target = Path.Combine(dir, stamp + ".md");
        // Same-millisecond copies get "-2", "-3" and so on to avoid overwriting.
        for (int n = 2; File.Exists(target); n++)
            target = Path.Combine(dir, $"{stamp}-{n}.md");
        File.Copy(noteFile, target);

        var copies = Directory.GetFiles(dir, "*.md").OrderBy(p => p, StringComparer.Ordinal);
        // Keeps the newest ten copies; "-n" suffixed files sort after their base stamp, matching
        // save order.
        foreach (var old in copies.SkipLast(CopiesPerNote))
            File.Delete(old);
    }

    /// <summary>The copies of a note, newest first: their names (the time of the copy) and when they were made.</summary>
    public IReadOnlyList<(string Id, DateTime? Saved)> List(string workspaceId, string relativePath)
    {
        var dir = FolderOf(workspaceId, relativePath);
        if (!Directory.Exists(dir)) return [];
        return Directory.GetFiles(dir, "*.md").Select(Path.GetFileNameWithoutExtension).OfType<string>()
            .OrderByDescending(name => name, StringComparer.Ordinal)
            .Select(name => (name, DateTime.TryParseExact(name[..Math.Min(name.Length, 18)], "yyyyMMdd-HHmmssfff",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var saved) ? saved : (DateTime?)null))
            .ToList();
    }

    /// <summary>The text of one copy, or null when the note has no copy of that name.</summary>
    public string? Read(string workspaceId, string relativePath, string id)
        // Only a name List gives is read, so the name can never lead out of the note's folder.
        => List(workspaceId, relativePath).Any(copy => copy.Id == id)
            ? File.ReadAllText(Path.Combine(FolderOf(workspaceId, relativePath), id + ".md"))
            : null;

    private string FolderOf(string workspaceId, string relativePath)
        => Path.Combine(_folder, Slug(workspaceId), Slug(relativePath) + "-" + Hash(relativePath));

    private static string Slug(string text)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var slug = new string(text.Select(c => c is '/' or '\\' || Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray()).Trim(' ', '.');
        // Slugs are capped at 80 characters, and an empty result becomes "_".
        return slug.Length == 0 ? "_" : slug[..Math.Min(slug.Length, 80)];
    }

    // Different paths can share a slug; the hash keeps their copies apart.
    private static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToLowerInvariant()))).Substring(0, 8).ToLowerInvariant();
}
