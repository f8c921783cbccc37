namespace Zaltavik.Core.Logging;

/// <summary>Discards everything. Used when debug logging is off.</summary>
public sealed class NullAppLogger : IAppLogger
{
    /// <summary>
    /// Shared instance, since the logger holds no state.
    /// </summary>
    public static NullAppLogger Instance { get; } = new();

    public void Info(string message)
    {
    }

    public void Warning(string message)
    {
    }

    public void Error(string message, Exception? exception = null)
    {
    }
}
