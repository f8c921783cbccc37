namespace Zaltavik.Mcp;

using System;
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
        var dir = Path.Combine(_folder, Slug(workspaceId), Slug(relativePath) + "-" + Hash(relativePath));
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
