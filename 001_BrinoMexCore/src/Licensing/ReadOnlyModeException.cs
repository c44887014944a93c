/*
 * A parameterless exception with a fixed message, thrown when a write is refused because the
 * application is in read-only mode.
 */
namespace BrinoMex.Core.Licensing;

/// <summary>
/// Raised when a write reaches the storage layer while the application is in read-only mode
/// (an expired trial, or a licence that has lapsed). Read-only mode means a hard save block:
/// every mutation must fail loudly rather than silently lose the user's input or corrupt a
/// collection or an audit entry.
/// </summary>
public sealed class ReadOnlyModeException : Exception
{
    public ReadOnlyModeException()
        : base("AG LEX is read-only: the trial or licence has ended.")
    {
    }
}
