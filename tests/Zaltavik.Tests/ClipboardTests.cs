/*
 * Covers clipboard history, pinning, smart folders and language detection. ClipboardHistory takes
 * a capacity and a TimeProvider, and returns the item it added. The pin test writes pins through a
 * PinnedClipboardStore rooted in a temp folder, then reads them into a second, empty history. The
 * smart folder test passes the folder service to the history as its recorder, so each added item
 * reaches the groups.
 */
using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Clipboard.SmartFolders;
using Zaltavik.Core.Storage;
using Xunit;

namespace Zaltavik.Tests;

public class ClipboardTests
{
    /// <summary>Each reading is one second after the last, so copies never tie.</summary>
    private sealed class StepClock : TimeProvider
    {
        /// <summary>
        /// The starting instant matters only as the base that each reading steps forward from.
        /// </summary>
        private DateTimeOffset _now = new(2024, 1, 1, 12, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => _now = _now.AddSeconds(1);
    }

    [Fact]
    public void History_DedupesBlanksAndTrimsOldestUnpinned()
    {
        // Capacity 2. The pinned "a" is kept beside two unpinned items, so three remain at the
        // end: d, b and the pinned a.
        var history = new ClipboardHistory(2, new StepClock());
        history.Add("a");
        history.MarkPinned(history.Items[0].Id, "pin.txt");
        history.Add("b");
        // Whitespace-only text is not added, so it takes no slot and evicts nothing.
        history.Add("   ");
        history.Add("c");
        // The repeated "b" replaces its older entry rather than adding a second copy. Unpinned
        // order is then b, c, and adding "d" pushes out c.
        history.Add("b");
        history.Add("d");

        // "c" is evicted as the oldest unpinned; the re-copied "b" moved to the front and survives.
        Assert.Equal(["d", "b", "a"], history.Items.Select(i => i.Text));
    }

    [Fact]
    public async Task Pins_RoundTripThroughStoreFiles()
    {
        var paths = new RootFolderPaths();
        // The store writes real files under a fresh temp root.
        paths.Set(Directory.CreateTempSubdirectory().FullName);
        var store = new PinnedClipboardStore(paths);
        var history = new ClipboardHistory();
        // Add returns a nullable item. The ! says this non-blank text was accepted.
        var item = history.Add("keep me\nline two")!;
        await new ClipboardPinService(store, history).PinAsync(item);

        // A fresh history holds nothing, so only the store's files can bring the pin back.
        var restored = new ClipboardHistory();
        var pins = new ClipboardPinService(store, restored);
        await pins.LoadAsync();
        var pinned = Assert.Single(restored.Items);
        Assert.Equal("keep me\nline two", pinned.Text);
        Assert.True(pinned.IsPinned);

        await pins.UnpinAsync(pinned);
        // Unpinning deletes the stored pin as well as the flag, so the store loads nothing.
        Assert.Empty(await store.LoadAsync());
    }

    [Fact]
    public void SmartFolders_BuildAppLanguageAndFavoriteFolders()
    {
        // The ids passed to Configure select these three groups. With "freq.minUses" set to 2, an
        // item must be used at least twice to appear in the frequency folder.
        var service = new SmartFolderService([new ApplicationsGroup(), new LanguageGroup(), new FrequencyGroup()]);
        service.Configure(["apps", "lang", "freq"], visible: true,
            options: new Dictionary<string, string> { ["freq.minUses"] = "2" });
        // With the service as recorder, every Add is reported to the groups as it happens.
        var history = new ClipboardHistory(recorder: service);
        history.Add(new ClipboardCapture("see you at noon", SourceExecutable: "chrome.exe"));
        history.Add(new ClipboardCapture("buy milk", SourceExecutable: "firefox.exe"));
        var sql = history.Add(new ClipboardCapture("SELECT id, name FROM users WHERE id = 4;", SourceExecutable: "Code.exe"))!;
        var once = history.Add("plain words");
        // Two uses of the SQL item reach the threshold. The single use of "plain words" stays
        // below it.
        service.RecordUse(sql);
        service.RecordUse(sql);
        service.RecordUse(once!);

        var views = service.Build(history.Items).ToDictionary(v => v.Group.Id, v => v.Folders);

        // The two browser captures share the "browser" folder. The plain Add has no source, so it
        // falls under "unknown".
        Assert.Equal([("browser", 2), ("code.exe", 1), ("unknown", 1)],
            views["apps"].Select(f => (f.Key, f.Count)));
        Assert.Equal("Visual Studio Code", views["apps"][1].Title);
        // Only the SQL text is detected as a language; the prose captures get no language folder.
        Assert.Equal(["lang.sql"], views["lang"].Select(f => f.Key));
        Assert.Same(sql, Assert.Single(Assert.Single(views["freq"]).Items));
    }

    /// <summary>
    /// Detect returns null for prose even when it contains a keyword such as "select".
    /// </summary>
    [Theory]
    [InlineData("{\"name\": \"x\", \"tags\": [1, 2]}", "json")]
    [InlineData("interface User {\n  id: number;\n  name: string;\n}", "typescript")]
    [InlineData("The meeting moved to Thursday. Please bring the notes from last week, and select what we should discuss first.", null)]
    public void Detector_NamesLanguageOrNullForProse(string text, string? expected) =>
        Assert.Equal(expected, CodeLanguageDetector.Detect(text)?.Id);
}
