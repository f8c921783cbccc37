using Zaltavik.Core.Models;

namespace Zaltavik.Core.Settings;

/// <summary>
/// The current user as a note author: the local profile's name, email and id, as seen at
/// save time.
/// </summary>
public sealed class CurrentUser : INoteAuthor
{
    private volatile string _name = string.Empty;
    private volatile string _email = string.Empty;
    /// <summary>
    /// Not volatile, unlike the strings, since Guid is a struct; readers on other threads may
    /// briefly see an older id.
    /// </summary>
    private Guid _id = Guid.Empty;

    public string Name => _name;
    public bool HasName => _name.Length > 0;
    public string Email => _email;
    public Guid Id => _id;

    /// <summary>Raised when the account's name, email, or id changes.</summary>
    public event EventHandler? Changed;

    public void Apply(UserProfile? profile)
    {
        var name = profile?.Name?.Trim() ?? string.Empty;
        var email = profile?.Email?.Trim() ?? string.Empty;
        var id = profile?.Id ?? Guid.Empty;
        // No event when the trimmed values are unchanged, so re-applying the same profile is
        // silent.
        if (name == _name && email == _email && id == _id)
        {
            return;
        }

        _name = name;
        _email = email;
        _id = id;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
