/*
 * Tests the encrypted vault: set-up, locking, unlocking and password change, encrypted note
 * storage, index keys of vault notes, damaged note and config files, and conflict checks on save.
 * Every service shares one RootFolderPaths set to a fresh temporary subdirectory. VaultRepository
 * encrypts through VaultService, and VaultNoteService combines templates, that repository, a vault
 * folder service and the index. Each test calls SetUpAsync before creating any note. Dispose
 * releases the vault before deleting the folder.
 */
using System.Text;
using System.Text.RegularExpressions;
using Zaltavik.Core.Models;
using Zaltavik.Core.Search;
using Zaltavik.Core.Storage;
using Zaltavik.Core.Vault;
using Xunit;

namespace Zaltavik.Tests;

public sealed class VaultTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new uniquely named folder, so each test instance gets its own
    /// vault.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("vault-tests-").FullName;
    private readonly RootFolderPaths _paths = new();
    private readonly VaultService _vault;
    private readonly VaultRepository _repository;
    private readonly NoteIndex _index;
    private readonly VaultNoteService _notes;
    private readonly NoteRepository _plain;
    private readonly FolderTemplateAssignments _assignments;

    public VaultTests()
    {
        _paths.Set(_root);
        // Cheapest Argon2id settings CryptoService accepts, so key derivation stays fast.
        _vault = new VaultService(_paths, new CryptoService(new KdfParameters("argon2id", 1024, 1, 1, [])));
        _repository = new VaultRepository(AreaPathResolver.ForVault(_paths), _vault, new VaultNoteSerializer());
        // A second repository over the plain area, used for notes that are later moved into the
        // vault.
        _plain = new NoteRepository(new AreaPathResolver(_paths), new NoteSerializer());
        // No vault service here: the index's own reload on unlock would race the assertions.
        _index = new NoteIndex(_plain);
        _assignments = new FolderTemplateAssignments(_paths);
        _notes = new VaultNoteService(new TemplateService(_paths, _assignments, new NoteSerializer()), _repository, VaultFolders(), _index);
    }

    /// <summary>
    /// Builds a new folder service over the vault area on each call; the constructor and the move
    /// test each take one.
    /// </summary>
    private NoteFolderService VaultFolders() => new(AreaPathResolver.ForVault(_paths), _assignments, "vault");

    public void Dispose()
    {
        _vault.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Note_is_stored_encrypted_and_survives_lock_and_password_change()
    {
        // A StateChanged handler that throws during set-up must not wipe the key the vault now holds.
        EventHandler failing = (_, _) => throw new InvalidOperationException("handler");
        _vault.StateChanged += failing;
        // The handler runs after set-up has done its work, so the exception escapes. CreateAsync
        // then succeeding shows the vault still holds the key.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _vault.SetUpAsync("first"));
        _vault.StateChanged -= failing;
        var created = await _notes.CreateAsync("work", "Bank", null, "PIN 4711");

        var file = Path.Combine(_paths.Vault, "work", created.FileName!);
        // The raw bytes on disk must not contain the plaintext.
        Assert.DoesNotContain("PIN 4711", Encoding.UTF8.GetString(File.ReadAllBytes(file)));

        _vault.Lock();
        await Assert.ThrowsAsync<InvalidVaultPasswordException>(() => _vault.UnlockAsync("wrong"));
        // The password changes while the vault is locked, and afterwards only the new password
        // unlocks it.
        await _vault.ChangePasswordAsync("first", "second");
        await Assert.ThrowsAsync<InvalidVaultPasswordException>(() => _vault.UnlockAsync("first"));
        await _vault.UnlockAsync("second");

        var read = await _repository.LoadAsync(created.RelativePath!);
        // TrimEnd makes the check ignore trailing whitespace in the stored content.
        Assert.Equal(("Bank", "PIN 4711", true), (read!.Title, read.Content.TrimEnd(), read.IsVault));
    }

    [Fact]
    public async Task Index_follows_vault_notes_under_their_vault_keys()
    {
        await _vault.SetUpAsync("pw");
        var note = await _notes.CreateAsync("a", "Old", null, "x");
        var path = note.RelativePath!;

        // Renaming to a padded title keeps the relative path, so the file name does not follow the
        // title; the index entry gets the trimmed "New".
        var renamed = await _notes.RenameAsync(path, "  New ");
        Assert.Equal(path, renamed.RelativePath);
        Assert.True((await _notes.SetFlaggedAsync(path, true)).Flagged);
        Assert.Equal("New", Assert.Single(_index.Notes).Note.Title);

        var moved = await _notes.MoveAsync(path, "b");
        Assert.Equal("vault://" + moved.RelativePath, Assert.Single(_index.Notes).Note.IndexKey);

        await _notes.DeleteAsync(moved.RelativePath!);
        Assert.Empty(_index.Notes);

        // Moving a plain note in drops its plain entry and adds the vault one.
        var plain = new Note { Title = "Plain", Content = "y" };
        await _plain.SaveAsync(plain);
        _index.Update(plain);
        var mover = new NoteMover(_plain, _repository,
            new NoteFolderService(new AreaPathResolver(_paths), _assignments), VaultFolders(), _index);
        var inVault = await mover.MoveToVaultAsync(plain.RelativePath!, "c");
        Assert.Equal(inVault.IndexKey, Assert.Single(_index.Notes).Note.IndexKey);
    }

    [Fact]
    public async Task Damaged_note_files_are_refused_and_reported_per_file()
    {
        await _vault.SetUpAsync("pw");
        var note = await _notes.CreateAsync("", "Tampered", null, "secret");
        var file = Path.Combine(_paths.Vault, note.FileName!);
        var bytes = File.ReadAllBytes(file);
        // Flipping the lowest bit of the last byte leaves a file that the repository has to
        // refuse.
        bytes[^1] ^= 1;
        File.WriteAllBytes(file, bytes);
        // Decrypts fine, but the plaintext header is not valid YAML.
        File.WriteAllBytes(Path.Combine(_paths.Vault, "badyaml.enc"), _vault.Encrypt("---\n_title: [\n---\nx"u8.ToArray()));

        await Assert.ThrowsAsync<CorruptVaultFileException>(() => _repository.LoadAsync(note.FileName!));
        var all = await _repository.LoadAllAsync();
        Assert.Empty(all.Notes);
        // The two damaged files are reported as one error each, and no note is returned.
        Assert.Equal(2, all.Errors.Count);
    }

    [Fact]
    public async Task Locked_vault_refuses_reading_and_encrypting()
    {
        await _vault.SetUpAsync("pw");
        var note = await _notes.CreateAsync("", "N", null, "x");
        _vault.Lock();

        await Assert.ThrowsAsync<VaultLockedException>(() => _repository.LoadAsync(note.RelativePath!));
        // Encrypting also needs the key, so it is refused while locked.
        Assert.Throws<VaultLockedException>(() => _vault.Encrypt([1]));
    }

    [Theory]
    [InlineData("\"version\": 1", "\"version\": 2")]
    [InlineData(",\\s*\"wrappedKey\"[^}]*}", "")]
    public async Task Damaged_or_foreign_config_is_refused(string pattern, string replacement)
    {
        await _vault.SetUpAsync("pw");
        _vault.Lock();
        var config = Path.Combine(_paths.Vault, VaultService.ConfigFileName);
        File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), pattern, replacement));

        await Assert.ThrowsAsync<CorruptVaultFileException>(() => _vault.UnlockAsync("pw"));
        // A failed unlock leaves the vault locked.
        Assert.False(_vault.IsUnlocked);
    }

    [Fact]
    public async Task Save_over_an_outside_change_is_a_conflict_unless_overwriting()
    {
        await _vault.SetUpAsync("pw");
        var created = await _notes.CreateAsync("", "N", null, "x");
        var note = (await _repository.LoadAsync(created.RelativePath!))!;
        // Backdating the file's write time makes it differ from what the loaded note recorded, so
        // the repository treats the file as changed from outside.
        File.SetLastWriteTimeUtc(Path.Combine(_paths.Vault, note.FileName!), DateTime.UtcNow.AddMinutes(-5));

        note.Content = "changed";
        await Assert.ThrowsAsync<NoteConflictException>(() => _repository.SaveAsync(note));
        // The overwrite flag skips that check and writes the note anyway.
        await _repository.SaveAsync(note, overwriteExternalChanges: true);
        Assert.Equal("changed", (await _repository.LoadAsync(note.RelativePath!))!.Content);
    }
}
