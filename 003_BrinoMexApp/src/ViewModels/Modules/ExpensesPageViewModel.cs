/*
 * Runs the expense page: it fills the category filter, searches expenses with the current filter
 * values, and rebuilds Rows, Count and TotalText from the result. The editor fills its pick lists,
 * copies one expense into bindable properties, and on save builds a fresh Expense from them,
 * passing along any newly picked receipt path. Rows can also be archived or restored, have their
 * receipts opened, or be exported. Two flags, _initializing and _loadingEditor, keep
 * property-change handlers quiet while the code sets properties itself. _original and _newFilePath
 * carry state from opening the editor to saving it.
 */
using System.IO;
using System.Collections.ObjectModel;

using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Export;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Files;
using BrinoMex.Core.Security;
using BrinoMex.Core.Staff;
using BrinoMex.App.Services;
using BrinoMex.App.ViewModels.Settings;
using BrinoMex.App.Views.Dialogs;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>Expense log: a flat list with in-place add/edit.</summary>
public sealed partial class ExpensesPageViewModel : ViewModelBase, IPageViewModel
{
    private readonly IExpenseService _expenses;
    private readonly ICaseService _cases;
    private readonly IClientService _clients;
    private readonly ILookupService _lookups;
    private readonly IStaffService _staff;
    private readonly ICustomFieldService _customFields;
    private readonly IAuthorizationService _authz;
    private readonly IModuleService _modules;
    private readonly AttachmentLauncher _launcher;
    private readonly ExportHelper _export;
    private readonly LocalizationService _localization;
    /// <summary>
    /// True only while LoadAsync rebuilds CategoryOptions and sets CategoryFilter, so the change
    /// handler does not start a second search before the one at the end of LoadAsync.
    /// </summary>
    private bool _initializing;

    public ExpensesPageViewModel(UiContext ui, IExpenseService expenses, ICaseService cases,
        IClientService clients, ILookupService lookups, IStaffService staff,
        ICustomFieldService customFields, IAuthorizationService authz, IModuleService modules,
        AttachmentLauncher launcher, ExportHelper export, LocalizationService localization)
        : base(ui)
    {
        _expenses = expenses;
        _cases = cases;
        _clients = clients;
        _lookups = lookups;
        _staff = staff;
        _customFields = customFields;
        _authz = authz;
        _modules = modules;
        _launcher = launcher;
        _export = export;
        _localization = localization;

        // The collections are created once and later cleared and refilled, so bindings keep the
        // same instances.
        Rows = [];
        CategoryOptions = [];
        Categories = [];
        Methods = [];
        Payers = [];
        CaseOptions = [];
        ClientOptions = [];
    }

    public string Title => T("Nav_Expenses");

    // ---- Filters & list ----

    public ObservableCollection<ExpenseRow> Rows { get; }

    public ObservableCollection<LookupOption> CategoryOptions { get; }

    [ObservableProperty]
    private string _search = "";
    [ObservableProperty]
    private LookupOption? _categoryFilter;
    [ObservableProperty]
    private DateTime? _from;
    [ObservableProperty]
    private DateTime? _to;
    [ObservableProperty]
    private bool _unbilledOnly;
    [ObservableProperty]
    private bool _includeArchived;
    [ObservableProperty]
    private int _count;
    [ObservableProperty]
    private string _totalText = "";

    /// <summary>
    /// Each flag asks the authorization service again every time it is read; nothing is cached
    /// here.
    /// </summary>
    public bool CanCreate => _authz.Can("expenses", "create");
    public bool CanEditExpenses => _authz.Can("expenses", "edit");
    public bool CanArchiveExpenses => _authz.Can("expenses", "delete");

    /// <summary>Whether the case picker can be offered.</summary>
    public bool CasesAvailable => _modules.IsAvailable("cases")
        && _authz.Can("cases", "view");

    /// <summary>
    /// These filters reload as soon as they change; From and To have no such handler, so new dates
    /// take effect only through ApplyAsync or a later reload.
    /// </summary>
    partial void OnSearchChanged(string value) => Reload();
    partial void OnCategoryFilterChanged(LookupOption? value) => Reload();
    partial void OnUnbilledOnlyChanged(bool value) => Reload();
    partial void OnIncludeArchivedChanged(bool value) => Reload();

    private void Reload()
    {
        if (_initializing)
        {
            return;
        }
        // The task is discarded, so the property setter that triggered the search does not wait
        // for it.
        _ = RunAsync(ReloadAsync);
    }

