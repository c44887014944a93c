/*
 * The program's container over a temporary data root, as App.xaml.cs builds it for Core:
 * AddBrinoMexCore, the module list and a text provider that returns keys. Tests resolve services
 * from it, initialize configuration and sign in the first-run administrator. Unless a test hands
 * in its own gate, the stores sit behind a real LicenseService on a licence file beside the root,
 * refreshed with fresh-data evidence, so every test starts in the trial.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Licensing;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Security;
using BrinoMex.Infrastructure;
using BrinoMex.Infrastructure.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoMex.Tests.Support;

/// <summary>A container over a temporary data root, deleted on dispose.</summary>
public sealed class TestHost : IDisposable
{
    public const string AdminUser = "admin";
    public const string AdminPassword = "Admin1234";

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "brinomex-tests", Guid.NewGuid().ToString("N"));

    public TestHost(ILicenseGate? gate = null)
    {
        Paths = new AppPaths(Path.Combine(_folder, "root"));
        Paths.EnsureCreated();
        License = new LicenseService(Path.Combine(_folder, "license.txt"));
        License.Refresh(new DataEvidence(null, null));
        var services = new ServiceCollection();
        services.AddBrinoMexCore(Paths, gate ?? License);
        // As App.xaml.cs registers them.
        foreach (var id in new[]
        {
            "dashboard", "audit", "backup",
            "staff", "clients", "courts", "cases", "sessions", "calendar",
            "tasks", "documents", "templates", "contracts",
            "invoices", "payments", "expenses", "reports",
        })
            services.AddSingleton(new ModuleImplementation(id));
        services.AddSingleton<ITextProvider, KeyText>();
        Provider = services.BuildServiceProvider();
    }

    public AppPaths Paths { get; }

    /// <summary>The licence the stores sit behind when the test gave no gate of its own.</summary>
    public LicenseService License { get; }

    public ServiceProvider Provider { get; }

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    public Task InitializeAsync() => Get<IConfigurationService>().InitializeAsync();

    /// <summary>Initializes, creates the first-run administrator and signs it in.</summary>
    public async Task SignInAdminAsync()
    {
        await InitializeAsync();
        var auth = Get<IAuthenticationService>();
        var setup = await auth.CreateInitialAdministratorAsync(AdminUser, "Administrator", AdminPassword);
        Assert.True(setup.Success, setup.ErrorText);
        var login = await auth.LoginAsync(AdminUser, AdminPassword);
        Assert.True(login.Success, login.ErrorText);
    }

    public void Dispose()
    {
        Provider.Dispose();
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }

    /// <summary>Texts as their keys; Format appends the arguments.</summary>
    private sealed class KeyText : ITextProvider
    {
        public string Get(string key) => key;
        public string Format(string key, params object[] args) => string.Join(" ", [key, .. args]);
        public bool IsArabic => false;
    }
}
