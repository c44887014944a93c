/*
 * Starts the WPF desktop application as a single instance, builds the dependency-injection
 * container, and brings up the shell window. The shared license object is handed to the container
 * and also refreshed by the startup code and by an hourly timer. Startup runs in a fixed order:
 * lock, paths, container, logging, configuration, licence, appearance, shell. Two recurring timers
 * start only after the shell has finished starting. Failures anywhere in startup are logged, shown
 * with the log folder path, and end the process with exit code 1. Restart relaunches the
 * executable with a flag that the single-instance check accepts.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using BrinoMex.App.Services;
using BrinoMex.App.Views;
using BrinoMex.App.ViewModels;
using BrinoMex.App.ViewModels.Modules;
using BrinoMex.App.ViewModels.Settings;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Backup;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Licensing;
using BrinoMex.Core.Modules;
using BrinoMex.Infrastructure;
using BrinoMex.Infrastructure.Licensing;

namespace BrinoMex.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Prevents the application from running two instances at the same time.
    /// A second manual launch shows a notice and closes itself. A relaunch made
    /// by <see cref="Restart"/> carries <c>--restarted</c> and is let through.
    /// </summary>
    private static Mutex? _singleInstance;

    private ServiceProvider? _services;
    private IAppLogger? _logger;

    /// <summary>
    /// Casts the running Application to App, so it only works inside this process after OnStartup
    /// has built the container; before that it returns null despite the null-forgiving operator.
    /// </summary>
    public static IServiceProvider Services => ((App)Current)._services!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // ------------------------------------------------------------
        // Single-instance guard.
        // ------------------------------------------------------------
        _singleInstance = new Mutex(true, @"Local\BRINOMEX.SingleInstance", out var firstInstance);
        // firstInstance is true only when this call created the named mutex; a relaunch from
        // Restart usually starts while the old process still holds it, so the flag lets it
        // through.
        if (!firstInstance && !e.Args.Contains("--restarted"))
        {
            MessageBox.Show(
                "AG LEX is already running.\nبرنامج AG LEX يعمل بالفعل.",
                Core.Branding.ProductInfo.Name,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // Returning here skips all service setup, so OnExit finds null services and a null
            // logger, and its null-conditional calls do nothing.
            Shutdown();
            return;
        }

        var paths = new AppPaths();
        // Creates the data folders before the container is built, so services that touch storage
        // can rely on them existing.
        paths.EnsureCreated();

        var license = new LicenseService();

        _services = ConfigureServices(paths, license);
        _logger = _services.GetRequiredService<IAppLogger>();
        _logger.Info($"{Core.Branding.ProductInfo.Name} {Core.Branding.ProductInfo.Version} starting. Data: {paths.Root}");

        // ------------------------------------------------------------
        // Exceptions. Every handler here records to the log.
        // ------------------------------------------------------------
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            _logger?.Error("Unhandled exception", args.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _logger?.Error("Unobserved task exception", args.Exception);
            args.SetObserved();
        };

        try
        {
            var localization = _services.GetRequiredService<LocalizationService>();
            localization.Apply("ar", 14);

            // Startup data normalization is a system write and has to go through
            // the same gate as a button handler.
            using (SystemWriteScope.Enter())
            {
                await _services.GetRequiredService<IConfigurationService>().InitializeAsync();
            }

            // Refresh the licence state from the audit evidence before the shell is shown.
            var evidence = await ReadEvidenceAsync();
            // Startup evidence comes from the audit log, which is read after configuration
            // initialization so the data it depends on has been normalized first.
            var state = license.Refresh(evidence);
            _logger.Info($"Licence: {state.Status}, can write: {state.CanWrite}");

            // Effective language and font size.
            var appearance = _services.GetRequiredService<IAppearanceService>().Current;
            localization.Apply(appearance.Language, appearance.FontSize);
            // Branding is refreshed after localization is applied, so its text comes from the
            // effective language rather than the Arabic default.
            _services.GetRequiredService<BrandingViewModel>().Refresh();

            var main = _services.GetRequiredService<ShellViewModel>();

            var shell = new ShellWindow { DataContext = main };
            // Assigned before Show so Application.MainWindow already refers to the shell while the
            // window opens.
            MainWindow = shell;
            shell.Show();

            // Applied once more after the window is shown.
            localization.Apply(appearance.Language, appearance.FontSize);

            // Timers are started only after StartAsync succeeds; if it throws, no timers run and
            // the catch shuts down with code 1.
            await main.StartAsync();

            StartAutoBackupTimer();
            StartLicenseTimer(license);
        }
        catch (Exception ex)
        {
            _logger.Error("Startup failed", ex);
            // The log directory is added to the message so the user can find the log entry written
            // just above.
            MessageBox.Show("AG LEX could not start.\nتعذر تشغيل AG LEX.\n\n" + ex.Message + "\n\n" + paths.LogsDirectory,
                Core.Branding.ProductInfo.Name, MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    private static ServiceProvider ConfigureServices(IAppPaths paths, LicenseService license)
    {
        var services = new ServiceCollection();
        // The same LicenseService instance is passed to the core registrations and registered on
        // its own, so every consumer resolves the object that startup and the hourly timer
        // refresh.
        services.AddBrinoMexCore(paths, license);
        services.AddSingleton(license);

        // Modules.
        foreach (var id in new[]
        {
            "dashboard", "audit", "backup",
            "staff", "clients", "courts", "cases", "sessions", "calendar",
            "tasks", "documents", "templates", "contracts",
            "invoices", "payments", "expenses", "reports",
        })
        {
            // Each id adds a separate ModuleImplementation singleton; the container returns all of
            // them together when IEnumerable<ModuleImplementation> is requested.
            services.AddSingleton(new ModuleImplementation(id));
        }

        services.AddSingleton<LocalizationService>();
        // The factory forwards ITextProvider to the existing LocalizationService singleton, so
        // both names share one language state instead of creating a second instance.
        services.AddSingleton<ITextProvider>(sp => sp.GetRequiredService<LocalizationService>());
        services.AddSingleton<IDialogService, DialogService>();

        // Shell.
        services.AddSingleton<UiContext>();
        services.AddSingleton<BrandingViewModel>();
        services.AddSingleton<LanguageSwitcher>();
        services.AddSingleton<PageFactory>();
        services.AddSingleton<ShellViewModel>();

        services.AddSingleton<IPrintService, PrintService>();
        services.AddSingleton<ExportHelper>();
        services.AddSingleton<AttachmentLauncher>();
        services.AddSingleton<AppNavigator>();

        // Data panels and editors are transient: every open is a fresh view-model.
        services.AddTransient<CaseDisplay>();
        services.AddTransient<SessionEditorViewModel>();
        services.AddTransient<OutcomeEditorViewModel>();
        services.AddTransient<TaskEditorViewModel>();
        services.AddTransient<LinkedWorkViewModel>();
        services.AddTransient<FinanceSummaryViewModel>();

        // Pages and dialogs.
        services.AddTransient<SetupViewModel>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<ChangePasswordViewModel>();
        services.AddTransient<MainViewModel>();
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<AuditLogViewModel>();
        services.AddTransient<BackupViewModel>();

        // Settings.
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<OfficeProfileViewModel>();
        services.AddTransient<AppearanceViewModel>();
        services.AddTransient<ModulesSettingsViewModel>();
        services.AddTransient<SidebarSettingsViewModel>();
        services.AddTransient<DashboardSettingsViewModel>();
        services.AddTransient<CustomFieldsViewModel>();
        services.AddTransient<UsersAndRolesViewModel>();
        services.AddTransient<NumberingViewModel>();
        services.AddTransient<TaxSettingsViewModel>();
        services.AddTransient<LicenseViewModel>();

        // CRUD pages.
        services.AddTransient<StaffPageViewModel>();
        services.AddTransient<ClientsPageViewModel>();
        services.AddTransient<CourtsViewModel>();
        services.AddTransient<CasesPageViewModel>();
        services.AddTransient<SessionsPageViewModel>();
        services.AddTransient<CalendarViewModel>();
        services.AddTransient<TasksPageViewModel>();
        services.AddTransient<DocumentsPageViewModel>();
        services.AddTransient<TemplatesPageViewModel>();
        services.AddTransient<ContractsPageViewModel>();
        services.AddTransient<InvoicesPageViewModel>();
        services.AddTransient<PaymentsPageViewModel>();
        services.AddTransient<ExpensesPageViewModel>();
        services.AddTransient<ReportsViewModel>();

        return services.BuildServiceProvider();
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // GetService rather than GetRequiredService, and the null fallbacks below, let this
        // handler still show the raw message if it fires before the container exists.
        var text = _services?.GetService<ITextProvider>();

        // A write rejected in read-only mode is expected, not a fault: it is shown
        // to the user without being logged.
        if (e.Exception is ReadOnlyModeException)
        {
            var message = text?.Get("License_ReadOnlyError") ?? e.Exception.Message;
            MessageBox.Show(message, Core.Branding.ProductInfo.Name, MessageBoxButton.OK, MessageBoxImage.Information);
            // Marking the exception handled keeps the dispatcher running, so a rejected write
            // leaves the app open.
            e.Handled = true;
            return;
        }

        _logger?.Error("UI exception", e.Exception);

        var detail = text?.Format("Err_Unexpected", e.Exception.Message) ?? e.Exception.Message;
        MessageBox.Show(detail, Core.Branding.ProductInfo.Name, MessageBoxButton.OK, MessageBoxImage.Error);
        // Handled here too: after logging and showing the error, the app continues rather than
        // closing.
        e.Handled = true;
    }

    // ============================================================
    // Automatic backup. Best-effort: failures are logged and never
    // take the app down.
    // ============================================================
    private void StartAutoBackupTimer()
    {
        var backup = _services!.GetRequiredService<IBackupService>();
        // Both timers tick on the dispatcher thread, and each await returns there, so this
        // captured flag is read and written only on that thread. It stops a tick from starting a
        // second backup while an earlier one is still awaiting.
        var running = false;

        async Task RunAsync()
        {
            if (running)
            {
                return;
            }

            running = true;
            try
            {
                // Whether a backup is actually due is decided inside the service; this method only
                // calls it at intervals.
                await backup.RunAutoBackupIfDueAsync();
            }
            catch (Exception ex)
            {
                _logger?.Error("Automatic backup check failed", ex);
            }
            finally
            {
                // Reset in finally so a failed run does not block all later checks.
                running = false;
            }
        }

        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        // The first regular tick comes 30 minutes after start; the one-minute timer below covers
        // the gap before that.
        timer.Tick += async (_, _) => await RunAsync();
        timer.Start();

        // Once shortly after startup as well, so a backup that fell due while
        // the app sat closed runs soon after launch.
        var first = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        first.Tick += async (_, _) =>
        {
            // Stopped before awaiting, so it cannot tick again while the run is in progress and
            // fires only once.
            first.Stop();
            await RunAsync();
        };
        first.Start();
    }


    /// <summary>
    /// Licence inputs taken from the program's own data: the dates of the
    /// earliest and latest audit entries, or none when the audit log is empty.
    /// </summary>
    private async Task<DataEvidence> ReadEvidenceAsync()
    {
        // All audit entries are loaded, then reduced to their earliest and latest timestamps.
        // DateOnly.FromDateTime drops the time of day, so entries at 09:00 and 18:00 on the same
        // day yield the same date for both bounds.
        var entries = await _services!.GetRequiredService<IRepository<BrinoMex.Core.Audit.AuditEntry>>().GetAllAsync();
        if (entries.Count == 0)
        {
            return new DataEvidence(null, null);
        }

        return new DataEvidence(
            DateOnly.FromDateTime(entries.Min(x => x.Timestamp)),
            DateOnly.FromDateTime(entries.Max(x => x.Timestamp)));
    }

    private void StartLicenseTimer(LicenseService license)
    {
        // Re-check the licence each hour while the app runs.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        timer.Tick += (_, _) =>
        {
            try
            {
                // The hourly check passes null evidence, unlike startup, which passes the
                // audit-log dates.
                license.Refresh(null);
            }
            catch (Exception ex)
            {
                // Caught here because an exception from a tick would otherwise reach
                // OnDispatcherUnhandledException and show an error dialog every hour.
                _logger?.Error("Licence check failed", ex);
            }
        };
        timer.Start();
    }

    /// <summary>Relaunches the application and closes this one.</summary>
    public static void Restart()
    {
        var exe = Environment.ProcessPath;
        // ProcessPath can be null; the app then only shuts down and is not relaunched.
        if (exe is not null)
        {
            // UseShellExecute false starts the executable directly, with the flag that lets it
            // past the single-instance check.
            Process.Start(new ProcessStartInfo(exe, "--restarted") { UseShellExecute = false });
        }

        System.Windows.Application.Current.Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _logger?.Info("Exit");
        // Disposing the provider disposes the disposable services it created before the mutex is
        // released. Releasing the mutex frees its name, so the next launch is treated as the first
        // instance.
        _services?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
