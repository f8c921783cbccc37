namespace Zaltavik.Core.Settings;

public interface ISettingsService
{
    /// <summary>
    /// The settings last loaded or saved through this service; fresh defaults before either.
    /// </summary>
    AppSettings Current { get; }

    /// <summary>
    /// Reads the stored application settings.
    /// </summary>
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}
