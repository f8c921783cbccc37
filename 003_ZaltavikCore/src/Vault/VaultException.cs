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
