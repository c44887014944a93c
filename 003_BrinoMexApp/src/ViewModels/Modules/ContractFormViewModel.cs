/*
 * Runs the form that adds, edits or renews a contract: LoadAsync fills the pickers and fields from
 * the stored contract (a renewal from the one it renews), SaveAsync checks the input and hands a
 * new Contract to the contract service, and the host page then shows the result. The _loading
 * flag is set while loading so change handlers don't reload cases or recalculate against
 * half-filled fields. Each instalment row calls Recalculate whenever it changes, which keeps
 * ScheduleText showing the amount scheduled and what is left of the fee.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using BrinoMex.App.ViewModels.Settings;
using BrinoMex.App.Services;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// Add / edit / renew a contract.
/// </summary>
public sealed partial class ContractFormViewModel : ViewModelBase, ISubPage
{
    private readonly ContractsPageViewModel _host;
    private readonly ContractFormArgs _args;
    private readonly IContractService _contracts;
    private readonly ICaseService _cases;
    private readonly IClientService _clients;
    private readonly ILookupService _lookups;
    private readonly ICustomFieldService _customFields;
    private readonly IAuthorizationService _authz;
    private readonly IModuleService _modules;
    private readonly LocalizationService _localization;

    /// <summary>
    /// Starts with an empty Id so FormTitle, LoadCasesAsync and the rest can read it before
    /// LoadAsync replaces it.
    /// </summary>
    private Contract _original = new() { Id = Guid.Empty };
    private bool _loading;

    [ObservableProperty] private string _contractTitle = "";
    [ObservableProperty] private LookupOption? _type;
    [ObservableProperty] private CaseChoice? _client;
    [ObservableProperty] private CaseChoice? _case;
    [ObservableProperty] private DateTime? _startDate = DateTime.Today;
    [ObservableProperty] private DateTime? _endDate;
    [ObservableProperty] private string? _totalFees;
    [ObservableProperty] private string? _feeNotes;
    [ObservableProperty] private string? _newFile;
    [ObservableProperty] private string? _currentFile;
    [ObservableProperty] private bool _clientFixed;
    [ObservableProperty] private string _scheduleText = "";

    /// <summary>
    /// Copied from the loaded contract's RenewedFromId and written back on save unchanged.
    /// </summary>
    private Guid? _renewedFrom;

    public ContractFormViewModel(UiContext ui, ContractsPageViewModel host, ContractFormArgs args,
                                 IContractService contracts, ICaseService cases, IClientService clients,
                                 ILookupService lookups, ICustomFieldService customFields,
                                 IAuthorizationService authz, IModuleService modules,
                                 LocalizationService localization)
        : base(ui)
    {
        _host = host;
        _args = args;
        _contracts = contracts;
        _cases = cases;
        _clients = clients;
        _lookups = lookups;
        _customFields = customFields;
        _authz = authz;
        _modules = modules;
        _localization = localization;
    }

    public bool IsNew => _args.Id == Guid.Empty;
    /// <summary>
    /// A new form with RenewFromId is titled as a renewal, and one without it as an add. An edit
    /// shows the stored number.
    /// </summary>
    public string FormTitle => IsNew
        ? _args.RenewFromId is { } ? T("Contracts_RenewTitle") : T("Contracts_AddTitle")
        : Text.Format("Contracts_EditTitle", _original.Number);

    public ObservableCollection<LookupOption> Types { get; } = new();
    public ObservableCollection<CaseChoice> ClientOptions { get; } = new();
    public ObservableCollection<CaseChoice> CaseOptions { get; } = new();
    public ObservableCollection<InstallmentEdit> Installments { get; } = new();
    public CustomFieldsFormViewModel CustomFieldsForm { get; } = new();
    public bool CasesAvailable => _modules.IsAvailable("cases") && _authz.Can("cases", "view");


    /// <summary>
    /// Inactive items keep their name but gain a short disabled marker, so a stored inactive choice
    /// can still be shown.
    /// </summary>
    private string Label(LookupItem i) => i.IsActive ? i.DisplayName(_localization.IsArabic)
        : $"{i.DisplayName(_localization.IsArabic)} ({T("Common_DisabledShort")})";

    public async Task LoadAsync()
    {
        // A missing contract on edit sets the error and returns before any field, list or flag is
        // touched, so Recalculate never runs.
        var edit = _args.Id == Guid.Empty ? null : await _contracts.GetAsync(_args.Id);
        if (!IsNew && edit == null)
        {
            ErrorMessage = T("Err_NotFound");
            return;
        }
        _loading = true;
        try
        {
            _original = edit?.Contract ?? await SeedAsync();
            var c = _original;
            ContractTitle = c.Title ?? "";

            Types.Clear();
            // Inactive contract types are fetched only for new contracts.
            foreach (var t in await _lookups.GetItemsAsync(LookupKeys.ContractTypes, includeInactive: IsNew))
                Types.Add(new LookupOption(t.Id, Label(t)));
            // Picks the stored type. When nothing matches, a new contract falls back to the first
            // type and an existing one gets no type.
            Type = Types.FirstOrDefault(t => c.TypeId is { } && t.Id == c.TypeId)
                 ?? (IsNew ? Types.FirstOrDefault() : null);

            var clients = await _clients.SearchAsync(null, null, true);
            ClientOptions.Clear();
            // Clears the old selection so a client missing from the new list isn't kept.
            Client = null;
            // Keeps clients that are not archived, plus the contract's own client even if
            // archived, so editing never loses the current client.
            foreach (var row in clients.Where(x => x.Id == c.ClientId
                                                   || !x.IsArchived))
            {
                var option = new CaseChoice(row.Id, row.DisplayName(_localization.IsArabic));
                ClientOptions.Add(option);
                if (row.Id == c.ClientId)
                    Client = option;
            }
            // The client is fixed once given: by the stored contract (the service keeps it), by the
            // caller, or by the contract a renewal continues (which must share it).
            ClientFixed = c.ClientId != Guid.Empty;
            // Runs here because OnClientChanged skips its reload while _loading is true.
            await LoadCasesAsync();

            StartDate = c.StartDate == default ? DateTime.Today : c.StartDate;
            EndDate = c.EndDate;
            // A fee of 0 shows as an empty box instead of a zero amount.
            TotalFees = c.TotalFees == 0 ? "" : Money.Format(c.TotalFees);
            FeeNotes = c.FeeNotes ?? "";
            _renewedFrom = c.RenewedFromId;
            foreach (var i in c.Installments.OrderBy(i => i.DueDate))
                AddRow(new InstallmentEdit { Id = i.Id, DueDate = i.DueDate, Amount = Money.Format(i.Amount),
                                             IsLocked = i.InvoiceId is not null });
            NewFile = null;
            CurrentFile = c.File?.OriginalName;
            CustomFieldsForm.Load(await _customFields.GetDefinitionsAsync("contracts"), c.CustomFields,
                                  _localization.IsArabic, T("Common_DisabledShort"));
        }
        finally { _loading = false; }
        // Runs once after _loading is cleared, because every Recalculate during loading returned
        // early.
        Recalculate();
    }

    /// <summary>
    /// The unsaved contract a new form starts from. A renewal continues the contract it renews:
    /// same client, case, type, terms, fees and schedule, starting the day after it ends, with every
    /// date moved by the same span. Otherwise the caller's client and case are taken.
    /// </summary>
    private async Task<Contract> SeedAsync()
    {
        if (_args.RenewFromId is not { } from || await _contracts.GetAsync(from) is not { } source)
            return new Contract { Id = Guid.Empty, ClientId = _args.ClientId ?? Guid.Empty, CaseId = _args.CaseId };
        var old = source.Contract;
        var start = old.EndDate?.AddDays(1) ?? DateTime.Today;
        var shift = start - old.StartDate;
        return new Contract
        {
            Id = Guid.Empty,
            Title = old.Title,
            TypeId = old.TypeId,
            ClientId = old.ClientId,
            CaseId = old.CaseId,
            StartDate = start,
            EndDate = old.EndDate + shift,
            TotalFees = old.TotalFees,
            FeeNotes = old.FeeNotes,
            Installments = old.Installments.Select(i => new ContractInstallment { DueDate = i.DueDate + shift, Amount = i.Amount }).ToList(),
            CustomFields = new(old.CustomFields),
            RenewedFromId = old.Id,
        };
    }

    private async Task LoadCasesAsync()
    {
        CaseOptions.Clear();
        // The "none" choice, with a null Id, always stays first, so a contract with no case
        // matches it.
        CaseOptions.Add(new CaseChoice(null, T("Common_None")));
        // Cases are listed only when a client is chosen, the cases module is available and the
        // user may view cases.
        if (Client?.Id is { } cid && CasesAvailable)
            foreach (var c in await _cases.SearchAsync(new CaseQuery { ClientId = cid }))
                CaseOptions.Add(new CaseChoice(c.Id, $"{c.Number} — {c.Subject}"));
        // Reselects the stored case when it is in the list, and otherwise falls back to "none".
        Case = CaseOptions.FirstOrDefault(c => c.Id == _original.CaseId) ?? CaseOptions[0];
    }

    partial void OnClientChanged(CaseChoice? value)
    {
        // Switching client rebuilds the case list. During LoadAsync this is skipped, because
        // LoadAsync calls LoadCasesAsync itself.
        if (!_loading) RunAsync(LoadCasesAsync);
    }

    private void AddRow(InstallmentEdit row)
    {
        // Every row goes through here so an edit to its amount or date updates the schedule text.
        row.Changed += (_, _) => Recalculate();
        Installments.Add(row);
    }

    [RelayCommand]
    private void AddInstallment()
    {
        // The first row is due on the start date, or today if there is none. Later rows fall one
        // month after the last row, for example 15 Mar → 15 Apr. If the last row has no date, the
        // start date plus one month is used.
        AddRow(new InstallmentEdit
        {
            DueDate = (Installments.LastOrDefault()?.DueDate ?? StartDate ?? DateTime.Today)
                      .AddMonths(Installments.Count == 0 ? 0 : 1)
        });
        Recalculate();
    }

    [RelayCommand]
    private void RemoveInstallment(InstallmentEdit row)
    {
        // Locked rows are never removed, but the schedule is recalculated either way.
        if (!row.IsLocked) Installments.Remove(row);
        Recalculate();
    }

    partial void OnTotalFeesChanged(string? value) => Recalculate();

    /// <summary>
    /// Reconciles the payment schedule against the fee.
    /// </summary>
    private void Recalculate()
    {
        if (_loading) return;
        // Amounts that don't parse count as zero, so a half-typed row leaves the total unchanged.
        decimal sched = Installments.Sum(i => Money.TryParse(i.Amount, out var a) ? a : 0m);
        // With fee 1000 and rows 300 and 200, this shows 500 scheduled and 500 left. Scheduling
        // more than the fee gives a negative amount left. A fee that doesn't parse shows a dash
        // for the amount left.
        ScheduleText = Money.TryParse(TotalFees, out var fee)
            ? Text.Format("Contracts_ScheduleLive", Money.Format(sched), Money.Format(fee - sched))
            : Text.Format("Contracts_ScheduleLive", Money.Format(sched), "—");
    }

    /// <summary>
    /// Set only by PickFile. It stays null when no new file was picked and is passed to create or
    /// update as it is.
    /// </summary>
    private string? _filePath;

    [RelayCommand]
    private void PickFile()
    {
        // Cancelling the dialog keeps any earlier pick.
        if (Dialogs.PickOpenFile(T("Documents_FileFilter"), null) is not { } path) return;
        _filePath = path;
        NewFile = Path.GetFileName(path);
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // Custom field and instalment input errors stop the save before any other check.
        if (HasInvalidInput(CustomFieldsForm.Fields.Cast<object>().Concat(Installments))) return;

        if (Client == null) { ErrorMessage = T("Err_ClientRequired"); return; }
        decimal fee = 0m;
        // A blank fee saves as 0. Only non-blank text that doesn't parse is rejected.
        if (!string.IsNullOrWhiteSpace(TotalFees) && !Money.TryParse(TotalFees, out fee))
        { ErrorMessage = T("Err_AmountFormat"); return; }
        var rows = new List<ContractInstallment>();
        foreach (var r in Installments)
        {
            // One bad row stops the whole save, so no partial schedule is ever sent.
            if (!Money.TryParse(r.Amount, out var amt)) { ErrorMessage = T("Err_AmountFormat"); return; }
            if (r.DueDate is not { } due) { ErrorMessage = T("Err_InstallmentDateRequired"); return; }
            rows.Add(new ContractInstallment { Id = r.Id, DueDate = due, Amount = amt });
        }

        // Client options are only built from stored client rows with an Id, so Client.Id always
        // has a value here.
        var c = new Contract
        {
            Id = _original.Id,
            Title = ContractTitle,
            TypeId = Type?.Id,
            ClientId = Client.Id!.Value,
            CaseId = Case?.Id,
            StartDate = StartDate ?? DateTime.Today,
            EndDate = EndDate,
            TotalFees = fee,
            FeeNotes = FeeNotes,
            Installments = rows,
            RenewedFromId = _renewedFrom,
            CustomFields = CustomFieldsForm.Collect(_original.CustomFields)
        };

        if (IsNew)
        {
            var r = await _contracts.CreateAsync(c, _filePath);
            // After creating, the host opens the new contract's details. After updating, it opens
            // the details of the contract being edited.
            if (Check(r)) await _host.ShowDetailAsync(r.Value!.Id);
        }
        else
        {
            var r = await _contracts.UpdateAsync(c, _filePath);
            if (Check(r)) await _host.ShowDetailAsync(_args.Id);
        }
    });

    /// <summary>
    /// An edit returns to its own contract's details, a renewal to the contract it renews, and a
    /// plain add to the list.
    /// </summary>
    [RelayCommand]
    private Task CancelAsync() =>
        !IsNew ? _host.ShowDetailAsync(_args.Id)
               : _args.RenewFromId is { } from ? _host.ShowDetailAsync(from)
               : _host.ShowListAsync();
}
