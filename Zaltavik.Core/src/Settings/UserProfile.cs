using System;

namespace Zaltavik.Core.Settings;

/// <summary>
/// The basic details Zaltavik knows about the user.
/// </summary>
public sealed class UserProfile
{
    public Guid Id { get; set; } = Guid.Empty;
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;

    /// <summary>Generates an identifier when the profile does not have one.</summary>
    public void EnsureId()
    {
        // An empty Guid is the marker for "no id yet", so an id once assigned is never replaced.
        if (Id == Guid.Empty)
            Id = Guid.NewGuid();
    }

    /// <summary>Whether the email is empty or a single plain address containing an @.</summary>
    public static bool IsValidEmail(string? email)
    {
        // An empty or whitespace-only address counts as valid because the email is optional.
        var value = email?.Trim() ?? string.Empty;
        if (value.Length == 0)
            return true;
        if (!System.Net.Mail.MailAddress.TryCreate(value, out var address))
            return false;
        return address.Address == value && value.Contains('@');
    }
}
