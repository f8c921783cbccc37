/*
 * Logging at three levels; only Error takes an exception, and it is optional.
 */
namespace Zaltavik.Core.Logging;

public interface IAppLogger
{
    void Info(string message);
    void Warning(string message);
    void Error(string message, Exception? exception = null);
}
