using System.Text;
using Zaltavik.Core.Models;
using Zaltavik.Core.Storage;

namespace Zaltavik.Core.Vault;

/// <summary>
/// The plaintext form of a vault note: the normal note file format as UTF-8 bytes, which the vault
/// encrypts as a whole.
/// </summary>
public sealed class VaultNoteSerializer
{
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    private readonly NoteSerializer _serializer = new();

    public byte[] Serialize(Note note) => Utf8NoBom.GetBytes(_serializer.Serialize(note));

    /// <summary>
    /// Parses a decrypted note; <paramref name="fileNameWithoutExt"/> becomes the fallback title. A bad header
    /// is reported as a damaged vault file, the error the vault's readers handle.
    /// </summary>
    public Note Parse(byte[] document, string fileNameWithoutExt)
    {
        try
        {
            var note = _serializer.Parse(Utf8NoBom.GetString(document), fileNameWithoutExt);
            note.IsVault = true;
            return note;
        }
        catch (NoteFormatException exception)
        {
            throw new CorruptVaultFileException(exception.Message, exception);
        }
    }
}
