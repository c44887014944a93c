/*
 * Lowercase string keys that name each module, of the kind IModuleService and
 * IAuthorizationService.Can take as moduleKey.
 */
namespace BrinoMex.Core.Modules;

/// <summary>Klíče modulů.</summary>
public static class ModuleKeys
{
    public const string Dashboard = "dashboard";
    public const string Clients = "clients";
    public const string Cases = "cases";
    public const string Courts = "courts";
    public const string Sessions = "sessions";
    public const string Calendar = "calendar";
    public const string Documents = "documents";
    public const string Contracts = "contracts";
    public const string Tasks = "tasks";
    public const string Invoices = "invoices";
    public const string Payments = "payments";
    public const string Expenses = "expenses";
    public const string Staff = "staff";
    public const string Templates = "templates";
    public const string Reports = "reports";
    /// <summary>
    /// The constant is named AuditLog but its value is "audit", so any key that is stored or
    /// compared uses the short form.
    /// </summary>
    public const string AuditLog = "audit";
    public const string Backup = "backup";
}
