/*
 * Carries the old and new password for a change request.
 */
namespace Zaltavik.App.Views;

public sealed record PasswordChange(string OldPassword, string NewPassword);
