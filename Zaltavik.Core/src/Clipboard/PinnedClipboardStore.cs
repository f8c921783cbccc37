using System.Text;
using Zaltavik.Core.Storage;

namespace Zaltavik.Core.Clipboard;

/// <summary>
/// One pinned clipboard entry: the <c>yyyyMMdd-HHmmss-xxxx.txt</c> file name, whose
/// prefix doubles as the timestamp, plus the text inside — the text lives in the file,
/// never in metadata.
/// </summary>
public sealed record PinnedEntry(string FileName, string Text);

/// <summary>
/// Pinned clipboard entries as plain <c>.txt</c> files in the clipboard folder
/// (<c>%LOCALAPPDATA%\Zaltavik\Clipboard\</c>) — survives restarts, visible and
/// editable in Explorer or any editor. The file name's timestamp prefix gives native
/// time-based Explorer sorting; a short random suffix keeps names unique.
///
/// Only immediate <c>.txt</c> children of the folder are read; files below it are
/// neither scanned nor touched. <see cref="PinAsync" /> never overwrites an existing file.
///
/// This store has no recency semantics: active-item dedup is history's job
/// (<see cref="ClipboardHistory" /> keeps exact-text dedup).
/// </summary>
public sealed class PinnedClipboardStore : IPinnedClipboardStore
{
    /// <summary>UTF-8 without a Byte-Order Mark.</summary>
    private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    private readonly RootFolderPaths _paths;
    private readonly TimeProvider _timeProvider;

    public PinnedClipboardStore(RootFolderPaths paths, TimeProvider? timeProvider = null)
    {
        _paths = paths;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Reads every pinned entry in ordinal file-name order; an absent folder reads as empty.</summary>
    public async Task<IReadOnlyList<PinnedEntry>> LoadAsync(CancellationToken cancellationToken = default)
    {
        string folder = _paths.Clipboard;
        if (!Directory.Exists(folder))
        {
            return Array.Empty<PinnedEntry>();
        }

        IOrderedEnumerable<string> sortedFiles = Directory
            .EnumerateFiles(folder, "*.txt")
            .OrderBy(Path.GetFileName, StringComparer.Ordinal);
        List<PinnedEntry> entries = new();
        foreach (string file in sortedFiles)
        {
            try
            {
                // Read as UTF-8; a byte-order mark written by another editor is still detected and
                // skipped by the reader.
                string text = await File.ReadAllTextAsync(file, Utf8NoBom, cancellationToken);
                entries.Add(new PinnedEntry(Path.GetFileName(file), text));
            }
            catch (IOException)
            {
                // One unreadable file (locked by a sync client, vanished between listing
                // and reading) must not hide the rest — skip it; it reappears next load.
            }
        }

        return entries;
    }

    /// <summary>Pins <paramref name="text" /> verbatim into a fresh timestamped file whose
    /// name carries a short random suffix, retried until no existing file has it.</summary>
    public async Task<PinnedEntry> PinAsync(string text, CancellationToken cancellationToken = default)
    {
        // Creating the folder here means a first pin works even though LoadAsync treats a missing
        // folder as empty.
        Directory.CreateDirectory(_paths.Clipboard);

        // Local time matches PinTimeOf, which reads the prefix back as local time.
        string timestamp = _timeProvider.GetLocalNow().ToString("yyyyMMdd-HHmmss");
        string fileName;
        do
        {
            fileName = timestamp + '-' +
                       Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(2)) + ".txt";
        }
        while (File.Exists(Path.Combine(_paths.Clipboard, fileName)));

        string path = Path.Combine(_paths.Clipboard, fileName);
        // Write happens after the existence check, not atomically; the random suffix keeps that
        // gap unlikely.
        await File.WriteAllTextAsync(path, text, Utf8NoBom, cancellationToken);
        return new PinnedEntry(fileName, text);
    }

    /// <summary>Removes one pinned entry's file. A missing file is not an error — the
    /// intent ("no such pinned entry") already holds.</summary>
    public Task UnpinAsync(string fileName, CancellationToken cancellationToken = default)
    {
        // A name with any directory part, such as ..\x.txt, is rejected so the delete stays inside
        // the clipboard folder.
        if (fileName != Path.GetFileName(fileName))
        {
            throw new ArgumentException("File name must not contain a path.", nameof(fileName));
        }

        // File.Delete does not throw for a missing file, so unpinning an entry removed in Explorer
        // still succeeds.
        File.Delete(Path.Combine(_paths.Clipboard, fileName));
        return Task.CompletedTask;
    }
}
