/*
 * Shared set-up for the records tests: a started host signed in as the administrator, lookup ids
 * by their default code, small records created through the services, a user signed in with a
 * role of chosen permissions, and temporary files for the attachment store.
 */
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Security;
using BrinoMex.Core.Staff;
using BrinoMex.Tests.Support;

namespace BrinoMex.Tests.Records;

internal static class RecordsSeed
{
    /// <summary>A host on a fresh data root, initialised and signed in as the administrator.</summary>
    public static async Task<TestHost> StartAsync()
    {
        var host = new TestHost();
        await host.SignInAdminAsync();
        return host;
    }

    /// <summary>The id of a seeded lookup item, found by its default code.</summary>
    public static async Task<Guid> LookupAsync(this TestHost h, string list, string code)
        => (await h.Get<ILookupService>().GetItemsAsync(list, true)).First(i => i.Code == code).Id;

    public static T Ok<T>(OperationResult<T> r)
    {
        Assert.True(r.Success, r.ErrorText);
        return r.Value!;
    }

    /// <summary>Asserts a failed result that names every given text key.</summary>
    public static void Fails(OperationResult r, params string[] keys)
    {
        Assert.False(r.Success);
        foreach (var key in keys)
            Assert.Contains(r.Errors, e => e.Contains(key));
    }

    public static async Task<Client> ClientAsync(this TestHost h, string name = "موكل")
        => Ok(await h.Get<IClientService>().CreateAsync(new Client { NameAr = name, Mobile = "55512345" }));

    public static async Task<StaffMember> StaffAsync(this TestHost h, string name, Guid? userId = null)
        => Ok(await h.Get<IStaffService>().CreateAsync(new StaffMember { NameAr = name, UserId = userId }));

    /// <summary>An open case ("new" status, civil type) for the client.</summary>
    public static async Task<Case> CaseAsync(this TestHost h, Guid clientId, Guid? lawyerId = null, params Guid[] team)
        => Ok(await h.Get<ICaseService>().CreateAsync(new Case
        {
            Subject = "مطالبة", ClientId = clientId, ResponsibleLawyerId = lawyerId, TeamIds = [.. team],
            TypeId = await h.LookupAsync("CaseTypes", "civil"), StatusId = await h.LookupAsync("CaseStatuses", "new"),
        }));

    /// <summary>Saves a role with the given permissions and creates a user in it.</summary>
    public static async Task<User> UserAsync(this TestHost h, string username, params string[] permissions)
    {
        var users = h.Get<IUserService>();
        var role = Ok(await users.SaveRoleAsync(new Role { NameAr = "دور " + username, Permissions = [.. permissions] }));
        return Ok(await users.CreateUserAsync(new User { Username = username, FullName = username, RoleId = role.Id }, Password));
    }

    /// <summary>Signs the given user in through the authentication service in place of whoever is signed in.</summary>
    public static async Task SignInAsAsync(this TestHost h, string username)
    {
        var auth = h.Get<IAuthenticationService>();
        await auth.LogoutAsync();
        Ok(await auth.LoginAsync(username, Password));
    }

    private const string Password = "Passw0rd!";

    /// <summary>A small file in a fresh folder beside the data root, removed with the host.</summary>
    public static string TempFile(this TestHost h, string name, string content)
    {
        var path = Path.Combine(Path.GetDirectoryName(h.Paths.Root)!, "incoming", Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }
}
