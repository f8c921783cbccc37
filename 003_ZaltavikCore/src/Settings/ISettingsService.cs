namespace Zaltavik.Core.Settings;

public interface ISettingsService
{
    /// <summary>
    /// Reads the stored application settings.
    /// </summary>
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}
