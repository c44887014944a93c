/*
 * Declares a single sealed positional record with no further logic.
 */
namespace BrinoMex.App.ViewModels.Modules
{
    /// <summary>
    /// Equality compares Amount and Date as text, so "10.0" and "10.00" differ.
    /// </summary>
    public sealed record AllocationRow(Guid ReceiptId, string Number, string Date, string Amount);
}
