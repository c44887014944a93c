/*
 * The application log: one text file a day in the Logs folder, one line an entry (the exception's
 * full text follows an error). Writes are serialized and never throw; a failed write is dropped.
 */
using BrinoMex.Core.Abstractions;

namespace BrinoMex.Infrastructure.Logging;

/// <inheritdoc cref="IAppLogger"/>
public sealed class FileAppLogger(IAppPaths paths) : IAppLogger
{
    private readonly object _lock = new();

    public void Info(string message) => Write("INFO", message, null);
    public void Warn(string message) => Write("WARN", message, null);
    public void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    private void Write(string level, string message, Exception? ex)
    {
        try
        {
            var now = DateTime.Now;
            var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}"
                       + (ex is null ? "" : ex + Environment.NewLine);
            lock (_lock)
            {
                Directory.CreateDirectory(paths.LogsDirectory);
                File.AppendAllText(Path.Combine(paths.LogsDirectory, $"log-{now:yyyyMMdd}.txt"), line);
            }
        }
        catch (Exception)
        {
            // The log is the last resort for reporting faults; it has nowhere to report its own.
        }
    }
}
