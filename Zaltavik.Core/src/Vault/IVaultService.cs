/*
 * Vault lifecycle behind one password: set up, unlock, lock and change password, with IsSetUp,
 * IsUnlocked and a StateChanged event, plus synchronous Encrypt and Decrypt over byte arrays.
 */
namespace Zaltavik.Core.Vault;

public interface IVaultService
{
    bool IsUnlocked { get; }
    bool IsSetUp { get; }
    event EventHandler? StateChanged;

    Task SetUpAsync(string password, CancellationToken cancellationToken = default);
    Task UnlockAsync(string password, CancellationToken cancellationToken = default);
    void Lock();
    Task ChangePasswordAsync(string oldPassword, string newPassword, CancellationToken cancellationToken = default);

    byte[] Encrypt(byte[] plaintext);
    byte[] Decrypt(byte[] encryptedFile);
}