    public Task LoadAsync() => RunAsync(async () =>
    {
        _initializing = true;
        CategoryOptions.Clear();
        // The first entry uses Guid.Empty to mean all categories; ReloadAsync turns that id into a
        // null CategoryId.
        CategoryOptions.Add(new LookupOption(Guid.Empty, T("Expenses_AllCategories")));
        foreach (var c in await _lookups.GetItemsAsync("ExpenseCategories", true))
        {
            CategoryOptions.Add(new LookupOption(c.Id, c.DisplayName(_localization.IsArabic)));
        }
        // Setting CategoryFilter fires OnCategoryFilterChanged, which returns early because
        // _initializing is still true.
        CategoryFilter = CategoryOptions[0];
        _initializing = false;

        await ReloadAsync();
    });

    [RelayCommand]
    private Task ApplyAsync() => RunAsync(async () =>
    {
        // If HasInvalidInput reports a problem, the list is left unchanged.
        if (HasInvalidInput())
        {
            return;
        }
        await ReloadAsync();
    });

    /// <summary>
    /// Inactive items keep their name with the disabled suffix in parentheses, so they remain
    /// identifiable in a picker.
    /// </summary>
    private string Label(LookupItem i)
        => i.IsActive ? i.DisplayName(_localization.IsArabic) : i.DisplayName(_localization.IsArabic) + " (" + T("Common_DisabledShort") + ")";

    private async Task ReloadAsync()
    {
        var isLatest = BeginReload();
        // Client names are fetched once per reload and handed to ExpenseRow.BuildAsync together
        // with the search results.
        IReadOnlyList<ExpenseRow> rows = await ExpenseRow.BuildAsync(
            await _expenses.SearchAsync(new ExpenseQuery
            {
                Search = Search,
                CategoryId = CategoryFilter is null || CategoryFilter.Id == Guid.Empty ? null : CategoryFilter.Id,
                From = From,
                To = To,
                UnbilledOnly = UnbilledOnly,
                IncludeArchived = IncludeArchived,
            }),
            _lookups, _staff, await _clients.GetNamesAsync(), _localization.IsArabic);

        if (!isLatest()) return;
        Rows.Clear();
        foreach (var row in rows)
        {
            Rows.Add(row);
        }
        // Count includes archived rows whenever IncludeArchived shows them.
        Count = Rows.Count;

        // Archived rows are left out of the total; for rows of 100 and 50 where the 50 is
        // archived, Count is 2 and the total is 100.
        decimal total = rows.Where(r => !r.IsArchived).Sum(r => r.Expense.Amount);
        TotalText = Money.Format(total);
    }

    // ---- Editor ----

    public ObservableCollection<LookupOption> Categories { get; }

    public ObservableCollection<LookupOption> Methods { get; }

    public ObservableCollection<StaffPick> Payers { get; }

    public ObservableCollection<CaseChoice> CaseOptions { get; }

    public ObservableCollection<CaseChoice> ClientOptions { get; }

    [ObservableProperty]
    private bool _isEditorOpen;
    [ObservableProperty]
    private string _editorTitle = "";
    [ObservableProperty]
    private DateTime? _date = DateTime.Today;
    [ObservableProperty]
    private LookupOption? _category;
    [ObservableProperty]
    private string _amount = "";
    [ObservableProperty]
    private CaseChoice? _case;
    [ObservableProperty]
    private CaseChoice? _client;
    [ObservableProperty]
    private string? _description;
    [ObservableProperty]
    private LookupOption? _method;
    [ObservableProperty]
    private StaffPick? _payer;
    [ObservableProperty]
    private bool _billable;

    /// <summary>The filename chosen in the picker, not yet saved.</summary>
    [ObservableProperty]
    private string? _newFile;

    /// <summary>The previous receipt's original filename, for the caption near the picker.</summary>
    [ObservableProperty]
    private string? _currentFile;

    /// <summary>The client is locked as soon as a case is chosen, and editable otherwise.</summary>
    [ObservableProperty]
    private bool _clientEnabled = true;

    /// <summary>
    /// The expense the editor was opened with; an Id of Guid.Empty marks a new one, and SaveAsync
    /// also reuses its CustomFields.
    /// </summary>
    private Expense _original = new();
    /// <summary>
    /// The full path from the file picker, while NewFile holds only the file name for display.
    /// </summary>
    private string? _newFilePath;

    // True while OpenEditorAsync populates the editor, so OnCaseChanged leaves
    // ClientEnabled to the state the editor computes itself.
    private bool _loadingEditor;

