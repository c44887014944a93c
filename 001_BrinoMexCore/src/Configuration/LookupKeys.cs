/*
 * Keys naming each lookup list. They are passed as listKey to ILookupService and ILookupStore and
 * appear as LookupList on audited fields. Each value equals its field name; changing one would
 * stop finding data saved under the old key. LitigationDegrees, CourtTypes and Courts form the
 * court tree.
 */
namespace BrinoMex.Core.Configuration;

public static class LookupKeys
{
    public const string LitigationDegrees = "LitigationDegrees";
    public const string CourtTypes = "CourtTypes";
    public const string Courts = "Courts";
    public const string Circuits = "Circuits";
    public const string CaseTypes = "CaseTypes";
    public const string CaseStatuses = "CaseStatuses";
    public const string SessionTypes = "SessionTypes";
    public const string DocumentTypes = "DocumentTypes";
    public const string ContractTypes = "ContractTypes";
    public const string TaskTypes = "TaskTypes";
    public const string TaskPriorities = "TaskPriorities";
    public const string TaskStatuses = "TaskStatuses";
    public const string ExpenseCategories = "ExpenseCategories";
    public const string InvoiceCategories = "InvoiceCategories";
    public const string PaymentMethods = "PaymentMethods";
    public const string PartyRoles = "PartyRoles";
    public const string JobTitles = "JobTitles";
    public const string PoaTypes = "PoaTypes";
}
