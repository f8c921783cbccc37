/*
 * Appends timestamped lines to one file under a lock, checking before each append whether the file
 * has reached the size limit and, if so, moving it to a ".1" sibling; I/O and access errors are
 * swallowed so callers never see a logging failure.
 */
namespace Zaltavik.Core.Logging;

/// <summary>
/// Appends timestamped lines to a single log file, moving it aside to
/// <c>.1</c> once it reaches the size limit.
/// </summary>
public sealed class FileAppLogger : IAppLogger
{
    /// <summary>
    /// 512 * 1024 = 524288 bytes.
    /// </summary>
    public const long DefaultMaxBytes = 512 * 1024;

    private readonly string _filePath;
    private readonly long _maxBytes;
    private readonly TimeProvider _timeProvider;
    private readonly object _lock = new();

    public FileAppLogger(string filePath, long maxBytes = DefaultMaxBytes, TimeProvider? timeProvider = null)
    {
        _filePath = filePath;
        _maxBytes = maxBytes;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public void Info(string message) => Write("INFO", message);

    public void Warning(string message) => Write("WARN", message);

    public void Error(string message, Exception? exception = null)
    {
        // Writes the caller's message, the exception's type name and its stack trace, but not the
        // exception's own Message.
        var text = exception is null ? message : $"{message} ({exception.GetType().FullName}){Environment.NewLine}{exception.StackTrace}";
        Write("ERROR", text);
    }

    private void Write(string level, string text)
    {
        var timestamp = _timeProvider.GetLocalNow().ToString("yyyy-MM-dd HH:mm:ss.fff");

        var line = $"{timestamp} [{level}] {text}{Environment.NewLine}";

        lock (_lock)
        {
            try
            {
                var directory = Path.GetDirectoryName(_filePath);
                // Runs on every write, so a log folder removed while running is recreated.
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                // Checked before appending, so the file can pass the limit by one line; overwrite
                // keeps only one older generation.
                RotateIfNeeded();
                File.AppendAllText(_filePath, line, System.Text.Encoding.UTF8);

            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Logging must never break the app itself.
            }
        }
    }

    private void RotateIfNeeded()
    {
        var info = new FileInfo(_filePath);
        if (info.Exists && info.Length >= _maxBytes)
            File.Move(_filePath, _filePath + ".1", overwrite: true);
    }
}
