/*
 * Holds network share links in a list guarded by `_lock` and mirrors them to a JSON file at
 * `_path`. Every public read filters out expired links and returns copies, so callers never touch
 * the stored objects. Each change is made under the lock and then saved, and saving also
 * reschedules the expiry timer. `Changed` is raised after the lock is released. A one-shot timer
 * fires at the soonest expiry and raises `Changed` so views can drop the link; expired links stay
 * in the list until a removal, and a reload leaves them out.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zaltavik.Core.Models;

namespace Zaltavik.Core.Sharing;

/// <summary>
/// The table of live network share links, kept in a JSON file so they survive restarts.
/// </summary>
public sealed class ShareLinkStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly TimeProvider _time;
    /// <summary>
    /// Guards both `_links` and `_expiryTimer`; `ScheduleExpiry` and `Save` assume the caller
    /// already holds it.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<ShareLink> _links = [];
    /// <summary>
    /// At most one pending timer exists, set to the next expiry.
    /// </summary>
    private ITimer? _expiryTimer;

    public ShareLinkStore(string path, TimeProvider? time = null)
    {
        _path = path;
        _time = time ?? TimeProvider.System;
        Load();
        // The lock is taken because `ScheduleExpiry` expects it held, and the timer callback takes
        // it the same way.
        lock (_lock)
        {
            ScheduleExpiry();
        }
    }

    public event EventHandler? Changed;

    /// <summary>Active links, newest first. Expired ones are filtered out, not shown.</summary>
    public IReadOnlyList<ShareLink> Links
    {
        get
        {
            lock (_lock)
            {
                var now = _time.GetUtcNow().UtcDateTime;
                return _links
                    .Where(l => !l.IsExpired(now))
                    .OrderByDescending(l => l.CreatedUtc)
                    .Select(Copy)
                    .ToList();
            }
        }
    }

    public int ActiveCount
    {
        get
        {
            lock (_lock)
            {
                var now = _time.GetUtcNow().UtcDateTime;
                return _links.Count(l => !l.IsExpired(now));
            }
        }
    }

    /// <summary>The link behind a token, while it's still alive.</summary>
    public ShareLink? FindActive(string token)
    {
        lock (_lock)
        {
            var now = _time.GetUtcNow().UtcDateTime;
            // `TokensEqual` runs in fixed time for equal-length tokens, so the comparison doesn't
            // reveal how much of a guessed token matched.
            return _links
                .Where(l => !l.IsExpired(now))
                .Where(l => TokensEqual(l.Token, token))
                .Select(Copy)
                .FirstOrDefault();
        }
    }

    /// <summary>Any live link already covering a note — so "share" opens the existing link.</summary>
    public ShareLink? FindForNote(string workspace, string notePath, NoteArea area = NoteArea.Snippets)
    {
        lock (_lock)
        {
            var now = _time.GetUtcNow().UtcDateTime;
            return _links
                .Where(l => !l.IsExpired(now))
                .Where(l => SameNote(l, workspace, notePath, area))
                .Select(Copy)
                .FirstOrDefault();
        }
    }

    public ShareLink Share(string workspace, string notePath, string title, TimeSpan? lifetime, string? token = null,
        NoteArea area = NoteArea.Snippets)
    {
        // Vault notes are refused before any lookup, so no link can ever exist for them.
        if (area == NoteArea.Vault)
        {
            throw new ArgumentException("Vault notes are never shared.", nameof(area));
        }

        ShareLink link;
        lock (_lock)
        {
            var now = _time.GetUtcNow().UtcDateTime;
            // An existing live link for the same note is returned as is; no new token is made and
            // `Changed` is not raised.
            var existing = _links.FirstOrDefault(l => !l.IsExpired(now) && SameNote(l, workspace, notePath, area));
            if (existing is not null)
            {
                return Copy(existing);
            }

            // A supplied token is kept only if it has at least 32 characters, all ASCII letters,
            // digits, '-' or '_'; otherwise a fresh one is made. A null lifetime means no expiry.
            // Example: a 10-minute lifetime created at 12:00 expires at 12:10.
            link = new ShareLink
            {
                Token = token is { Length: >= 32 } && token.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
                    ? token
                    : NewToken(),
                Workspace = workspace,
                NotePath = notePath,
                Area = area,
                Title = title,
                CreatedUtc = now,
                ExpiresUtc = lifetime is { } l ? now + l : null
            };
            _links.Add(link);
            Save();
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return Copy(link);
    }

    /// <summary>24 random bytes, base64url — the unguessable part of the link.</summary>
    public static string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));

    /// <summary>Stamps the last-opened time and refreshes the title.</summary>
    public void MarkOpened(string token, string title)
    {
        lock (_lock)
        {
            // Unlike the other lookups, this matches expired links too.
            var link = _links.FirstOrDefault(l => TokensEqual(l.Token, token));
            if (link is null)
            {
                return;
            }

            link.LastOpenedUtc = _time.GetUtcNow().UtcDateTime;
            link.Title = title;
            Save();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <param name="lifetime">null makes it permanent.</param>
    public bool SetExpiry(string token, TimeSpan? lifetime)
    {
        lock (_lock)
        {
            var now = _time.GetUtcNow().UtcDateTime;
            // Only live links can have their expiry changed; an expired token returns false.
            var link = _links.FirstOrDefault(l => !l.IsExpired(now) && TokensEqual(l.Token, token));
            if (link is null)
            {
                return false;
            }

            link.ExpiresUtc = lifetime is { } l ? now + l : null;
            Save();
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public bool Revoke(string token) =>
        RemoveWhere(l => TokensEqual(l.Token, token)) > 0;

    public int RevokeForNote(string workspace, string notePath, NoteArea area = NoteArea.Snippets) =>
        RemoveWhere(l => SameNote(l, workspace, notePath, area));

    /// <summary>
    /// The trailing slash is trimmed and then added back, so folder "a/b" matches "a/b/x" but not
    /// "a/bc/x". An empty folder path matches every link in that workspace and area.
    /// </summary>
    public int RevokeUnderFolder(string workspace, string folderPath, NoteArea area = NoteArea.Snippets) =>
        RemoveWhere(l => l.Workspace.Equals(workspace, StringComparison.OrdinalIgnoreCase)
                         && l.Area == area
                         && (folderPath.Length == 0
                             || l.NotePath.StartsWith(folderPath.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)));

    public void RevokeAll() => RemoveWhere(_ => true);

    private int RemoveWhere(Predicate<ShareLink> match)
    {
        int removed;
        lock (_lock)
        {
            // Save and `Changed` only follow an actual removal, so revoking an unknown token is
            // silent.
            removed = _links.RemoveAll(match);
            if (removed > 0)
            {
                Save();
            }
        }

        if (removed > 0)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        return removed;
    }

    private static bool SameNote(ShareLink link, string workspace, string notePath, NoteArea area) =>
        link.Workspace.Equals(workspace, StringComparison.OrdinalIgnoreCase)
        && link.Area == area
        && link.NotePath.Equals(notePath, StringComparison.OrdinalIgnoreCase);

    private static bool TokensEqual(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    private static ShareLink Copy(ShareLink l) => new()
    {
        Token = l.Token,
        Workspace = l.Workspace,
        NotePath = l.NotePath,
        Area = l.Area,
        Title = l.Title,
        CreatedUtc = l.CreatedUtc,
        ExpiresUtc = l.ExpiresUtc,
        LastOpenedUtc = l.LastOpenedUtc
    };

    /// <summary>
    /// Entries with tokens shorter than 20 characters, or already expired, are dropped on load. A
    /// missing or unreadable file leaves the store empty.
    /// </summary>
    private void Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return;
            }

            var loaded = JsonSerializer.Deserialize<List<ShareLink>>(File.ReadAllText(_path));
            if (loaded is not null)
            {
                var now = _time.GetUtcNow().UtcDateTime;
                _links.AddRange(loaded.Where(l => l.Token.Length >= 20 && !l.IsExpired(now)));
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { }
    }

    private void ScheduleExpiry()
    {
        _expiryTimer?.Dispose();
        _expiryTimer = null;

        var now = _time.GetUtcNow().UtcDateTime;
        // `Min` over nullable dates skips links with no expiry, and it returns null when none
        // remain, so no timer is set.
        var next = _links.Where(l => !l.IsExpired(now)).Min(l => l.ExpiresUtc);
        if (next is null)
        {
            return;
        }

        // Cap rather than overflow, and 50 ms of slack so a link created right at an edge
        // still reads as expired rather than firing an instant re-schedule.
        var delay = TimeSpan.FromMilliseconds(Math.Min((next.Value - now).TotalMilliseconds + 50, 4_000_000_000));
        // The timer fires once; its callback reschedules under the lock, which picks the next
        // expiry since the one that fired is now past.
        _expiryTimer = _time.CreateTimer(_ =>
        {
            lock (_lock)
            {
                ScheduleExpiry();
            }

            Changed?.Invoke(this, EventArgs.Empty);
        }, null, delay, Timeout.InfiniteTimeSpan);
    }

    private void Save()
    {
        // Any change can move the soonest expiry, so the timer is rebuilt on every save.
        ScheduleExpiry();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            // The whole list is written, expired entries included; the temp file plus move keeps a
            // failed write from replacing the old file.
            File.WriteAllText(tmp, JsonSerializer.Serialize(_links, JsonOptions));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { }
    }
}
