/*
 * Holds one invoice line as editable text, raises Changed when the quantity, the unit price or the
 * tax flag changes so the owner can recompute, and turns the text into an InvoiceLine through
 * TryBuild. Description edits do not raise Changed.
 */
using System.Globalization;
using BrinoMex.Core.Finance;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>A mutable, string-backed editor row for one invoice line.</summary>
public sealed partial class InvoiceLineEdit : ObservableObject
{
    /// <summary>The line's stable id (preserved across edits).</summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private string _quantity = "1";
    [ObservableProperty] private string _unitPrice = "";
    [ObservableProperty] private bool _taxable;

    /// <summary>The unbilled expense this line bills, when it mirrors one.</summary>
    public Guid? ExpenseId { get; init; }

    [ObservableProperty] private string _amountText = "";

    /// <summary>Whether this line mirrors a billable expense.</summary>
    public bool IsExpense => ExpenseId is not null;

    /// <summary>Whether the price may be edited: expense-mirror lines are locked.</summary>
    public bool PriceEditable => !IsExpense;

    /// <summary>Raised when the amount or tax changes so the document can recompute.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// These generated hooks pass no new value with Changed, so listeners read the row's current
    /// properties.
    /// </summary>
    partial void OnQuantityChanged(string value) => Changed?.Invoke(this, EventArgs.Empty);
    partial void OnUnitPriceChanged(string value) => Changed?.Invoke(this, EventArgs.Empty);
    partial void OnTaxableChanged(bool value) => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Builds the immutable line, or <c>false</c> when the quantity or the
    /// unit price does not parse.
    /// </summary>
    public bool TryBuild(out InvoiceLine line)
    {
        // The line is created before parsing, so on a false result the caller still gets its id,
        // description, expense id and tax flag.
        line = new InvoiceLine { Id = Id, Description = Description, ExpenseId = ExpenseId, Taxable = Taxable };
        // Only digits and one decimal point parse under the invariant culture: "2.5" gives 2.5,
        // while "2,5", "-1" or "1,000" fail.
        if (!decimal.TryParse(Quantity?.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var qty))
            return false;
        if (!Money.TryParse(UnitPrice, out var price))
            return false;
        line.Quantity = qty;
        line.UnitPrice = price;
        return true;
    }
}
