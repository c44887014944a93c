/*
 * Exception type for storage failures, carrying an optional inner cause.
 */
using System.Text.Json;

namespace BrinoMex.Core.Abstractions;

public sealed class StorageException : Exception
{
    public StorageException(string message, Exception? inner = null) : base(message, inner)
    { }
}
