/*
 * Shows a directory of courts grouped by litigation degree. The directory service supplies the
 * tree, and each court is wrapped in an item view model. One court is selected at a time; its
 * address, phone and notes are copied into editable properties and its circuits into the Circuits
 * list. Each command runs through RunAsync and writes through the directory or lookup service.
 * When the write succeeds, the command calls ReloadAsync, which rebuilds the tree and selects the
 * same court again by Id. The court editor is inline state opened by IsCourtEditorOpen, and an
 * EditingCourtId of Guid.Empty means a new court.
 */
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Courts;
using BrinoMex.Core.Common;
using BrinoMex.Core.Security;
using BrinoMex.App.ViewModels.Settings;
using BrinoMex.App.Services;
using BrinoMex.App.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// Courts directory: the courts grouped by litigation degree with their contact information, and the circuits
/// attached to each — a circuit may be created, renamed or made inactive.
/// </summary>
public sealed partial class CourtsViewModel : ViewModelBase, IPageViewModel
{
    private readonly ICourtDirectoryService _directory;
    private readonly ILookupService _lookups;
    private readonly IAuthorizationService _authz;
    private readonly IPrintService _print;
    private readonly LocalizationService _localization;

    public CourtsViewModel(
        UiContext ui,
        ICourtDirectoryService directory,
        ILookupService lookups,
        IAuthorizationService authz,
        IPrintService print,
        LocalizationService localization) : base(ui)
    {
        _directory = directory;
        _lookups = lookups;
        _authz = authz;
        _print = print;
        _localization = localization;
        // These collections are created once and then only cleared and refilled, so bindings keep
        // the same instances across reloads.
        Groups = new ObservableCollection<CourtTreeGroup>();
        Circuits = new ObservableCollection<CircuitRow>();
        TypeOptions = new ObservableCollection<LookupOption>();
        DegreeOptions = new ObservableCollection<LookupOption>();
        _courtNameAr = "";
        _courtNameEn = "";
    }

    public string Title => T("Nav_Courts");
    public ObservableCollection<CourtTreeGroup> Groups { get; }
    public ObservableCollection<CircuitRow> Circuits { get; }
    public ObservableCollection<LookupOption> TypeOptions { get; }
    public ObservableCollection<LookupOption> DegreeOptions { get; }

    /// <summary>
    /// Both flags ask the authorization service on every read rather than caching the answer.
    /// </summary>
    public bool CanCreate => _authz.Can("courts", "create");
    public bool CanEdit => _authz.Can("courts", "edit");

    [ObservableProperty] private bool _includeInactive;
    [ObservableProperty] private CourtItemViewModel? _selected;
    [ObservableProperty] private string? _address;
    [ObservableProperty] private string? _phone;
    [ObservableProperty] private string? _notes;
    [ObservableProperty] private bool _hasSelection;

    /// <summary>
    /// Toggling the filter rebuilds the whole tree; the selected court survives if it still
    /// appears.
    /// </summary>
    partial void OnIncludeInactiveChanged(bool value) => RunAsync(ReloadAsync);

    public Task LoadAsync() => RunAsync(ReloadAsync);

    private async Task ReloadAsync()
    {
        var ar = _localization.IsArabic;
        // The Id is captured before Groups is cleared because every item view model is rebuilt, so
        // the old instance can never be found again by reference.
        var previous = Selected?.Id;
        var degrees = await _directory.GetTreeAsync(IncludeInactive);
        Groups.Clear();
        foreach (var degree in degrees)
            Groups.Add(new CourtTreeGroup(
                degree.Degree?.DisplayName(ar) ?? T("Courts_NoDegree"),
                degree.Courts.Select(c => new CourtItemViewModel(c, ar, T("Common_DisabledShort")) { Selected = Select }).ToList()));

        var all = Groups.SelectMany(g => g.Courts).ToList();
        // Suppose the selected court was just deactivated and inactive courts are hidden. It is
        // not found, so the first court is selected instead. If the tree is empty, Select(null)
        // clears the panel.
        Select(all.FirstOrDefault(c => c.Id == previous) ?? all.FirstOrDefault());
    }

