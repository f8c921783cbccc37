using System.Text.Json;

namespace Zaltavik.Core.Vault;

/// <summary>The content of <c>.vault.json</c>: format version, key derivation settings and the wrapped vault key.</summary>
public sealed record VaultConfig(int Version, KdfParameters Kdf, WrappedKey WrappedKey)
{
    /// <summary>
    /// Byte arrays are written as base64. Missing or null members fail the read, so a damaged file
    /// never reaches the crypto code half-filled.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    /// <summary>Reads the config; a file that is not valid config JSON raises <see cref="CorruptVaultFileException"/>.</summary>
    public static VaultConfig FromJson(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<VaultConfig>(json, JsonOptions)
                   ?? throw new CorruptVaultFileException("The vault config is empty.");
        }
        catch (JsonException exception)
        {
            throw new CorruptVaultFileException("The vault config is damaged.", exception);
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);
}

/// <summary>Argon2id settings that turn the master password into the password key.</summary>
public sealed record KdfParameters(string Algorithm, int MemoryKb, int Iterations, int Parallelism, byte[] Salt);

/// <summary>The vault key encrypted with AES-GCM under the password key.</summary>
public sealed record WrappedKey(byte[] Nonce, byte[] Ciphertext, byte[] Tag);
