/*
 * Tracks a nesting depth per logical call flow. Enter increments it and returns a handle whose
 * Dispose decrements it once, and IsActive is true while the depth is above zero, so nested scopes
 * stack and the scope stays open until the outermost handle is disposed.
 */
namespace BrinoMex.Core.Licensing;

/// <summary>
/// Lets the licensing system legitimately write through a store that is otherwise write-blocked
/// in read-only mode.
///
/// <para>
/// The licence activation, the trial clock and its offline backup all have to continue
/// functioning <i>after</i> the trial has expired — that is precisely the moment read-only
/// mode begins — yet they are stored through the same settings store that the read-only guard
/// protects. Without an explicit escape hatch, the store could not distinguish "the system
/// recording licensing state" from "the user editing a case", and either read-only mode would
/// break the very activation that ends it, or the guard would be bypassable from UI code.
/// </para>
///
/// <para>
/// The scope uses <see cref="AsyncLocal{T}"/> rather than a process-wide static so that it is
/// confined to one logical flow of control. A blanket "allow writes" switch would be visible to
/// every thread, meaning a background task started while a licensing save was in progress could
/// silently inherit write access; the contract here is that exactly the awaited call chain that
/// entered the scope gets through the guard, and nothing else does.
/// </para>
/// </summary>
public static class SystemWriteScope
{
    private static readonly AsyncLocal<int> Depth = new();

    /// <summary>True while a licensing-scoped write is permitted to proceed.</summary>
    public static bool IsActive => Depth.Value > 0;

    public static IDisposable Enter()
    {
        // AsyncLocal changes made inside an awaited async method do not flow back to its caller.
        // Enter therefore has to be called, typically through using, in the same method that
        // performs the write.
        Depth.Value++;
        return new Exit();
    }

    private sealed class Exit : IDisposable
    {
        private bool _done;

        public void Dispose()
        {
            // For example, disposing the same handle twice lowers the depth only once.
            if (_done)
            {
                return; // double-dispose must not unbalance the depth counter
            }
            _done = true;
            Depth.Value--;
        }
    }
}
