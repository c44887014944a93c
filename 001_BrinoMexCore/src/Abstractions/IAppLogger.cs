/*
 * Three-level application logging contract; only errors carry an optional exception.
 */
namespace BrinoMex.Core.Abstractions;

public interface IAppLogger
{
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? ex = null);
}