    private void Select(CourtItemViewModel? court)
    {
        // Reselecting the court that is already marked returns early, so unsaved address, phone or
        // notes edits are not overwritten. After a reload the instance is new, so this guard does
        // not block the refresh.
        if (court != null && ReferenceEquals(court, Selected) && court.IsSelected) return;
        // Keeps exactly one court marked across all groups, or none when court is null.
        foreach (var other in Groups.SelectMany(g => g.Courts)) other.IsSelected = ReferenceEquals(other, court);
        Selected = court;
        HasSelection = court != null;
        // These copies are what the user edits; they reach storage only through SaveInfoAsync.
        Address = court?.Node.Info.Address;
        Phone = court?.Node.Info.Phone;
        Notes = court?.Node.Info.Notes;
        Circuits.Clear();
        if (court == null) return;
        foreach (var circuit in court.Node.Circuits)
            Circuits.Add(new CircuitRow(circuit, circuit.DisplayName(_localization.IsArabic) + (circuit.IsActive ? "" : " (" + T("Common_DisabledShort") + ")")));
    }

    [RelayCommand]
    private Task SaveInfoAsync() => RunAsync(async () =>
    {
        if (Selected == null) return;
        // Check decides success from the result. The reload then refreshes the tree and the
        // selected court's fields from stored data.
        var r = await _directory.SaveInfoAsync(Selected.Id, Address, Phone, Notes);
        if (Check(r)) { SuccessMessage = T("Common_Saved"); await ReloadAsync(); }
    });

    private async Task LoadCourtOptionsAsync(Guid? type, Guid? degree)
    {
        var ar = _localization.IsArabic;
        TypeOptions.Clear();
        foreach (var t in await _lookups.GetSelectableItemsAsync("CourtTypes", type))
            TypeOptions.Add(new LookupOption(t.Id, t.DisplayName(ar)));
        DegreeOptions.Clear();
        foreach (var d in await _lookups.GetSelectableItemsAsync("LitigationDegrees", degree))
            DegreeOptions.Add(new LookupOption(d.Id, d.DisplayName(ar)));
    }

    [ObservableProperty] private bool _isCourtEditorOpen;
    [ObservableProperty] private Guid _editingCourtId;
    [ObservableProperty] private string _courtNameAr;
    [ObservableProperty] private string _courtNameEn;
    [ObservableProperty] private LookupOption? _courtType;
    [ObservableProperty] private LookupOption? _courtDegree;

    /// <summary>Opens the editor for a new court.</summary>
    [RelayCommand]
    private Task AddCourtAsync() => RunAsync(async () =>
    {
        await LoadCourtOptionsAsync(null, null);
        EditingCourtId = Guid.Empty;
        CourtNameAr = CourtNameEn = "";
        // A new court defaults to the first type and degree offered, or null when a list is empty.
        CourtType = TypeOptions.FirstOrDefault();
        CourtDegree = DegreeOptions.FirstOrDefault();
        IsCourtEditorOpen = true;
    });

    /// <summary>Opens the editor for editing the selected court's name and classification.</summary>
    [RelayCommand]
    private Task EditCourtAsync() => RunAsync(async () =>
    {
        if (Selected == null) return;
        var court = Selected.Node.Court;
        await LoadCourtOptionsAsync(court.ParentId, court.SecondaryParentId);
        EditingCourtId = court.Id;
        CourtNameAr = court.NameAr;
        CourtNameEn = court.NameEn;
        // If the stored type is not among the options, FirstOrDefault leaves the choice null.
        CourtType = TypeOptions.FirstOrDefault(t => t.Id == court.ParentId);
        CourtDegree = DegreeOptions.FirstOrDefault(d => d.Id == court.SecondaryParentId);
        IsCourtEditorOpen = true;
    });

    [RelayCommand]
    private void CancelCourt() { IsCourtEditorOpen = false; ErrorMessage = null; }

    /// <summary>Saves the editor — creates or updates the court.</summary>
    [RelayCommand]
    private Task SaveCourtAsync() => RunAsync(async () =>
    {
        var input = new LookupItemInput
        {
            NameAr = CourtNameAr, NameEn = CourtNameEn,
            ParentId = CourtType?.Id, SecondaryParentId = CourtDegree?.Id,
        };
        // Guid.Empty is the create marker set by AddCourtAsync. On a failed Check the method
        // returns before closing, so the editor stays open with its input.
        if (EditingCourtId == Guid.Empty)
        {
            if (!Check(await _lookups.AddAsync("Courts", input))) return;
        }
        else if (!Check(await _lookups.UpdateAsync("Courts", EditingCourtId, input)))
            return;
        IsCourtEditorOpen = false;
        await ReloadAsync();
    });

