/*
 * Dashboard card showing how many open cases the current user may see, with a subtitle counting
 * those opened this month. It takes the access filter first, so the figures match what the user
 * can view, then reuses OpenCases for the open test.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Dashboard;

namespace BrinoMex.Core.Cases;

public sealed class OpenCasesCard : IDashboardCardProvider
{
    private readonly IRepository<Case> _cases;
    private readonly ILookupService _lookups;
    private readonly ICaseAccessPolicy _access;
    private readonly ITextProvider _text;

    public OpenCasesCard(IRepository<Case> cases, ILookupService lookups,
        ICaseAccessPolicy access, ITextProvider text)
    { _cases = cases; _lookups = lookups; _access = access; _text = text; }

    public string Key => "cases.open";
    public string TitleAr => "القضايا المفتوحة";
    public string TitleEn => "Open Cases";
    public string Icon => "\uE8B7";
    public string ModuleKey => "cases";
    /// <summary>
    /// No permission is needed to show the card, because the access filter already limits its
    /// figures.
    /// </summary>
    public string? RequiredPermission => null;

    public async Task<DashboardCardValue> ComputeAsync(CancellationToken ct = default)
    {
        var filter = await _access.GetFilterAsync();
        var open = await OpenCases.ListAsync(_cases, _lookups, filter);
        // The month start is midnight on the first day of the current local month. Cases whose
        // OpenDate is on or after it count as new, including dates later than today.
        var monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var thisMonth = open.Count(c => c.OpenDate >= monthStart);
        return new DashboardCardValue(open.Count.ToString(),
            _text.Format("Card_NewThisMonth", thisMonth));
    }
}
