namespace Zaltavik.Core.Models;

/// <summary>وضعیت یک سند.</summary>
public enum DocumentStatus
{
    Draft,

    Working,

    Done,

    /// <summary>
    /// Out and Obsolete feed the cleanup categories OutClosed and Obsolete.
    /// </summary>
    Out,

    Obsolete
}
