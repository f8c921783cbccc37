using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;
using Zaltavik.Core.Models;

namespace Zaltavik.Core.Vault;

/// <summary>
/// The entire cryptography of the vault.
///
/// Master password --Argon2id--> password key --AES-GCM--&gt; wraps the vault key --AES-GCM--&gt; note content.
///
/// Why two keys instead of Argon2 directly over the notes: the vault key lives for as long as the vault is
/// unlocked (that is what makes auto-lock work), the password key only for the moment the key wrap is
/// decrypted or re-created. New vaults use Argon2id with memory=64 MiB, time=3, parallelism=2.
/// </summary>
public sealed class CryptoService
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;
    private const int SaltSize = 16;

    private const int HeaderSize = 4 /* magic */ + NonceSize + TagSize;

    /// <summary>
    /// Hard caps when reading the KDF parameters from <c>.vault.json</c>, so a tampered file cannot
    /// turn into an out-of-memory in Argon2. 1 GiB is far above the default of 64 MiB.
    /// </summary>
    private const int MaxMemoryKb = 1048576;
    private const int MaxIterations = 100;
    private const int MaxParallelism = 64;

    private static readonly byte[] Magic = "CNV1"u8.ToArray();

    private readonly KdfParameters _newVaultParameters;

    public CryptoService(KdfParameters? newVaultParameters = null) =>
        _newVaultParameters = newVaultParameters ?? new KdfParameters("argon2id", 65536, 3, 2, Array.Empty<byte>());

    /// <summary>Creates a vault: new password key, new random vault key.</summary>
    public NewVault CreateVault(string password)
    {
        RequirePassword(password);

        var vaultKey = RandomNumberGenerator.GetBytes(KeySize);
        try
        {
            return new NewVault(Wrap(vaultKey, password), vaultKey);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(vaultKey);
            throw;
        }
    }

    /// <summary>
    /// Recovers the vault key from the vault password. A wrong password shows up as a failing
    /// authentication tag, not as garbage.
    /// </summary>
    public byte[] UnlockVaultKey(VaultConfig config, string password)
    {
        ValidateConfig(config);

        if (password.Length == 0)
        {
            throw new InvalidVaultPasswordException();
        }

        var passwordKey = DeriveKey(password, config.Kdf);
        try
        {
            var vaultKey = new byte[KeySize];
            using var aes = new AesGcm(passwordKey, TagSize);
            try
            {
                aes.Decrypt(
                    config.WrappedKey.Nonce,
                    config.WrappedKey.Ciphertext,
                    config.WrappedKey.Tag,
                    vaultKey,
                    associatedData: null);
            }
            catch (CryptographicException)
            {
                // A half-written output must not survive in the heap, that is the whole point of zeroing it.
                CryptographicOperations.ZeroMemory(vaultKey);
                throw new InvalidVaultPasswordException();
            }

            return vaultKey;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordKey);
        }
    }

    /// <summary>
    /// Re-wraps the vault key under a new password. Fresh KDF salt and fresh nonce — reusing either
    /// would let an attacker reuse the old password-key derivation against the new wrap.
    /// </summary>
    public VaultConfig ChangePassword(VaultConfig config, string oldPassword, string newPassword)
    {
        RequirePassword(newPassword);

        var vaultKey = UnlockVaultKey(config, oldPassword);
        try
        {
            return Wrap(vaultKey, newPassword);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(vaultKey);
        }
    }

    public byte[] Encrypt(byte[] vaultKey, byte[] plaintext)
    {
        var @file = new byte[HeaderSize + plaintext.Length];
        Magic.CopyTo(@file, 0);

        var nonce = @file.AsSpan(Magic.Length, NonceSize);
        var tag = @file.AsSpan(Magic.Length + NonceSize, TagSize);
        var ciphertext = @file.AsSpan(HeaderSize);

        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(vaultKey, TagSize);
        aes.Encrypt(nonce, plaintext, ciphertext, tag, Magic);

        return @file;
    }

    public byte[] Decrypt(byte[] vaultKey, byte[] @file)
    {
        if (@file.Length < HeaderSize || !@file.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new CorruptVaultFileException("The file is not a valid encrypted note.");
        }

        var plaintext = new byte[@file.Length - HeaderSize];

        try
        {
            using var aes = new AesGcm(vaultKey, TagSize);
            aes.Decrypt(
                nonce: @file.AsSpan(Magic.Length, NonceSize),
                ciphertext: @file.AsSpan(HeaderSize),
                tag: @file.AsSpan(Magic.Length + NonceSize, TagSize),
                plaintext: plaintext,
                associatedData: Magic);

            return plaintext;
        }
        catch (CryptographicException exception)
        {
            CryptographicOperations.ZeroMemory(plaintext);
            throw new CorruptVaultFileException(
                "The encrypted note was changed or does not belong to this vault.",
                exception);
        }
    }

    private static void RequirePassword(string password)
    {
        if (string.IsNullOrEmpty(password))
        {
            throw new ArgumentException("A vault needs a master password.", nameof(password));
        }
    }

    private VaultConfig Wrap(byte[] vaultKey, string password)
    {
        var kdf = _newVaultParameters with { Salt = RandomNumberGenerator.GetBytes(SaltSize) };
        var passwordKey = DeriveKey(password, kdf);
        try
        {
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var ciphertext = new byte[KeySize];
            var tag = new byte[TagSize];

            using var aes = new AesGcm(passwordKey, TagSize);
            aes.Encrypt(nonce, vaultKey, ciphertext, tag);

            return new VaultConfig(1, kdf, new WrappedKey(nonce, ciphertext, tag));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordKey);
        }
    }

    private static byte[] DeriveKey(string password, KdfParameters kdf)
    {
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        try
        {
            using var argon2 = new Argon2id(passwordBytes)
            {
                Salt = kdf.Salt,
                MemorySize = kdf.MemoryKb,
                Iterations = kdf.Iterations,
                DegreeOfParallelism = kdf.Parallelism,
            };

            return argon2.GetBytes(KeySize);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }

    private static void ValidateConfig(VaultConfig config)
    {
        if (config.Version != 1)
        {
            throw new CorruptVaultFileException($"Vault version {config.Version} is not supported.");
        }

        var kdf = config.Kdf;
        if (!string.Equals(kdf.Algorithm, "argon2id", StringComparison.Ordinal) ||
            kdf.Salt.Length < SaltSize ||
            kdf.Parallelism is < 1 or > MaxParallelism ||
            kdf.Iterations is < 1 or > MaxIterations ||
            kdf.MemoryKb < 8 * kdf.Parallelism ||
            kdf.MemoryKb > MaxMemoryKb)
        {
            throw new CorruptVaultFileException("The key derivation settings of the vault are not valid.");
        }

        var wrapped = config.WrappedKey;
        if (wrapped.Nonce.Length != NonceSize || wrapped.Ciphertext.Length != KeySize || wrapped.Tag.Length != TagSize)
        {
            throw new CorruptVaultFileException("The wrapped vault key is not valid.");
        }
    }
}
