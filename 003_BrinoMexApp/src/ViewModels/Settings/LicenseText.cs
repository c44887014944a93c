/*
 * Turns a LicenseState into the licence screens' wording using the ITextProvider passed in, so
 * these methods hold no state. Summary picks one line per status and reads the holder or end date
 * through the null-forgiving operator, so a state with those statuses must carry a licence; any
 * unlisted status gets the tampered text. NeedsBanner is true for every status except Valid and
 * Lifetime, so Trial, Expiring and Grace also show the banner. OpenWhatsApp offers a way to reach
 * the seller.
 */
using System.Diagnostics;
using BrinoMex.Core.Abstractions;
using BrinoMex.Infrastructure.Licensing;

namespace BrinoMex.App.ViewModels.Settings;

/// <summary>
/// The licence screens' wording, outside the view models: the figure dictionaries and the
/// messages become plain strings here, so that reading them back is an ordinary method call.
/// </summary>
public static class LicenseText
{
    /// <summary>
    /// DateOnly.MaxValue prints as a dash instead of a date.
    /// </summary>
    static string Day(DateOnly d) => d == DateOnly.MaxValue ? "—" : d.ToString("dd/MM/yyyy");

    /// <summary>The one general line: what stands.</summary>
    public static string Summary(ITextProvider text, LicenseState s) => s.Status switch
    {
        LicenseStatus.Trial => text.Format("License_Trial", s.DaysLeft),
        LicenseStatus.TrialEnded => text.Get("License_TrialEnded"),
        LicenseStatus.Valid => text.Format("License_Valid", s.License!.Holder, Day(s.License.EndsOn)),
        LicenseStatus.Expiring => text.Format("License_Expiring", Day(s.License!.EndsOn), s.DaysLeft),
        LicenseStatus.Lifetime => text.Format("License_Lifetime", s.License!.Holder),
        LicenseStatus.Grace => text.Format("License_Grace", Day(s.License!.EndsOn), s.DaysLeft),
        LicenseStatus.Expired => text.Format("License_Expired", Day(s.License!.EndsOn)),
        LicenseStatus.ClockBack => text.Get("License_ClockBack"),
        _ => text.Get("License_Tampered"),
    };

    /// <summary>
    /// Returns null when there is no problem or the problem is not listed, so the caller can hide
    /// the line.
    /// </summary>
    public static string? KeyProblem(ITextProvider text, LicenseState s) => s.KeyProblem switch
    {
        Infrastructure.Licensing.KeyProblem.Invalid => text.Get("License_KeyInvalid"),
        Infrastructure.Licensing.KeyProblem.WrongMachine => text.Get("License_KeyWrongMachine"),
        Infrastructure.Licensing.KeyProblem.NotStarted => text.Get("License_KeyNotStarted"),
        _ => null,
    };

    /// <summary>Should the yellow banner show?</summary>
    public static bool NeedsBanner(LicenseState s) =>
        s.Status is not (LicenseStatus.Valid or LicenseStatus.Lifetime);

    public const string WhatsAppUrl = "https://wa.me/96500000000";

    public static void OpenWhatsApp()
    {
        try
        {
            // UseShellExecute lets the system open the link with whatever handler is registered
            // for it.
            Process.Start(new ProcessStartInfo(WhatsAppUrl) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // No browser/handler (or it was denied): put the number on the clipboard instead so the
            // user can still reach the seller.
            System.Windows.Clipboard.SetText("+965 0000 0000");
        }
    }
}
