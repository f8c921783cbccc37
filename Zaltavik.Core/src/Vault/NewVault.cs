using System.Security.Cryptography;
using Konscious.Security.Cryptography;
using Zaltavik.Core.Models;

namespace Zaltavik.Core.Vault;

/// <summary>The vault config plus its key, as it is right after <see cref="CryptoService.CreateVault"/>.</summary>
public sealed record NewVault(VaultConfig Config, byte[] VaultKey);
