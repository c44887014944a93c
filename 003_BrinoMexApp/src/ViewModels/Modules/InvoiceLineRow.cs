using BrinoMex.Core.Common;
using BrinoMex.Core.Finance;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>A display row for an invoice line.</summary>
/// <param name="Description">What is billed.</param>
/// <param name="Quantity">Quantity as display text.</param>
/// <param name="UnitPrice">Unit price as display text.</param>
/// <param name="Amount">Resulting amount as display text.</param>
/// <param name="Taxable">Whether tax applies to this row.</param>
public sealed record InvoiceLineRow(string Description, string Quantity, string UnitPrice, string Amount, bool Taxable);
