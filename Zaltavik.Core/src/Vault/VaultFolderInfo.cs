namespace Zaltavik.Core.Vault;

/// <summary>A folder inside the vault as the overview lists it.</summary>
public sealed record VaultFolderInfo(string Path, int NoteCount);