    /// <summary>
    /// Picking a real case disables the client picker, and picking the None entry (null Id) enables
    /// it again.
    /// </summary>
    partial void OnCaseChanged(CaseChoice? value)
    {
        if (_loadingEditor)
        {
            return;
        }
        ClientEnabled = value?.Id is null;
    }

    public CustomFieldsFormViewModel CustomFieldsForm { get; } = new();

    /// <summary>
    /// Each list is rebuilt from the lookup service, which is given the expense's current id for
    /// that key.
    /// </summary>
    private async Task FillLookupAsync(ObservableCollection<LookupOption> target, string key, Guid? current)
    {
        target.Clear();
        foreach (var i in await _lookups.GetSelectableItemsAsync(key, current, null))
        {
            target.Add(new LookupOption(i.Id, Label(i)));
        }
    }

    private async Task OpenEditorAsync(Expense e, bool isNew)
    {
        _original = e;
        // Set before Case is assigned, so OnCaseChanged stays silent; ClientEnabled is set
        // directly near the end of this method.
        _loadingEditor = true;
        await FillLookupAsync(Categories, "ExpenseCategories", e.CategoryId);
        await FillLookupAsync(Methods, "PaymentMethods", e.MethodId);

        Payers.Clear();
        // Payers, cases and clients each start with a None entry whose Id is null, and it is the
        // fallback when the saved id is not in the list.
        Payers.Add(new StaffPick(null, T("Common_None")));
        foreach (var o in await _staff.GetOptionsAsync(e.PaidById))
        {
            Payers.Add(new StaffPick(o.Id, o.Name));
        }

        CaseOptions.Clear();
        CaseOptions.Add(new CaseChoice(null, T("Common_None")));
        // Without the cases module or view permission, only None is listed, so an existing CaseId
        // maps to None here and SaveAsync keeps the stored CaseId.
        if (CasesAvailable)
        {
            foreach (var o in await _cases.GetOptionsAsync(e.CaseId))
            {
                CaseOptions.Add(new CaseChoice(o.Id, o.ToString()));
            }
        }

        ClientOptions.Clear();
        ClientOptions.Add(new CaseChoice(null, T("Common_None")));
        foreach (var o in await _clients.GetOptionsAsync(e.ClientId))
        {
            ClientOptions.Add(new CaseChoice(o.Id, o.ToString()));
        }

        EditorTitle = T(isNew ? "Expenses_AddTitle" : "Expenses_EditTitle");
        Date = e.Date;
        // Categories and Methods have no None entry, so an id that is not listed leaves the
        // selection null.
        Category = Categories.FirstOrDefault(x => x.Id == e.CategoryId);
        // Commas from Money.Format are removed so the text can be parsed back; a formatted
        // 1,250.00 would become 1250.00.
        Amount = isNew ? "" : Money.Format(e.Amount).Replace(",", "");
        Case = CaseOptions.FirstOrDefault(x => x.Id == e.CaseId) ?? CaseOptions[0];
        Client = ClientOptions.FirstOrDefault(x => x.Id == e.ClientId) ?? ClientOptions[0];
        Description = e.Description;
        Method = Methods.FirstOrDefault(x => x.Id == e.MethodId);
        Payer = Payers.FirstOrDefault(x => x.Id == e.PaidById) ?? Payers[0];
        Billable = e.Billable;
        NewFile = null;
        CurrentFile = e.ReceiptFile?.OriginalName;
        ClientEnabled = Case?.Id is null && (CasesAvailable || e.CaseId is null);
        _loadingEditor = false;

        // A new expense loads the field definitions with no values.
        CustomFieldsForm.Load(await _customFields.GetDefinitionsAsync("expenses", false), isNew ? null : e.CustomFields, _localization.IsArabic, T("Common_DisabledShort"));

        // The editor is shown only after every list and field has been filled.
        IsEditorOpen = true;
    }

    /// <summary>Opens a blank expense, with the case or the client already fixed.</summary>
    public Task OpenNewAsync(Guid? caseId, Guid? clientId)
        => RunAsync(() => OpenEditorAsync(new Expense
        {
            Id = Guid.Empty,
            CaseId = caseId,
            ClientId = clientId,
            Date = DateTime.Today,
        }, isNew: true));

    [RelayCommand]
    private Task AddAsync() => OpenNewAsync(null, null);

    [RelayCommand]
    private Task EditExpenseAsync(ExpenseRow row) => RunAsync(() => OpenEditorAsync(row.Expense, isNew: false));

    [RelayCommand]
    private void CancelEditor()
    {
        IsEditorOpen = false;
        // _newFilePath is kept, but the next OpenEditorAsync resets NewFile, so SaveAsync will not
        // use that path.
        ErrorMessage = null;
    }

