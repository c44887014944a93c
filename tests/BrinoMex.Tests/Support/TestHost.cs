/*
 * The program's container over a temporary data root, as App.xaml.cs builds it for Core:
 * AddBrinoMexCore, the module list and a text provider that returns keys. Tests resolve services
 * from it, initialize configuration and sign in the first-run administrator.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Licensing;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Security;
using BrinoMex.Infrastructure;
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
        var services = new ServiceCollection();
        services.AddBrinoMexCore(Paths, gate ?? new WritableGate());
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

    // Until the licence lands: replaced by a real LicenseService in trial state.
    private sealed class WritableGate : ILicenseGate
    {
        public bool CanWrite => true;
    }
}
