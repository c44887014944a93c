/*
 * Maps a route key to the view model of its page by resolving it from the dependency-injection
 * container. Whether each call returns a new or a shared instance depends on how each type was
 * registered, not on this class.
 */
using Microsoft.Extensions.DependencyInjection;
using BrinoMex.App.ViewModels.Modules;
using BrinoMex.App.ViewModels.Settings;

namespace BrinoMex.App.ViewModels;

/// <summary>
/// Resolves a page key into its ViewModel via DI.
/// </summary>
public sealed class PageFactory
{
    private readonly IServiceProvider _services;

    /// <summary>Route keys for the settings & license pages.</summary>
    public const string SettingsKey = "settings";
    /// <summary>
    /// The switch below uses these constants, so callers that navigate with them always match a
    /// case.
    /// </summary>
    public const string LicenseKey = "license";

    public PageFactory(IServiceProvider services) => _services = services;

    /// <summary>
    /// An unknown key returns null rather than throwing. A known key whose view model type is not
    /// registered makes GetRequiredService throw.
    /// </summary>
    public IPageViewModel? Create(string key) => key switch
    {
        "dashboard" => _services.GetRequiredService<DashboardViewModel>(),
        "audit"     => _services.GetRequiredService<AuditLogViewModel>(),
        "backup"    => _services.GetRequiredService<BackupViewModel>(),

        // Core modules
        "staff"    => _services.GetRequiredService<StaffPageViewModel>(),
        "clients"  => _services.GetRequiredService<ClientsPageViewModel>(),
        "courts"   => _services.GetRequiredService<CourtsViewModel>(),
        "cases"    => _services.GetRequiredService<CasesPageViewModel>(),
        "sessions" => _services.GetRequiredService<SessionsPageViewModel>(),

        // Agenda & workflow
        "calendar"  => _services.GetRequiredService<CalendarViewModel>(),
        "tasks"     => _services.GetRequiredService<TasksPageViewModel>(),
        "documents" => _services.GetRequiredService<DocumentsPageViewModel>(),
        "templates" => _services.GetRequiredService<TemplatesPageViewModel>(),

        // Billing & finance
        "contracts" => _services.GetRequiredService<ContractsPageViewModel>(),
        "invoices"  => _services.GetRequiredService<InvoicesPageViewModel>(),
        "payments"  => _services.GetRequiredService<PaymentsPageViewModel>(),
        "expenses"  => _services.GetRequiredService<ExpensesPageViewModel>(),

        // Reports
        "reports" => _services.GetRequiredService<ReportsViewModel>(),

        SettingsKey => _services.GetRequiredService<SettingsViewModel>(),
        LicenseKey  => _services.GetRequiredService<LicenseViewModel>(),

        _ => null,
    };
}
