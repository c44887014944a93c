/*
 * Backs the clients grid. It queries the client service with the current search text, type filter
 * and archived flag, then rebuilds the rows and the count from the result. Add and open actions
 * are handed to the host page. A change to any of the three filters re-runs the query, and export
 * writes the rows currently shown.
 */
using System.Collections.ObjectModel;
using BrinoMex.App.Services;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>A row in the clients grid.</summary>
public sealed record ClientRow(Guid Id, string Number, string Name, string TypeName, string Identifier,
                               string? Mobile, string? Email, bool IsArchived);

/// <summary>An entry in the client-type filter.</summary>
public sealed record TypeFilterOption(ClientType? Type, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// Client search with type filter and optional archived rows,
/// then drills through to a detail view.
/// </summary>
public sealed partial class ClientListViewModel : ViewModelBase, ISubPage
{
    private readonly ClientsPageViewModel _host;
    private readonly IClientService _clients;
    private readonly IAuthorizationService _authz;
    private readonly ExportHelper _export;
    private readonly LocalizationService _localization;

    public ClientListViewModel(UiContext ui, ClientsPageViewModel host, IClientService clients,
                               IAuthorizationService authz, ExportHelper export, LocalizationService localization) : base(ui)
    {
        _host = host; _clients = clients; _authz = authz; _export = export; _localization = localization;
        Rows = [];
        TypeOptions = [];
    }

    public ObservableCollection<ClientRow> Rows { get; }
    public ObservableCollection<TypeFilterOption> TypeOptions { get; }

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private bool _includeArchived;
    [ObservableProperty] private TypeFilterOption? _typeFilter;
    [ObservableProperty] private int _count;

    /// <summary>
    /// Set only while LoadAsync picks the default type filter, so that assignment doesn't start its
    /// own reload; LoadAsync reloads once afterwards.
    /// </summary>
    private bool _initializing;

    /// <summary>Creating a client isn't gated by an org setting — only the grant matters.</summary>
    public bool CanCreate => _authz.Can("clients", "create");

    public async Task LoadAsync()
    {
        // Options are built only on the first load; later calls keep the chosen filter and just
        // reload.
        if (TypeOptions.Count == 0)
        {
            // A null Type means the search is not limited to one client type.
            TypeOptions.Add(new TypeFilterOption(null, T("Clients_AllTypes")));
            TypeOptions.Add(new TypeFilterOption(ClientType.Individual, T("Enum_ClientType_Individual")));
            TypeOptions.Add(new TypeFilterOption(ClientType.Company, T("Enum_ClientType_Company")));
            _initializing = true;
            TypeFilter = TypeOptions[0];
            _initializing = false;
        }

        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        var isLatest = BeginReload();
        var ar = _localization.IsArabic;
        // Before the first load TypeFilter is null, which searches all types, the same as the
        // first option.
        var clients = await _clients.SearchAsync(Search, TypeFilter?.Type, IncludeArchived);
        if (!isLatest()) return;
        // Rows has no setter, so the same collection is cleared and refilled.
        Rows.Clear();
        // The type name comes from a key built from the enum value, e.g. Enum_ClientType_Company.
        // The identifier is the civil ID for individuals and the commercial registration for every
        // other type.
        foreach (var c in clients)
            Rows.Add(new ClientRow(c.Id, c.Number, c.DisplayName(ar), T($"Enum_ClientType_{c.Type}"),
                c.Type == ClientType.Individual ? c.CivilId : c.CommercialRegistration,
                c.Mobile, c.Email, c.IsArchived));
        Count = Rows.Count;
    }

    /// <summary>
    /// Partial change hooks return void, so the reload task is discarded rather than awaited; every
    /// change to Search starts a new query.
    /// </summary>
    partial void OnSearchChanged(string value) => _ = RunAsync(ReloadAsync);
    partial void OnIncludeArchivedChanged(bool value) => _ = RunAsync(ReloadAsync);

    partial void OnTypeFilterChanged(TypeFilterOption? value)
    {
        if (!_initializing) _ = RunAsync(ReloadAsync);
    }

    [RelayCommand]
    private Task AddAsync() => _host.ShowFormAsync(null);

    [RelayCommand]
    private Task OpenAsync(ClientRow row) => _host.ShowDetailAsync(row.Id);

    [RelayCommand]
    private Task ExportAsync() => RunAsync(async () =>
    {
        var columns = new BrinoMex.Core.Export.ExportColumn[]
        {
            new(T("Field_ClientNumber")), new(T("Field_NameAr")), new(T("Field_ClientType")),
            new(T("Field_Identifier")), new(T("Field_Mobile")), new(T("Field_Email")),
            new(T("Common_Status"))
        };
        // Export reads the loaded Rows, so it follows the current filters; the ! only silences
        // nullable warnings, and a null mobile or email is passed as it is.
        var rows = Rows.Select(r => new object[]
            { r.Number, r.Name, r.TypeName, r.Identifier, r.Mobile!, r.Email!,
              T(r.IsArchived ? "Common_Archived" : "Common_Active") }).ToList();
        await _export.ExportAsync(T("Nav_Clients"), "BRINOMEX-clients", columns, rows);
    });
}
