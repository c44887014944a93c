/*
 * Defines an expense record whose fields carry AuditField attributes giving a label key and, for
 * some, a lookup list or reference kind. It also defines a query object of optional filters and a
 * record pairing an expense with a case that may be null.
 */
using BrinoMex.Core.Cases;
using BrinoMex.Core.Common;
using BrinoMex.Core.Files;
using System.Text.Json.Serialization;

namespace BrinoMex.Core.Finance;

[Collection("Expenses")]
public class Expense : BusinessRecord
{
    /// <summary>
    /// Date defaults to DateTime.Today, the local date at midnight when the object is created, so
    /// an unset expense never holds DateTime.MinValue.
    /// </summary>
    [AuditField("Field_ExpenseDate")]
    public DateTime Date { get; set; } = DateTime.Today;

    [AuditField("Field_ExpenseCategory", LookupList = "ExpenseCategories")]
    public Guid? CategoryId { get; set; }

    [AuditField("Field_Amount")]   public decimal Amount { get; set; }

    [AuditField("Field_Case", Reference = "case")]
    public Guid? CaseId { get; set; }
    [AuditField("Field_Client", Reference = "client")]
    public Guid? ClientId { get; set; }

    [AuditField("Field_Description")]
    public string? Description { get; set; }
    [AuditField("Field_PaymentMethod", LookupList = "PaymentMethods")]
    public Guid? MethodId { get; set; }
    [AuditField("Field_PaidBy", Reference = "staff")]
    public Guid? PaidById { get; set; }
    [AuditField("Field_Billable")]
    public bool Billable { get; set; }
    /// <summary>
    /// ReceiptFile and InvoiceId have no AuditField attribute, unlike the properties above.
    /// </summary>
    public StoredFile? ReceiptFile { get; set; }
    public Guid? InvoiceId { get; set; }
    [JsonIgnore] public bool IsBilled => InvoiceId is not null;
}

public sealed class ExpenseQuery
{
    public string? Search { get; set; }
    public Guid?   CategoryId { get; set; }
    public Guid?   CaseId { get; set; }
    public Guid?   ClientId { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    /// <summary>
    /// Both flags default to false on a new query.
    /// </summary>
    public bool     UnbilledOnly { get; set; }
    public bool     IncludeArchived { get; set; }
}

/// <summary>
/// Case is nullable because an expense's CaseId is optional.
/// </summary>
public sealed record ExpenseEntry(Expense Expense, Case? Case);
