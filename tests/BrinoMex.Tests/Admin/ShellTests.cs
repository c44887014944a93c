/*
 * The shell's jobs through the services as AddBrinoMexCore joins them: global search, the
 * notifications list and mark-all-read, the reminder generators, the dashboard cards and the
 * activity log with its filters.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Dashboard;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Notifications;
using BrinoMex.Core.Search;
using BrinoMex.Core.Security;
using BrinoMex.Core.Sessions;
using BrinoMex.Core.Staff;
using BrinoMex.Core.Tasks;
using BrinoMex.Tests.Support;

namespace BrinoMex.Tests.Admin;

/// <summary>
/// Each test here builds its own TestHost, signs in as the administrator and reaches every service
/// through host.Get, so no test depends on another's data.
/// </summary>
public class ShellTests
{
    /// <summary>One of each record a reminder or a card looks for: a power of attorney, a
    /// session tomorrow, an overdue task of the signed-in user, an overdue invoice and a contract
    /// ending soon with an instalment due, around client C-1 and case K-1.</summary>
    private static async Task SeedAsync(TestHost host)
    {
        // Today is read once so every seeded date counts from the same midnight: the session falls
        // tomorrow at 09:00, the task is two days late, and the instalment was due yesterday.
        var today = DateTime.Today;
        // Linking the staff record to the signed-in user's id is what makes the overdue task and
        // the case belong to the administrator; Current must already be set, so SignInAdminAsync
        // has to run before SeedAsync.
        var me = host.Get<IUserSession>().Current!.User.Id;
        var staff = new StaffMember { NameAr = "محامٍ", UserId = me };
        await host.Get<IRepository<StaffMember>>().AddAsync(staff);
        var client = new Client { Number = "C-1", NameAr = "عميل", Mobile = "55512345" };
        await host.Get<IRepository<Client>>().AddAsync(client);
        // It expires in ten days, which the poa-expiry reminder and the clients.poa_expiring card
        // pick up in the later tests.
        await host.Get<IRepository<PowerOfAttorney>>().AddAsync(new PowerOfAttorney { ClientId = client.Id, Number = "P-1", ExpiryDate = today.AddDays(10) });
        // The case takes client.Id and staff.Id as read after their AddAsync calls, so those
        // records must be added first.
        var @case = new Case { Number = "K-1", Subject = "دعوى", ClientId = client.Id, ResponsibleLawyerId = staff.Id };
        await host.Get<IRepository<Case>>().AddAsync(@case);
        // The session is tied to case K-1, and the search test finds it under that number.
        await host.Get<IRepository<CourtSession>>().AddAsync(new CourtSession { CaseId = @case.Id, Date = today.AddDays(1).AddHours(9) });
        await host.Get<IRepository<OfficeTask>>().AddAsync(new OfficeTask { Title = "مذكرة", AssigneeId = staff.Id, DueDate = today.AddDays(-2) });
        // It was issued forty days ago and was due ten days ago, so it counts as overdue for both
        // the invoices-overdue reminder and the invoices.overdue card.
        await host.Get<IRepository<Invoice>>().AddAsync(new Invoice
        {
            State = InvoiceState.Issued, Number = "INV-1", ClientId = client.Id, IssueDate = today.AddDays(-40),
            DueDate = today.AddDays(-10), Lines = [new InvoiceLine { Description = "أتعاب", UnitPrice = 100 }],
        });
        // This one contract feeds two reminders: it ends in ten days (contract-expiring), and its
        // single instalment was due yesterday (installments-due).
        await host.Get<IRepository<Contract>>().AddAsync(new Contract
        {
            Number = "CT-1", Title = "عقد", ClientId = client.Id, StartDate = today.AddMonths(-6), EndDate = today.AddDays(10),
            TotalFees = 500, Installments = [new ContractInstallment { DueDate = today.AddDays(-1), Amount = 500 }],
        });
    }

    [Fact]
    public async Task GlobalSearch_FindsTheKindsTheUserMaySee_NothingUnderTwoCharacters()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        await SeedAsync(host);
        var search = host.Get<IGlobalSearchService>();

        // Searching for lower-case "k-1" still matches "K-1", so matching ignores case. Only the
        // case and its session match, in that order.
        var hits = await search.SearchAsync("k-1");
        Assert.Equal([SearchHitKind.Case, SearchHitKind.Session], hits.Select(h => h.Kind));
        // A case hit's title is its number and its subject joined by " — ".
        Assert.Equal("K-1 — دعوى", hits[0].Title);
        // The client's Arabic name reaches every record tied to that client, and the kinds come
        // back in this fixed order.
        Assert.Equal([SearchHitKind.Client, SearchHitKind.Case, SearchHitKind.Session, SearchHitKind.Contract, SearchHitKind.Invoice],
            (await search.SearchAsync("عميل")).Select(h => h.Kind));
        // The text is trimmed to "k", which is a single character and below the two-character
        // minimum, so no search runs.
        Assert.Empty(await search.SearchAsync(" k "));

        // With the cases module switched off, Case leaves AvailableKinds and the same query
        // returns nothing at all, so the session hit that came through the case goes too.
        await host.Get<IModuleService>().SetEnabledAsync("cases", false);
        Assert.DoesNotContain(SearchHitKind.Case, search.AvailableKinds);
        Assert.Empty(await search.SearchAsync("k-1"));
    }

    [Fact]
    public async Task Notifications_ListedForCurrentUser_AndMarkedRead()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        var notifications = host.Get<INotificationService>();
        var me = host.Get<IUserSession>().Current!.User.Id;
        // A note for the signed-in user, one for a random id, and one with a null recipient, which
        // is meant for everyone.
        await notifications.AddAsync(me, "mine", "body");
        await notifications.AddAsync(Guid.NewGuid(), "other user's", "body");
        await notifications.AddAsync(null, "everyone", "body");

        // The titles are sorted before comparing, so the order the service returns doesn't matter;
        // the other user's note must be missing.
        Assert.Equal(["everyone", "mine"], (await notifications.GetForCurrentUserAsync()).Select(n => n.Title).Order());
        Assert.Equal(2, await notifications.UnreadCountAsync());

        await notifications.MarkAllReadAsync();
        Assert.All(await notifications.GetForCurrentUserAsync(), n => Assert.True(n.IsRead));
        Assert.Equal(0, await notifications.UnreadCountAsync());
        // max: 1 caps the list even though two notifications are visible.
        Assert.Single(await notifications.GetForCurrentUserAsync(max: 1));
    }

    [Fact]
    public async Task ReminderGenerators_AddEachReminderOnce()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        await SeedAsync(host);
        var notifications = host.Get<INotificationService>();

        // Running the generators twice must not duplicate anything: the line after reads each
        // note's DedupKey up to the first colon, and every kind appears exactly once.
        await notifications.RunGeneratorsAsync();
        await notifications.RunGeneratorsAsync();

        // The ! assumes every generated notification carries a DedupKey.
        var keys = (await host.Get<IRepository<Notification>>().GetAllAsync()).Select(n => n.DedupKey!.Split(':')[0]).Order();
        Assert.Equal(["contract-expiring", "installments-due", "invoices-overdue", "poa-expiry", "sessions-tomorrow", "tasks-overdue"], keys);

        // A secretary sees no contracts or invoices, and no case is theirs.
        var secretary = (await host.Get<IUserService>().GetRolesAsync()).Single(r => r.NameEn == "Secretary");
        // The account is created while the administrator is still signed in.
        await host.Get<IUserService>().CreateUserAsync(new User { Username = "secretary", FullName = "S", RoleId = secretary.Id }, "Secret123");
        await host.Get<IAuthenticationService>().LogoutAsync();
        // Signing in as the secretary makes the next generator run, and the list that follows, use
        // that user's permissions.
        await host.Get<IAuthenticationService>().LoginAsync("secretary", "Secret123");
        await notifications.RunGeneratorsAsync();
        // The secretary's list holds only poa-expiry, with none of the other five kinds from
        // either run.
        Assert.Equal(["poa-expiry"], (await notifications.GetForCurrentUserAsync()).Select(n => n.DedupKey!.Split(':')[0]));
    }

    [Fact]
    public async Task Dashboard_ShowsVisibleCards_WithTheirValues()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        await SeedAsync(host);
        var dashboard = host.Get<IDashboardService>();
        var authz = host.Get<IAuthorizationService>();

        var cards = await dashboard.GetVisibleCardsAsync(authz);
        // With every module on and the administrator signed in, exactly 19 cards are visible.
        Assert.Equal(19, cards.Count);
        // All at once, as the dashboard computes them.
        var computed = await Task.WhenAll(cards.Select(c => c.ComputeAsync()));
        // The keys are paired with values by position, which works because Task.WhenAll keeps the
        // input order. ToDictionary would throw if two cards shared a key.
        var values = cards.Select(c => c.Key).Zip(computed, (k, v) => (k, v.Value)).ToDictionary();
        // Each of these cards counts exactly one seeded record and shows it as the string "1". The
        // key is passed as the assertion message, so a failure names the card.
        foreach (var key in new[] { "clients.active", "clients.poa_expiring", "cases.open", "sessions.tomorrow", "tasks.overdue", "contracts.expiring", "contracts.due_installments", "invoices.overdue" })
            Assert.True(values[key] == "1", key);

        // Disabling the clients module hides every card whose ModuleKey is "clients".
        await host.Get<IModuleService>().SetEnabledAsync("clients", false);
        Assert.DoesNotContain(await dashboard.GetVisibleCardsAsync(authz), c => c.ModuleKey == "clients");
    }

    [Fact]
    public async Task AuditLog_FilteredByDatesTextAndUser()
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        var audit = host.Get<IAuditService>();
        var me = host.Get<IUserSession>().Current!.User.Id;
        // LogAsync stamps the entry with the current time and the signed-in user, which is what
        // the today-and-me query below relies on.
        await audit.LogAsync("Create", "Clients", "Needle added");
        // The entry is written straight to the repository so that its Timestamp can be set three
        // days back.
        var old = new AuditEntry { Action = "Create", Area = "Clients", Details = "Needle old", Timestamp = DateTime.Today.AddDays(-3), UserId = me };
        await host.Get<IRepository<AuditEntry>>().AddAsync(old);

        // " needle " matches both entries, so the filter text is trimmed and compared without
        // case.
        Assert.Equal(2, (await audit.QueryAsync(null, null, " needle ", null)).Count);
        // A to-date of today's midnight still includes an entry written later today, so the upper
        // bound covers that whole day.
        Assert.Equal("Needle added", Assert.Single(await audit.QueryAsync(DateTime.Today, DateTime.Today, "needle", me)).Details);
        // An upper bound of yesterday noon drops today's entry and keeps the three-day-old one.
        Assert.Equal("Needle old", Assert.Single(await audit.QueryAsync(null, DateTime.Today.AddDays(-1).AddHours(12), "needle", null)).Details);
        Assert.Empty(await audit.QueryAsync(null, null, "needle", Guid.NewGuid()));
        // The administrator's username used as text finds the Login entry written when signing in,
        // so the text filter looks beyond Details.
        Assert.Contains(await audit.QueryAsync(null, null, TestHost.AdminUser, me), e => e.Action == "Login");
    }
}
