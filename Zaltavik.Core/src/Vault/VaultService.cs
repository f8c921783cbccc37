/*
 * Holds the vault key in memory between unlock and lock, and reads and writes the .vault.json
 * config in the vault root. SetUpAsync and UnlockAsync obtain a key from CryptoService on the
 * thread pool and install it through Unlocked; Lock and Dispose wipe it. Encrypt and Decrypt use
 * the key under the same lock, so a concurrent Lock cannot zero it mid-operation. StateChanged
 * fires only on a change between locked and unlocked, and only after the lock is released.
 */
using System.Security.Cryptography;
using System.Text;

namespace Zaltavik.Core.Vault;

/// <summary>
/// Vault state: reads the config from disk, holds the key while the vault is unlocked,
/// and provides encryption / decryption of note files.
/// </summary>
public sealed class VaultService : IVaultService, IDisposable
{
    public const string ConfigFileName = ".vault.json";

    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    private readonly Zaltavik.Core.Storage.RootFolderPaths _paths;
    private readonly CryptoService _crypto;
    /// <summary>
    /// Guards every read and write of _vaultKey.
    /// </summary>
    private readonly object _keyLock = new();
    /// <summary>
    /// Null means locked. The array is owned here and zeroed before it is dropped or replaced.
    /// </summary>
    private byte[]? _vaultKey;

    public VaultService(Zaltavik.Core.Storage.RootFolderPaths paths, CryptoService crypto)
    {
        _paths = paths;
        _crypto = crypto;
    }

    public event EventHandler? StateChanged;

    public bool IsUnlocked { get { lock (_keyLock) return _vaultKey is not null; } }

    public bool IsSetUp => File.Exists(ConfigPath);

    private string ConfigPath => Path.Combine(_paths.Vault, ConfigFileName);

    public async Task SetUpAsync(string password, CancellationToken cancellationToken = default)
    {
        // Setup runs once; an existing config is never replaced here.
        if (IsSetUp)
        {
            throw new InvalidOperationException("The vault is already set up.");
        }

        // The token can only stop the work from starting; key creation itself is not cancelled.
        var created = await Task.Run(() => _crypto.CreateVault(password), cancellationToken);
        try
        {
            Directory.CreateDirectory(_paths.Vault);
            await WriteConfigAsync(created.Config, cancellationToken);
        }
        catch
        {
            // If the config cannot be written, the new key is wiped and never installed, so the
            // vault stays as it was.
            CryptographicOperations.ZeroMemory(created.VaultKey);
            throw;
        }

        // Outside the try, so a StateChanged handler that throws cannot wipe the key now held as
        // the live key.
        Unlocked(created.VaultKey);
    }

    public async Task UnlockAsync(string password, CancellationToken cancellationToken = default)
    {
        var config = await ReadConfigAsync(cancellationToken);
        // State changes only if both the config read and the key unwrap succeed.
        var vaultKey = await Task.Run(() => _crypto.UnlockVaultKey(config, password), cancellationToken);
        Unlocked(vaultKey);
    }

    public void Lock()
    {
        bool wasUnlocked;
        lock (_keyLock)
        {
            wasUnlocked = _vaultKey is not null;
            if (_vaultKey is not null)
            {
                CryptographicOperations.ZeroMemory(_vaultKey);
                _vaultKey = null;
            }
        }

        // The event is raised outside the lock, so handlers run without holding _keyLock.
        if (wasUnlocked)
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public async Task ChangePasswordAsync(string oldPassword, string newPassword, CancellationToken cancellationToken = default)
    {
        var config = await ReadConfigAsync(cancellationToken);
        // Only the config is rewritten; note files are untouched and the in-memory key is not
        // changed, so this also works while the vault is locked.
        var changed = await Task.Run(() => _crypto.ChangePassword(config, oldPassword, newPassword), cancellationToken);
        await WriteConfigAsync(changed, cancellationToken);
    }

    public byte[] Encrypt(byte[] plaintext)
    {
        lock (_keyLock)
        {
            // A locked vault throws VaultLockedException rather than encrypting.
            return _crypto.Encrypt(_vaultKey ?? throw new VaultLockedException(), plaintext);
        }
    }

    public byte[] Decrypt(byte[] encryptedFile)
    {
        lock (_keyLock)
        {
            return _crypto.Decrypt(_vaultKey ?? throw new VaultLockedException(), encryptedFile);
        }
    }

    public void Dispose() => Lock();

    private void Unlocked(byte[] key)
    {
        bool wasLocked;
        lock (_keyLock)
        {
            // Unlocking an already unlocked vault swaps in the new key, zeroing the old one,
            // without raising StateChanged.
            wasLocked = _vaultKey is null;
            if (_vaultKey is not null)
            {
                CryptographicOperations.ZeroMemory(_vaultKey);
            }

            _vaultKey = key;
        }

        if (wasLocked)
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task<VaultConfig> ReadConfigAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(ConfigPath))
        {
            throw new VaultNotSetUpException();
        }

        var json = await File.ReadAllTextAsync(ConfigPath, Utf8NoBom, cancellationToken);
        return VaultConfig.FromJson(json);
    }

    private async Task WriteConfigAsync(VaultConfig config, CancellationToken cancellationToken)
    {
        // Writing to a temporary file and moving it into place keeps the previous config whole if
        // the write fails.
        var temp = ConfigPath + ".tmp";
        await File.WriteAllTextAsync(temp, config.ToJson(), Utf8NoBom, cancellationToken);
        File.Move(temp, ConfigPath, overwrite: true);
    }
}
