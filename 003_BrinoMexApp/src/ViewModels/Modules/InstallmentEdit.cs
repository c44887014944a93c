/*
 * Holds one editable installment as observable properties, and raises Changed only when Amount
 * changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
namespace BrinoMex.App.ViewModels.Modules;

public sealed partial class InstallmentEdit : ObservableObject
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public bool IsLocked { get; init; }
    /// <summary>
    /// IsLocked is init-only, so this never changes after construction.
    /// </summary>
    public bool Editable => !IsLocked;

    [ObservableProperty] private DateTime? _dueDate = DateTime.Today;
    [ObservableProperty] private string _amount = "";

    public event EventHandler? Changed;
    /// <summary>
    /// The generated setter calls this only when the new text differs, so assigning the same amount
    /// raises nothing.
    /// </summary>
    partial void OnAmountChanged(string value) => Changed?.Invoke(this, EventArgs.Empty);
}
