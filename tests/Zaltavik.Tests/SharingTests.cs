/*
 * Tests share links and the shared HTML page over a temp folder with a settable clock, so expiry
 * is checked by moving Now forward instead of waiting. ShareLinkStore keeps its links in
 * shares.json. SharedPageService resolves a token through that store, reads the note from the
 * snippets repository, and checks the link's workspace against the active one returned by a
 * callback. The constructor writes a rich note and the note it links to. The rich note has an
 * escapable title, a tag, plain and secret fields, a placeholder, a code block, and one live and
 * one missing link.
 */
using Xunit;
using Zaltavik.Core.Models;
using Zaltavik.Core.Sharing;
using Zaltavik.Core.Storage;

namespace Zaltavik.Tests;

public sealed class SharingTests : IDisposable
{
    /// <summary>
    /// A TimeProvider that returns whatever Now holds, so tests shift time with +=.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2024, 5, 1, 12, 0, 0, TimeSpan.Zero);

        public override DateTimeOffset GetUtcNow() => Now;
    }

    private readonly TempFolder _root = new();
    private readonly Clock _clock = new();
    private readonly string _file;
    private readonly ShareLinkStore _links;
    private readonly SharedPageService _pages;
    /// <summary>
    /// Read by the callback on each page request; changing it simulates switching workspaces.
    /// </summary>
    private string? _active = "W";

    public SharingTests()
    {
        var paths = new RootFolderPaths();
        paths.Set(_root.Path);
        _file = Path.Combine(_root.Path, "shares.json");
        _links = new ShareLinkStore(_file, _clock);
        _pages = new SharedPageService(_links, new NoteRepository(new AreaPathResolver(paths), new NoteSerializer()), () => _active, time: _clock);
        _root.Write("snippets/card.md",
            "---\n_title: Card <1>\n_tags: [ops]\nuser: ana\npin: '4711'\n_fields: {pin: {type: secret}}\n---\n\nHi {{name}}\n\n```\ncode\n```\n\n[next](next.md) [gone](gone.md)\n");
        _root.Write("snippets/next.md", "next");
    }

    public void Dispose() => _root.Dispose();

    [Fact]
    public async Task SharedPage_IsServedForALiveLinkAndRefusedOnceItExpires()
    {
        // card expires after five minutes; next never expires, and its link is what the card's
        // reference to next.md resolves to.
        var link = _links.Share("W", "card.md", "Card", TimeSpan.FromMinutes(5));
        var next = _links.Share("W", "next.md", "Next", null);

        var page = await _pages.GetAsync(link.Token, recordOpen: true);

        // The page escapes the title and shows tags and plain fields but omits any field typed
        // secret. It marks placeholders and wraps code in a block with a copy button. A note link
        // becomes a share URL only when its target has a live link; otherwise it becomes an inert
        // anchor.
        Assert.Equal(SharedPageStatus.Ok, page.Status);
        Assert.Contains("<h1>Card &lt;1&gt;</h1>", page.Html);
        Assert.Contains("<span class=\"tag\">ops</span>", page.Html);
        Assert.Contains("<th>user</th><td class=\"v\">ana</td>", page.Html);
        Assert.DoesNotContain("4711", page.Html);
        Assert.Contains("Hi <mark class=\"ph\">{{name}}</mark>", page.Html);
        Assert.Contains("<div class=\"blk\"><button class=\"cp\">Copy</button><pre><code>code", page.Html);
        Assert.Contains($"<a href=\"/s/{next.Token}\">next</a>", page.Html);
        Assert.Contains("<a href=\"#\" class=\"inert\">gone</a>", page.Html);
        // The version endpoint reports the same value the page carries, and recordOpen stamped the
        // open time from the clock.
        Assert.Equal(page.Version, await _pages.GetVersionAsync(link.Token));
        Assert.Equal(_clock.Now.UtcDateTime, _links.FindActive(link.Token)!.LastOpenedUtc);

        // A link whose workspace is not the active one yields Unavailable.
        _active = "Other";
        Assert.Equal(SharedPageStatus.Unavailable, (await _pages.GetAsync(link.Token, false)).Status);
        _active = "w";
        // At exactly the expiry instant the link counts as stopped: the page has no version, shows
        // a notice, and the version endpoint returns stopped.
        _clock.Now += TimeSpan.FromMinutes(5);
        var expired = await _pages.GetAsync(link.Token, recordOpen: true);
        Assert.Equal((SharedPageStatus.Stopped, null), (expired.Status, expired.Version));
        Assert.Contains("Sharing has stopped.", expired.Html);
        Assert.Equal("stopped", await _pages.GetVersionAsync(link.Token));
    }

    [Fact]
    public async Task SharedPage_OfADeletedNoteIsGoneAndItsLinkRevoked()
    {
        // Once the note file is gone, the next request reports Gone and revokes the link, so
        // FindActive no longer finds it.
        var link = _links.Share("W", "next.md", "Next", null);
        File.Delete(Path.Combine(_root.Path, "snippets/next.md"));

        Assert.Equal(SharedPageStatus.Gone, (await _pages.GetAsync(link.Token, recordOpen: true)).Status);
        Assert.Null(_links.FindActive(link.Token));
    }

    [Fact]
    public void Links_AreReusedPersistedAndRevokedByFolder()
    {
        // A requested token shorter than 32 characters is replaced by a generated 32-character
        // one, while a 32-character token is kept.
        var first = _links.Share("W", "a/b/x.md", "X", TimeSpan.FromMinutes(1), token: "short");
        // Sharing the same note again, even with other case in the workspace and path, returns the
        // existing link.
        Assert.Equal(first.Token, _links.Share("w", "A/B/X.md", "again", null).Token);
        Assert.Equal(32, first.Token.Length);
        var own = _links.Share("W", "a/bc/y.md", "Y", null, token: new string('k', 32));
        Assert.Equal(new string('k', 32), own.Token);
        // Vault notes cannot be shared.
        Assert.Throws<ArgumentException>(() => _links.Share("W", "v.enc", "V", null, area: NoteArea.Vault));

        // Two minutes later the one-minute link has lapsed (its reuse above did not clear the
        // expiry), and a fresh store over the same file lists only Y.
        _clock.Now += TimeSpan.FromMinutes(2);
        Assert.Equal(["Y"], new ShareLinkStore(_file, _clock).Links.Select(l => l.Title));
        // The new expiry counts from the clock's current time.
        Assert.True(_links.SetExpiry(own.Token, TimeSpan.FromMinutes(1)));
        Assert.Equal(_clock.Now.UtcDateTime.AddMinutes(1), _links.FindActive(own.Token)!.ExpiresUtc);

        // Folder revocation matches whole path segments, so a/b takes x.md but not a/bc/y.md, and
        // a trailing slash is accepted.
        Assert.Equal(1, _links.RevokeUnderFolder("W", "a/b"));
        Assert.Equal(1, _links.ActiveCount);
        Assert.Equal(1, _links.RevokeUnderFolder("W", "a/bc/"));
        Assert.Equal(0, _links.ActiveCount);
    }
}