    [RelayCommand]
    private void PickFile()
    {
        var path = Dialogs.PickOpenFile(T("Documents_FileFilter"), null);
        if (path is not null)
        {
            // A cancelled picker returns null and leaves both NewFile and _newFilePath as they
            // were.
            NewFile = Path.GetFileName(path);
        }
        _newFilePath = path ?? _newFilePath;
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        if (HasInvalidInput(CustomFieldsForm.Fields))
        {
            return;
        }
        // When the amount cannot be parsed, the message is shown and the editor stays open with
        // all its inputs.
        if (!Money.TryParse(Amount, out var amount))
        {
            ErrorMessage = T("Err_AmountFormat");
            return;
        }

        var editing = _original.Id != Guid.Empty;
        var caseId = CasesAvailable ? Case?.Id : _original.CaseId;
        var entity = new Expense
        {
            Id = _original.Id,
            Date = Date ?? DateTime.Today,
            CategoryId = Category?.Id,
            Amount = amount,
            CaseId = caseId,
            ClientId = caseId is null ? Client?.Id : null,
            Description = Description,
            MethodId = Method?.Id,
            PaidById = Payer?.Id,
            Billable = Billable,
            CustomFields = CustomFieldsForm.Collect(_original.CustomFields),
        };
        // A path is passed only when a file was picked in this editor session; otherwise null is
        // passed.
        var newFile = NewFile is null ? null : _newFilePath;

        var saved = editing
            ? Check(await _expenses.UpdateAsync(entity, newFile))
            : Check(await _expenses.CreateAsync(entity, newFile));
        // If Check reports a failure, the editor stays open and the picked path is kept for
        // another try.
        if (!saved)
        {
            return;
        }

        _newFilePath = null;
        IsEditorOpen = false;
        SuccessMessage = T("Common_Saved");
        await ReloadAsync();
    });

    // ---- Archiving / opening a receipt ----

    [RelayCommand]
    private Task ArchiveExpenseAsync(ExpenseRow row) => RunAsync(async () =>
    {
        // An archived row is restored at once, with no prompt.
        if (row.IsArchived)
        {
            var restored = await _expenses.RestoreAsync(row.Expense.Id);
            if (Check(restored))
            {
                await ReloadAsync();
            }
            return;
        }

        var answers = Dialogs.Prompt(T("Archive_Title"),
            Text.Format("Archive_Confirm", row.AmountText + " — " + row.DateText),
            [new PromptField(T("Archive_Reason"), PromptFieldKind.Multiline)],
            T("Common_Archive"));
        // A null answer means the prompt was cancelled and nothing is archived; otherwise the
        // first answer is the reason.
        if (answers is null)
        {
            return;
        }

        var result = await _expenses.ArchiveAsync(row.Expense.Id, answers[0]);
        if (Check(result))
        {
            await ReloadAsync();
        }
    });

    [RelayCommand]
    private Task OpenReceiptAsync(ExpenseRow row) => RunAsync(async () =>
    {
        // Rows without a receipt do nothing.
        StoredFile? receipt = row.Expense.ReceiptFile;
        if (receipt is not null)
        {
            await _launcher.OpenAsync(receipt);
        }
    });

    [RelayCommand]
    private Task ExportAsync() => RunAsync(async () =>
    {
        // The column order must match the order of the values in each row array below.
        var columns = new[]
        {
            new ExportColumn(T("Field_ExpenseDate"), ExportKind.Date),
            new ExportColumn(T("Field_ExpenseCategory")),
            new ExportColumn(T("Field_Amount"), ExportKind.Number),
            new ExportColumn(T("Field_Case")),
            new ExportColumn(T("Field_Client")),
            new ExportColumn(T("Field_Description")),
            new ExportColumn(T("Field_PaidBy")),
            new ExportColumn(T("Field_Billable")),
            new ExportColumn(T("Expenses_Billed")),
        };
        // Only the rows currently listed are exported, so every active filter applies; the two
        // flags are written as localized yes or no text.
        await _export.ExportAsync(T("Nav_Expenses"), "BRINOMEX-expenses", columns,
            Rows.Select(r => new object?[]
            {
                r.Expense.Date, r.CategoryName, r.Expense.Amount, r.CaseNumber, r.ClientName,
                r.Description, r.PaidByName, T(r.Billable ? "Common_Yes" : "Common_No"),
                T(r.IsBilled ? "Common_Yes" : "Common_No"),
            }).ToList());
    });

}
