namespace Zaltavik.Core.Models;

/// <summary>
/// What one card field holds.
///
/// Plain text stays the default and the promise: its value never changes
/// shape, and the file reads the same in anything that can read text.
///
/// The others change how the value is *shown and edited*. Each of them adds
/// one entry in <c>_fields</c> naming its kind (and, for <see cref="Choice"/>,
/// its options).
/// </summary>
public enum FieldType
{
    /// <summary>Whatever is written. The default, and never parsed.</summary>
    Text,
    /// <summary>One of a list the card itself offers.</summary>
    Choice,
    /// <summary>A day, picked from a calendar but stored as an ISO day (yyyy-MM-dd).</summary>
    Date,
    /// <summary>A number. Kept distinct from text so it sorts as a number and opens as one.</summary>
    Number,
    /// <summary>
    /// A value that is hidden by default and is not searched. This does NOT make the note
    /// encrypted: the value is still stored in the file beside everything else, readable by
    /// anything that can read a text file. Hiding a value on screen is not the same as keeping
    /// it from being read. A card whose value needs to stay secret belongs in the Vault.
    /// </summary>
    Secret
}
