/*
 * Wraps expense entries as display rows: BuildAsync resolves category, client and payer names once
 * from lookup tables, while dates, amounts and status flags are read live from the wrapped
 * expense.
 */
using System;
using System.Linq;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Finance;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>An expense formatted for display, with its lookup names resolved.</summary>
public sealed class ExpenseRow
{
    public string CategoryName { get; init; } = "";
    public string ClientName { get; init; } = "";
    public string PaidByName { get; init; } = "";
    public required ExpenseEntry Entry { get; init; }
    public Expense Expense => Entry.Expense;

    public string DateText => Expense.Date.ToString("dd/MM/yyyy");
    public string AmountText => Money.Format(Expense.Amount);
    public string CaseNumber => Entry.Case?.Number ?? "";
    public string Description => Expense.Description;
    public bool Billable => Expense.Billable;
    public bool IsBilled => Expense.IsBilled;
    public bool IsArchived => Expense.IsArchived;
    public bool HasReceipt => Expense.ReceiptFile != null;
    /// <summary>
    /// Either the billed or the archived flag alone makes the row read-only.
    /// </summary>
    public bool CanEdit => !IsBilled && !IsArchived;

    /// <summary>
    /// Empty parts are dropped before joining, so a row with only a category and client shows
    /// "Category · Client" without stray separators.
    /// </summary>
    public string DetailText =>
        string.Join(" · ", new[] {CategoryName, CaseNumber, ClientName, PaidByName}
            .Where(x => x.Length > 0));

    public static async Task<List<ExpenseRow>> BuildAsync(
        IEnumerable<ExpenseEntry> entries, ILookupService lookups,
        BrinoMex.Core.Staff.IStaffService staff,
        IReadOnlyDictionary<Guid, string> clientNames, bool arabic)
    {
        // Both lookups are loaded once into Id-keyed dictionaries so each entry resolves without
        // further calls; duplicate Ids would make ToDictionary throw.
        var categories = (await lookups.GetItemsAsync("ExpenseCategories", true)).ToDictionary(i => i.Id);
        var names = (await staff.GetOptionsAsync()).ToDictionary(s => s.Id, s => s.Name);
        // A null or unknown id yields an empty name rather than failing.
        return entries.Select(e => new ExpenseRow
        {
            Entry = e,
            CategoryName = e.Expense.CategoryId != null && categories.TryGetValue(e.Expense.CategoryId.Value, out var c)
                ? c.DisplayName(arabic) : "",
            ClientName = e.Expense.ClientId is { } cid ? clientNames.GetValueOrDefault(cid, "") : "",
            PaidByName = e.Expense.PaidById is { } pid ? names.GetValueOrDefault(pid, "") : "",
        }).ToList();
    }
}
