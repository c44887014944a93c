/*
 * The licence behind the stores: the trial on fresh data, the read-only states that the audit
 * dates bring (trial ended, clock set back) with sign-in and sign-out still working, and activation
 * refusing every text, since the seller's signature can't be verified here.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Branding;
using BrinoMex.Core.Licensing;
using BrinoMex.Core.Security;
using BrinoMex.Core.Tasks;
using BrinoMex.Infrastructure.Licensing;
using BrinoMex.Tests.Support;

namespace BrinoMex.Tests.Infrastructure;

public class LicenseTests
{
    /// <summary>
    /// Taken from local time. Evidence dates below are offsets from it, matching the license's own
    /// notion of today.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Now);

    [Fact]
    public void FreshData_IsTrial_WritableFor30Days()
    {
        using var host = new TestHost();
        var state = host.License.Current;
        // A fresh host has no license and no data history, so it starts a 30-day writable trial.
        Assert.Equal((LicenseStatus.Trial, true, 30, null), (state.Status, state.CanWrite, state.DaysLeft, state.License));

        // Evidence whose earliest date is 29 days back leaves the last of the 30 trial days.
        var lastDay = host.License.Refresh(new DataEvidence(Today.AddDays(-29), Today));
        Assert.Equal((LicenseStatus.Trial, true, 1), (lastDay.Status, lastDay.CanWrite, lastDay.DaysLeft));
    }

    [Theory]
    [InlineData(-30, 0, LicenseStatus.TrialEnded)]
    [InlineData(-1, 1, LicenseStatus.ClockBack)]
    public async Task ReadOnlyStates_RefuseWrites_ButSignInAndOutWork(int first, int last, LicenseStatus status)
    {
        using var host = new TestHost();
        await host.SignInAdminAsync();
        // Counts Changed events so the test can check that moving into a read-only state raises
        // exactly one.
        var changed = 0;
        host.License.Changed += (_, _) => changed++;

        var state = host.License.Refresh(new DataEvidence(Today.AddDays(first), Today.AddDays(last)));
        Assert.Equal((status, false, 1), (state.Status, state.CanWrite, changed));
        // A Refresh without new evidence must yield an equal state, so the read-only status
        // persists.
        Assert.Equal(state, host.License.Refresh());

        // Writes through any repository are refused while read-only. Logging out and back in must
        // still work.
        await Assert.ThrowsAsync<ReadOnlyModeException>(() =>
            host.Get<IRepository<OfficeTask>>().AddAsync(new OfficeTask { Title = "File the appeal" }));
        var auth = host.Get<IAuthenticationService>();
        await auth.LogoutAsync();
        Assert.Null(host.Get<IUserSession>().Current);
        Assert.True((await auth.LoginAsync(TestHost.AdminUser, TestHost.AdminPassword)).Success);
    }

    [Fact]
    public void Activation_RefusesEmpty_OtherProduct_AndUnsigned_StateUnchanged()
    {
        using var host = new TestHost();
        var license = host.License;
        var before = license.Current;
        var text = $"Product: {ProductInfo.Name}\nId: L-1\nHolder: Office\nMachine: {license.ThisMachine}\n" +
                   $"Starts: 2020-01-01\nEnds: lifetime\nSignature: {Convert.ToBase64String(new byte[64])}\n";

        // Whitespace-only text is reported as Empty. The same text with another product name is
        // reported as OtherProduct before any signature check.
        Assert.Equal(ActivateError.Empty, license.Activate(" \n").Error);
        Assert.Equal(ActivateError.OtherProduct, license.Activate(text.Replace(ProductInfo.Name, "Other")).Error);
        // Text that names this product and this machine is still refused as Invalid, with no state
        // returned. Current stays equal to what it was before.
        var forged = license.Activate(text);
        Assert.Equal((false, ActivateError.Invalid, null), (forged.Success, forged.Error, forged.State));
        Assert.Equal(before, license.Refresh());

        // The same text put in place of the licence file by hand reads as tampered.
        var file = Path.Combine(host.Paths.Root, "..", "forged.txt");
        File.WriteAllText(file, text);
        // Loading that same text as an installed license file yields Tampered, read-only, with
        // KeyProblem.Invalid.
        var tampered = new LicenseService(file).Current;
        Assert.Equal((LicenseStatus.Tampered, false, KeyProblem.Invalid), (tampered.Status, tampered.CanWrite, tampered.KeyProblem));
    }
}
