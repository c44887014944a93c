/*
 * Hosts the case module by swapping between list, detail and form view models, each created
 * through dependency injection with this host passed in so it can navigate back through it.
 * CaseDisplay fills its lookup maps, client names and staff names in LoadAsync; after that, its
 * lookup methods turn ids into text in the current language. CaseRow pairs a Case with those
 * resolved strings for one list row, and OpenFilterOption holds one choice for the filter
 * dropdown.
 */
using BrinoMex.App.ViewModels;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Staff;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoMex.App.ViewModels.Modules;

public sealed partial class CasesPageViewModel(UiContext ui, IServiceProvider services) : ModuleHostViewModel(ui)
{
    // Sub-view models (list, detail, form) are built with the service
    // provider so they receive this host for navigation.

    public override string Title => T("Nav_Cases");

    /// <summary>
    /// Opening the module always starts on the case list.
    /// </summary>
    public override Task LoadAsync() => ShowListAsync();

    public Task ShowListAsync() => ShowAsync(ActivatorUtilities.CreateInstance<CaseListViewModel>(services, this));
    public Task ShowDetailAsync(Guid id) => ShowAsync(ActivatorUtilities.CreateInstance<CaseDetailViewModel>(services, this, id));
    /// <summary>
    /// A null case id or client id is passed to the form as Guid.Empty.
    /// </summary>
    public Task ShowFormAsync(Guid? id, Guid? clientId = null)
        => ShowAsync(ActivatorUtilities.CreateInstance<CaseFormViewModel>(services, this, id ?? Guid.Empty, clientId ?? Guid.Empty));
}

/// <summary>Resolves case lookup ids to display names (AR/EN) with caching.</summary>
public sealed class CaseDisplay(
    ILookupService lookups,
    IClientService clients,
    IStaffService staff,
    Services.LocalizationService localization)
{
    /// <summary>
    /// Empty until LoadAsync runs; maps staff id to name from the default options list.
    /// </summary>
    private Dictionary<Guid, string> _staff = [];
    public bool Arabic => localization.IsArabic;

    public IReadOnlyDictionary<Guid, LookupItem> Types { get; private set; } = new Dictionary<Guid, LookupItem>();
    public IReadOnlyDictionary<Guid, LookupItem> Statuses { get; private set; } = new Dictionary<Guid, LookupItem>();
    public IReadOnlyDictionary<Guid, LookupItem> Roles { get; private set; } = new Dictionary<Guid, LookupItem>();
    public IReadOnlyDictionary<Guid, LookupItem> Degrees { get; private set; } = new Dictionary<Guid, LookupItem>();
    public IReadOnlyDictionary<Guid, LookupItem> Courts { get; private set; } = new Dictionary<Guid, LookupItem>();
    public IReadOnlyDictionary<Guid, LookupItem> Circuits { get; private set; } = new Dictionary<Guid, LookupItem>();
    public IReadOnlyDictionary<Guid, string> ClientNames { get; private set; } = new Dictionary<Guid, string>();

    /// <summary>
    /// Each map is fetched one after another and replaced whole, so call this before Name or
    /// StaffNameAsync or they return empty strings.
    /// </summary>
    public async Task LoadAsync()
    {
        Types     = await GetAsync("CaseTypes");
        Statuses  = await GetAsync("CaseStatuses");
        Roles     = await GetAsync("PartyRoles");
        Degrees   = await GetAsync("LitigationDegrees");
        Courts    = await GetAsync("Courts");
        Circuits  = await GetAsync("Circuits");
        ClientNames = await clients.GetNamesAsync();
        var options = await staff.GetOptionsAsync();
        _staff = options.ToDictionary(s => s.Id, s => s.Name);
    }

    /// <summary>
    /// Returns an empty string when the id is null or not in the map.
    /// </summary>
    public string Name(IReadOnlyDictionary<Guid, LookupItem> map, Guid? id)
        => id is { } g && map.TryGetValue(g, out var li) ? li.DisplayName(Arabic) : "";

    /// <summary>
    /// A miss queries the staff service with this id, but the result is not stored in _staff, so
    /// each miss queries again.
    /// </summary>
    public async Task<string> StaffNameAsync(Guid? id)
    {
        if (id is not { } g) return "";
        if (_staff.TryGetValue(g, out var n)) return n;
        // Not in the cached options; fetch them including this id.
        var match = (await staff.GetOptionsAsync(g)).FirstOrDefault(o => o.Id == g);
        return match?.Name ?? "";
    }

    /// <summary>
    /// With court "A" and circuit "B" this gives "A / B"; an unresolved part is dropped, giving
    /// just "A".
    /// </summary>
    public string CourtText(CaseStage s)
        => s is null ? "" : string.Join(" / ", new[] { Name(Courts, s.CourtId), Name(Circuits, s.CircuitId) }.Where(x => x.Length > 0));

    /// <summary>
    /// ToDictionary throws if the service returns two items with the same id.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, LookupItem>> GetAsync(string key)
        => (await lookups.GetItemsAsync(key, true)).ToDictionary(i => i.Id);
}

public sealed record CaseRow(
    Case Case, string ClientName, string TypeName, string StatusName,
    string StatusColor, string LawyerName, string CourtText)
{
    public string Number => Case.Number;
    public string Subject => Case.Subject;
    public string? AutomatedNumber => Case.CurrentStage?.AutomatedNumber;
    /// <summary>
    /// In this custom format "/" is replaced by the current culture's date separator.
    /// </summary>
    public string OpenDate => Case.OpenDate.ToString("dd/MM/yyyy");
    public bool IsArchived => Case.IsArchived;
}

/// <summary>Open/closed filter choice for the case-list dropdown.</summary>
public sealed record OpenFilterOption(bool? Open, string Name)
{
    /// <summary>
    /// The dropdown shows this text for the option.
    /// </summary>
    public override string ToString() => Name;
}
