/*
 * Drives the filterable documents table. LoadAsync fills the type and client choices, each headed
 * by an "all" option carrying Guid.Empty, then runs a search. ReloadAsync queries documents,
 * resolves client names, builds display rows and refills Rows. Any later filter change triggers a
 * reload through the generated change hooks. Row commands pass navigation to the shared host or
 * open the current file, and export writes out whatever Rows holds at that moment.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BrinoMex.App.Services;
using BrinoMex.App.ViewModels.Settings;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Documents;
using BrinoMex.Core.Export;
using BrinoMex.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>جدول المستندات مع فلاتر البحث والنوع والموكل والأرشيف.</summary>
public sealed partial class DocumentListViewModel : ViewModelBase, ISubPage
{
    private readonly DocumentsPageViewModel _host;
    private readonly IDocumentService _documents;
    private readonly IClientService _clients;
    private readonly ILookupService _lookups;
    private readonly IAuthorizationService _authz;
    private readonly AttachmentLauncher _launcher;
    private readonly ExportHelper _export;
    private readonly LocalizationService _localization;

    /// <summary>
    /// True only while LoadAsync rebuilds the filter choices, when Reload ignores property changes.
    /// </summary>
    private bool _initializing;

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private LookupOption? _typeFilter;
    [ObservableProperty] private LookupOption? _clientFilter;
    [ObservableProperty] private bool _includeArchived;
    [ObservableProperty] private int _count;

    public ObservableCollection<DocumentRow> Rows { get; } = new();
    public ObservableCollection<LookupOption> TypeOptions { get; } = new();
    public ObservableCollection<LookupOption> ClientOptions { get; } = new();

    public bool CanCreate => _authz.Can("documents", "create");

    public DocumentListViewModel(
        UiContext ui, DocumentsPageViewModel host,
        IDocumentService documents, IClientService clients, ILookupService lookups,
        IAuthorizationService authz, AttachmentLauncher launcher, ExportHelper export,
        LocalizationService localization) : base(ui)
    {
        _host = host;
        _documents = documents;
        _clients = clients;
        _lookups = lookups;
        _authz = authz;
        _launcher = launcher;
        _export = export;
        _localization = localization;
    }

    /// <summary>
    /// CommunityToolkit.Mvvm generates these hooks from the matching fields, and they fire only
    /// when the new value differs from the old one.
    /// </summary>
    partial void OnSearchChanged(string value) => Reload();
    partial void OnTypeFilterChanged(LookupOption? value) => Reload();
    partial void OnClientFilterChanged(LookupOption? value) => Reload();
    partial void OnIncludeArchivedChanged(bool value) => Reload();

    /// <summary>
    /// Without the flag check, setting TypeFilter and ClientFilter inside LoadAsync would start two
    /// extra searches before the final reload.
    /// </summary>
    private void Reload()
    { if (!_initializing) RunAsync(ReloadAsync); }

    public async Task LoadAsync()
    {
        _initializing = true; // نمنع موجة إعادة تحميل على كل عنصر بينما نعمّر الفلاتر

        var ar = _localization.IsArabic;
        TypeOptions.Clear();
        // The leading Guid.Empty option is turned into no filter by OptId.
        TypeOptions.Add(new LookupOption(Guid.Empty, T("Cases_AllTypes")));
        foreach (var t in await _lookups.GetItemsAsync("DocumentTypes", true))
            TypeOptions.Add(new LookupOption(t.Id, t.DisplayName(ar)));

        ClientOptions.Clear();
        ClientOptions.Add(new LookupOption(Guid.Empty, T("Cases_AllClients")));
        foreach (var c in await _clients.GetOptionsAsync())
            ClientOptions.Add(new LookupOption(c.Id, c.ToString()));

        // Index 0 always exists here, because each list was just seeded with its "all" option.
        TypeFilter = TypeOptions[0];
        ClientFilter = ClientOptions[0];

        // Cleared before the explicit reload so that later user changes reload again.
        _initializing = false;
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        var isLatest = BeginReload();
        // A null TypeId or ClientId leaves that field unfiltered.
        var entries = await _documents.SearchAsync(new DocumentQuery
        {
            Search = Search,
            TypeId = OptId(TypeFilter),
            ClientId = OptId(ClientFilter),
            IncludeArchived = IncludeArchived
        });

        // The name map is fetched again on every reload and is used only for documents that have a
        // ClientId.
        var clientNames = await _clients.GetNamesAsync();
        var rows = await DocumentRow.BuildAsync(
            entries, _lookups, clientNames, (k, a) => Text.Format(k, a), _localization.IsArabic);

        if (!isLatest())
            return;

        // The collection is refilled in place because Rows is get-only, so bindings keep the same
        // instance.
        Rows.Clear();
        foreach (var row in rows)
            Rows.Add(row);
        Count = Rows.Count;
    }

    [RelayCommand]
    private Task AddAsync() => _host.ShowFormAsync(null);

    [RelayCommand]
    private Task OpenAsync(DocumentRow row) => _host.ShowDetailAsync(row.Document.Id);

    [RelayCommand]
    private Task OpenFileAsync(DocumentRow row) => RunAsync(async () =>
    {
        // A document with no current version does nothing.
        if (row.Document.Current is { } current)
            await _launcher.OpenAsync(current.File);
    });

    [RelayCommand]
    private Task ExportAsync() => RunAsync(async () =>
    {
        var columns = new[]
        {
            new ExportColumn(T("Field_Title"), ExportKind.Text),
            new ExportColumn(T("Field_DocumentType"), ExportKind.Text),
            new ExportColumn(T("Field_DocumentDate"), ExportKind.Date),
            new ExportColumn(T("Field_Case"), ExportKind.Text),
            new ExportColumn(T("Field_Client"), ExportKind.Text),
            new ExportColumn(T("Field_FileName"), ExportKind.Text),
            new ExportColumn(T("Documents_Versions"), ExportKind.Number),
        };
        // Each array follows the column order, and it exports the raw Document.Date rather than
        // DateText.
        var rows = Rows.Select(r => new object[]
            { r.Title, r.TypeName, r.Document.Date, r.CaseNumber, r.ClientName, r.FileName, r.VersionCount }).ToList();

        await _export.ExportAsync(T("Nav_Documents"), "BRINOMEX-documents", columns, rows);
    });

    /// <summary>المعرّف الفارغ في واجهة الاختيار يعني الكل.</summary>
    private static Guid? OptId(LookupOption? o) => o is null || o.Id == Guid.Empty ? null : o.Id;
}
