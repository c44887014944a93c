/*
 * Service result whose success depends only on its error list, with a typed variant that also
 * carries a value.
 */
namespace BrinoMex.Core.Common;

/// <summary>
/// Standard result returned by services.
/// Avoids passing raw exceptions into the UI.
/// </summary>
public class OperationResult
{
    /// <summary>
    /// Derived, not stored. Calling Fail with no messages therefore yields a result whose Success
    /// is true.
    /// </summary>
    public bool Success => Errors.Count == 0;
    public List<string> Errors { get; } = [];

    /// <summary>
    /// Errors joined one per line for display. It is empty when the result succeeded.
    /// </summary>
    public string ErrorText => string.Join(Environment.NewLine, Errors);

    public static OperationResult Ok() => new();

    public static OperationResult Fail(params string[] errors)
    {
        var r = new OperationResult();
        r.Errors.AddRange(errors);
        return r;
    }
}

/// <summary>
/// Typed result carrying extra data in addition to success/errors.
/// </summary>
public sealed class OperationResult<T> : OperationResult
{
    public T? Value { get; private init; }

    public static OperationResult<T> Ok(T value) => new() { Value = value };

    /// <summary>
    /// Hides the base Fail, so calls on the typed class return OperationResult&lt;T&gt;.
    /// </summary>
    public static new OperationResult<T> Fail(params string[] errors)
    {
        var r = new OperationResult<T>();
        r.Errors.AddRange(errors);
        return r;
    }

    /// <summary>
    /// Copies only the errors from the other result. Value stays at its default.
    /// </summary>
    public static OperationResult<T> From(OperationResult other)
    {
        var r = new OperationResult<T>();
        r.Errors.AddRange(other.Errors);
        return r;
    }
}
