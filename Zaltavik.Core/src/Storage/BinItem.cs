namespace Zaltavik.Core.Storage;

/// <summary>A trashed document, as Recently Deleted lists it.</summary>
public sealed record BinItem(string BinId, string Title, string Location, DateTime? DeletedAt, string FilePath)
{
    /// <summary>The project this item was deleted from — the first segment of <see cref="Location"/>.</summary>
    public string Project => Location.Split('/')[0];
}