    [RelayCommand]
    private Task ToggleCourtAsync() => RunAsync(async () =>
    {
        if (Selected == null) return;
        var court = Selected.Node.Court;
        // Only deactivation asks for confirmation; an inactive court is reactivated directly.
        if (court.IsActive)
        {
            var usage = await _lookups.GetUsageAsync("Courts", court.Id);
            var message = usage.Total > 0
                ? Text.Format("Lookup_DisableInUse", court.NameAr, usage.RecordCount, usage.ChildCount)
                : Text.Format("Lookup_DisableConfirm", court.NameAr);
            // The message shows the counts when the court is in use. Whether it is in use is also
            // passed to the dialog.
            if (!Dialogs.Confirm(T("Lookup_DisableTitle"), message, T("Common_Disable"), usage.Total > 0)) return;
        }
        // Negating IsActive makes this one call serve both directions.
        if (Check(await _lookups.SetActiveAsync("Courts", court.Id, !court.IsActive))) await ReloadAsync();
    });

    // -- Circuits ------------------------------------------------------------

    [RelayCommand]
    private Task AddCircuitAsync() => RunAsync(async () =>
    {
        if (Selected == null) return;
        var values = Dialogs.Prompt(
            T("Courts_AddCircuit"), Selected.Name,
            new[] { new PromptField(T("Lookup_NameAr"), PromptFieldKind.Text, true, null), new PromptField(T("Lookup_NameEn"), PromptFieldKind.Text, false, null) },
            T("Common_Add"));
        // A null result means the prompt was dismissed, and nothing is saved. Otherwise values[0]
        // and values[1] follow the field order: Arabic name, then English.
        if (values == null) return;
        var created = await _lookups.AddAsync("Circuits",
            new LookupItemInput { NameAr = values[0], NameEn = values[1], ParentId = Selected.Id });
        if (Check(created)) await ReloadAsync();
    });

    [RelayCommand]
    private Task RenameCircuitAsync(CircuitRow row) => RunAsync(async () =>
    {
        var values = Dialogs.Prompt(
            T("Courts_RenameCircuit"), row.Name,
            new[] { new PromptField(T("Lookup_NameAr"), PromptFieldKind.Text, true, row.Item.NameAr), new PromptField(T("Lookup_NameEn"), PromptFieldKind.Text, false, row.Item.NameEn) },
            T("Common_Save"));
        if (values == null) return;
        var updated = await _lookups.UpdateAsync("Circuits", row.Item.Id,
            new LookupItemInput { NameAr = values[0], NameEn = values[1], ParentId = row.Item.ParentId });
        if (Check(updated)) await ReloadAsync();
    });

    [RelayCommand]
    private Task ToggleCircuitAsync(CircuitRow row) => RunAsync(async () =>
    {
        // Follows the same confirm-then-toggle rule as ToggleCourtAsync, using the row's own
        // active flag.
        if (row.IsActive)
        {
            var usage = await _lookups.GetUsageAsync("Circuits", row.Item.Id);
            var message = usage.Total > 0
                ? Text.Format("Lookup_DisableInUse", row.Item.NameAr, usage.RecordCount, usage.ChildCount)
                : Text.Format("Lookup_DisableConfirm", row.Item.NameAr);
            if (!Dialogs.Confirm(T("Lookup_DisableTitle"), message, T("Common_Disable"), usage.Total > 0)) return;
        }
        if (Check(await _lookups.SetActiveAsync("Circuits", row.Item.Id, !row.IsActive))) await ReloadAsync();
    });

    /// <summary>Print the whole directory grouped by litigation degree.</summary>
    [RelayCommand]
    private void Print()
    {
        // The print reads Groups as currently loaded, so inactive courts appear only when
        // IncludeInactive is on.
        var doc = _print.NewDocument().Title(T("Nav_Courts"));
        foreach (var group in Groups)
        {
            doc.Section(group.Title);
            // Only active circuits are listed, joined with an Arabic comma. The widths are
            // relative, so the circuits column gets 3 of the 9.7 total.
            doc.Grid(
                new[] { T("Field_Court"), T("Field_CourtType"), T("Field_Address"), T("Field_Phone"), T("Courts_Circuits") },
                group.Courts.Select(c => (IReadOnlyList<string>)new[]
                {
                    c.Name, c.TypeName, c.Node.Info.Address, c.Node.Info.Phone,
                    string.Join("، ", c.Node.Circuits.Where(x => x.IsActive).Select(x => x.DisplayName(_localization.IsArabic))),
                }).ToList(),
                widths: new[] { 2d, 1.5, 2d, 1.2, 3d });
        }
        // The document is shown in a preview rather than sent straight to a printer.
        _print.Preview(T("Nav_Courts"), doc);
    }
}
