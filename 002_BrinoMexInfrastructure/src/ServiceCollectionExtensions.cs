/*
 * Joins Core and Infrastructure in one container: the storage, platform and backup
 * implementations, every Core service as a singleton, and the multi-registered providers (dashboard
 * cards, archive rules, lookup usage, audit reference resolvers, notification generators). The App
 * adds the licence service, the module list and its text provider itself.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Backup;
using BrinoMex.Core.Calendar;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Courts;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Dashboard;
using BrinoMex.Core.Export;
using BrinoMex.Core.Documents;
using BrinoMex.Core.Files;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Licensing;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Notifications;
using BrinoMex.Core.Numbering;
using BrinoMex.Core.Office;
using BrinoMex.Core.Reports;
using BrinoMex.Core.Search;
using BrinoMex.Core.Security;
using BrinoMex.Core.Sessions;
using BrinoMex.Core.Staff;
using BrinoMex.Core.Tasks;
using BrinoMex.Core.Templates;
using BrinoMex.Infrastructure.Backup;
using BrinoMex.Infrastructure.Logging;
using BrinoMex.Infrastructure.Reporting;
using BrinoMex.Infrastructure.Security;
using BrinoMex.Infrastructure.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoMex.Infrastructure;

public static class ServiceCollectionExtensions
{
    /// <summary>Registers everything Core needs, over the data root in <paramref name="paths"/>,
    /// with every store write guarded by <paramref name="license"/>.</summary>
    public static IServiceCollection AddBrinoMexCore(this IServiceCollection services, IAppPaths paths, ILicenseGate license)
    {
        // Infrastructure.
        services.AddSingleton(paths);
        services.AddSingleton(license);
        services.AddSingleton<JsonFileStore>();
        services.AddSingleton(typeof(IRepository<>), typeof(JsonRepository<>));
        services.AddSingleton<ISettingsStore, JsonSettingsStore>();
        services.AddSingleton<ILookupStore, JsonLookupStore>();
        services.AddSingleton<IAttachmentStore, FileAttachmentStore>();
        services.AddSingleton<IAppLogger, FileAppLogger>();
        services.AddSingleton<IPasswordHasher, Pbkdf2PasswordHasher>();
        services.AddSingleton<ISecretProtector>(new AesSecretProtector(AesSecretProtector.DefaultKeyFile(paths.Root)));
        services.AddSingleton<IBackupService, ZipBackupService>();
        services.AddSingleton<ITemplateRenderer, WordTemplateRenderer>();
        services.AddSingleton<ITabularExporter, TabularExporter>();

        // Security, audit and notifications.
        services.AddSingleton<IUserSession, UserSession>();
        services.AddSingleton<IAuthorizationService, AuthorizationService>();
        services.AddSingleton<ISensitiveDataPolicy, SensitiveDataPolicy>();
        services.AddSingleton<IAuthenticationService, AuthenticationService>();
        services.AddSingleton<IUserService, UserService>();
        services.AddSingleton<IAuditService, AuditService>();
        services.AddSingleton<AuditChangeDescriber>();
        services.AddSingleton<INotificationService, NotificationService>();

        // Configuration.
        services.AddSingleton<IModuleService, ModuleService>();
        services.AddSingleton<ILookupService, LookupService>();
        services.AddSingleton<IAppearanceService, AppearanceService>();
        services.AddSingleton<ITaxService, TaxService>();
        services.AddSingleton<ICustomFieldService, CustomFieldService>();
        services.AddSingleton<INumberingService, NumberingService>();
        services.AddSingleton<IOfficeProfileService, OfficeProfileService>();
        services.AddSingleton<IDashboardService, DashboardService>();
        services.AddSingleton<IConfigurationService, ConfigurationService>();

        // Records.
        services.AddSingleton<IStaffService, StaffService>();
        services.AddSingleton<IClientService, ClientService>();
        services.AddSingleton<ICaseAccessPolicy, CaseAccessPolicy>();
        services.AddSingleton<ICaseService, CaseService>();
        services.AddSingleton<ICourtDirectoryService, CourtDirectoryService>();
        services.AddSingleton<ISessionService, SessionService>();
        services.AddSingleton<ITaskService, TaskService>();
        services.AddSingleton<ICalendarService, CalendarService>();
        services.AddSingleton<IDocumentService, DocumentService>();
        services.AddSingleton<ITemplateService, TemplateService>();

        // Finance, reports and search.
        services.AddSingleton<FinanceLedger>();
        services.AddSingleton<IInvoiceService, InvoiceService>();
        services.AddSingleton<IPaymentService, PaymentService>();
        services.AddSingleton<IContractService, ContractService>();
        services.AddSingleton<IExpenseService, ExpenseService>();
        services.AddSingleton<IReportService, ReportService>();
        services.AddSingleton<IGlobalSearchService, GlobalSearchService>();

        // Dashboard cards, in their default order.
        services.AddSingleton<IDashboardCardProvider, ActiveStaffCard>();
        services.AddSingleton<IDashboardCardProvider, ActiveClientsCard>();
        services.AddSingleton<IDashboardCardProvider, ExpiringPoasCard>();
        services.AddSingleton<IDashboardCardProvider, OpenCasesCard>();
        services.AddSingleton<IDashboardCardProvider, TodaySessionsCard>();
        services.AddSingleton<IDashboardCardProvider, TomorrowSessionsCard>();
        services.AddSingleton<IDashboardCardProvider, UnrecordedSessionsCard>();
        services.AddSingleton<IDashboardCardProvider, CasesWithoutSessionCard>();
        services.AddSingleton<IDashboardCardProvider, OverdueTasksCard>();
        services.AddSingleton<IDashboardCardProvider, MyTasksTodayCard>();
        services.AddSingleton<IDashboardCardProvider, ExpiringContractsCard>();
        services.AddSingleton<IDashboardCardProvider, DueInstallmentsCard>();
        services.AddSingleton<IDashboardCardProvider, UnpaidInvoicesCard>();
        services.AddSingleton<IDashboardCardProvider, OverdueInvoicesCard>();
        services.AddSingleton<IDashboardCardProvider, MonthCollectionsCard>();
        services.AddSingleton<IDashboardCardProvider, MonthExpensesCard>();
        services.AddSingleton<IDashboardCardProvider, ActiveUsersCard>();
        services.AddSingleton<IDashboardCardProvider, TodayActivityCard>();
        services.AddSingleton<IDashboardCardProvider, LastBackupCard>();

        // Archive rules.
        services.AddSingleton<IArchiveRule<Client>, ClientFinanceRule>();
        services.AddSingleton<IArchiveRule<Client>, ClientOpenCasesRule>();
        services.AddSingleton<IArchiveRule<Case>, CaseUnpaidInvoicesRule>();
        services.AddSingleton<IArchiveRule<Case>, CaseUpcomingSessionsRule>();
        services.AddSingleton<IArchiveRule<Case>, CaseOpenTasksRule>();
        services.AddSingleton<IArchiveRule<StaffMember>, StaffOpenCasesRule>();
        services.AddSingleton<IArchiveRule<StaffMember>, StaffOpenTasksRule>();

        // Lookup usage, audit references and notification generators.
        services.AddSingleton<ILookupUsageProvider, StaffLookupUsage>();
        services.AddSingleton<ILookupUsageProvider, ClientLookupUsage>();
        services.AddSingleton<ILookupUsageProvider, CaseLookupUsage>();
        services.AddSingleton<ILookupUsageProvider, SessionLookupUsage>();
        services.AddSingleton<ILookupUsageProvider, TaskLookupUsage>();
        services.AddSingleton<ILookupUsageProvider, DocumentLookupUsage>();
        services.AddSingleton<ILookupUsageProvider, TemplateLookupUsage>();
        services.AddSingleton<ILookupUsageProvider, FinanceLookupUsage>();
        services.AddSingleton<IAuditReferenceResolver, CaseReferenceResolver>();
        services.AddSingleton<IAuditReferenceResolver, ClientReferenceResolver>();
        services.AddSingleton<IAuditReferenceResolver, StaffReferenceResolver>();
        services.AddSingleton<INotificationGenerator, PoaExpiryNotifications>();
        services.AddSingleton<INotificationGenerator, OverdueInvoicesNotifications>();
        services.AddSingleton<INotificationGenerator, DueInstallmentsNotifications>();
        services.AddSingleton<INotificationGenerator, ExpiringContractsNotifications>();
        services.AddSingleton<INotificationGenerator, TomorrowSessionsNotifications>();
        services.AddSingleton<INotificationGenerator, OverdueTasksNotifications>();
        return services;
    }
}
