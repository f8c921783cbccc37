namespace Zaltavik.Core.Vault;

/// <summary>The vault is not set up yet (<c>.vault.json</c> does not exist).</summary>
public sealed class VaultNotSetUpException : InvalidOperationException
{
    /// <summary>
    /// Raised when unlocking or changing the password before the vault config file exists.
    /// </summary>
    public VaultNotSetUpException() : base("The vault has not been set up yet.") { }
}

/// <summary>The vault is locked and no key is available.</summary>
public sealed class VaultLockedException : InvalidOperationException
{
    /// <summary>
    /// Raised by any encrypt or decrypt attempt while no key is held.
    /// </summary>
    public VaultLockedException() : base("The vault is locked.") { }
}

/// <summary>A vault file (the config or an encrypted note) is damaged or does not belong to this vault.</summary>
public sealed class CorruptVaultFileException : Exception
{
    /// <summary>
    /// Raised when a file cannot be read as what it claims to be.
    /// </summary>
    public CorruptVaultFileException(string message) : base(message) { }

    /// <summary>
    /// Raised with the underlying parse or decryption failure attached.
    /// </summary>
    public CorruptVaultFileException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>The master password does not open the vault.</summary>
public sealed class InvalidVaultPasswordException : Exception
{
    /// <summary>
    /// Raised when the wrapped vault key fails its authentication check.
    /// </summary>
    public InvalidVaultPasswordException() : base("The vault password is wrong.") { }
}
