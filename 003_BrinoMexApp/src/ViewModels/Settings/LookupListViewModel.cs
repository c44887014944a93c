/*
 * Shows one reference list as a searchable, filterable grid and keeps its add/edit form,
 * enable/disable and reorder actions in step with the lookup service. ReloadAsync fetches the list
 * and any parent lists, turns each item into a numbered row with resolved parent names, and keeps
 * them all in _all. ApplyFilter then rebuilds the visible Items from _all. Add and Edit fill the
 * editor fields, and SaveAsync turns those fields into one service call. Every successful change
 * (save, toggle or move) reloads everything, so row numbers, parent names and counts are always
 * recomputed from the service rather than patched in place.
 */
using System.Collections.ObjectModel;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Modules;
using BrinoMex.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Settings;

/// <summary>
/// مدير البيانات المرجعية — قائمة منبثقة واحدة يعمل بها المدير لكل قوائم الجداول المرجعية.
/// القائمة التي يعمل بها تحدّدها <see cref="LookupListDefinition"/>: العناصر وحقولها والجداول الأب.
/// </summary>
public sealed partial class LookupListViewModel : ViewModelBase, IPageViewModel
{
    /// <summary>
    /// The first colour is the default for new items when the list supports colours; PickColor
    /// itself accepts any string the view passes.
    /// </summary>
    public static readonly IReadOnlyList<string> PaletteColors =
    [
        "#2563EB", "#0E7490", "#7C3AED", "#9D174D", "#B45309",
        "#B91C1C", "#15803D", "#1E3A8A", "#4B5563", "#6B7280",
    ];

    private readonly ILookupService _lookups;
    private readonly LocalizationService _localization;

    /// <summary>
    /// Full, unfiltered row set in service order; only ReloadAsync replaces it, and Items is always
    /// rebuilt from it.
    /// </summary>
    private List<LookupRowViewModel> _all = [];

    public LookupListViewModel(
        UiContext ui,
        LookupListDefinition definition,
        ILookupService lookups,
        IModuleService modules,
        LocalizationService localization)
        : base(ui)
    {
        _lookups = lookups;
        _localization = localization;
        Definition = definition;
        var ar = localization.IsArabic;

        Title = definition.DisplayName(ar);
        ModuleName = ModuleCatalog.Find(definition.ModuleKey)?.DisplayName(ar) ?? "";
        // True only when some module status has the same key and reports itself implemented; a key
        // with no status gives false.
        ModuleImplemented = modules.GetStatuses().Any(s => s.Definition.Key == definition.ModuleKey && s.IsImplemented);
        // Empty when the list has no parent, which goes with HasParent being false.
        ParentLabel = definition.ParentListKey is { } pk ? LookupCatalog.Get(pk).DisplayName(ar) : "";
        SecondaryParentLabel = definition.SecondaryParentListKey is { } sk ? LookupCatalog.Get(sk).DisplayName(ar) : "";
    }

    public LookupListDefinition Definition { get; }
    public string Title { get; }
    public string ModuleName { get; }
    public bool ModuleImplemented { get; }

    public bool HasParent => Definition.ParentListKey is not null;
    public bool HasSecondaryParent => Definition.SecondaryParentListKey is not null;
    public string ParentLabel { get; }
    public string SecondaryParentLabel { get; }
    public bool SupportsFinal => Definition.SupportsFinalFlag;
    public bool SupportsColor => Definition.SupportsColor;

    public IReadOnlyList<string> Palette => PaletteColors;

    public ObservableCollection<LookupRowViewModel> Items { get; } = [];
    public ObservableCollection<LookupOption> ParentOptions { get; } = [];
    public ObservableCollection<LookupOption> SecondaryParentOptions { get; } = [];

    // ---- البحث والفلتر ----

    [ObservableProperty]
    private string _search = "";

    [ObservableProperty]
    private bool _showInactive = true;

    [ObservableProperty]
    private int _activeCount;

    [ObservableProperty]
    private int _totalCount;

    // ---- نموذج الإضافة/التعديل ----

    [ObservableProperty]
    private bool _isEditorOpen;

    [ObservableProperty]
    private Guid? _editingId;

    [ObservableProperty]
    private string _editorTitle = "";

    [ObservableProperty]
    private string _editNameAr = "";

    [ObservableProperty]
    private string _editNameEn = "";

    [ObservableProperty]
    private LookupOption? _editParent;

    [ObservableProperty]
    private LookupOption? _editSecondaryParent;

    [ObservableProperty]
    private bool _editIsFinal;

    /// <summary>اللون المختار للعنصر — <c>null</c> إذا لم يُختر لون.</summary>
    [ObservableProperty]
    private string? _editColor;

    // ---- التحميل والفلترة ----

    public Task LoadAsync() => RunAsync(ReloadAsync);

    private async Task ReloadAsync()
    {
        var ar = _localization.IsArabic;
        var items = await _lookups.GetItemsAsync(Definition.Key, includeInactive: true);
        // A list without a parent uses an empty collection, so Name below yields null for every
        // row.
        var parents = Definition.ParentListKey is { } pk ? await _lookups.GetItemsAsync(pk, includeInactive: true) : [];
        var seconds = Definition.SecondaryParentListKey is { } sk ? await _lookups.GetItemsAsync(sk, includeInactive: true) : [];

        // Returns null when the id is null or not in the list, since a null Guid? never equals an
        // item's Id; a disabled parent gets the short "disabled" suffix so the grid shows that it
        // still points at it.
        string? Name(IReadOnlyList<LookupItem> list, Guid? id)
        {
            var found = list.FirstOrDefault(x => x.Id == id);
            return found is null ? null : found.IsActive ? found.DisplayName(ar) : $"{found.DisplayName(ar)} ({T("Common_DisabledShort")})";
        }

        // Numbers are 1-based and follow the service order before any filtering, so the third item
        // stays "3" even when a search hides the first two.
        var position = 1;
        _all = items.Select(i => new LookupRowViewModel(i, position++, Name(parents, i.ParentId), Name(seconds, i.SecondaryParentId))).ToList();
        // Both counts cover all rows and are not affected by the search or the inactive toggle.
        TotalCount = _all.Count;
        ActiveCount = _all.Count(r => r.IsActive);
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Surrounding spaces are ignored, and a blank term turns off the text filter entirely.
        var term = Search.Trim();
        Items.Clear();
        foreach (var row in _all)
        {
            if (!ShowInactive && !row.IsActive)
                continue;
            // A row is kept if the term appears in any of the two names or the two parent names,
            // without regard to case; a missing parent name counts as no match.
            if (term.Length > 0
                && !row.NameAr.Contains(term, StringComparison.OrdinalIgnoreCase)
                && !row.NameEn.Contains(term, StringComparison.OrdinalIgnoreCase)
                && !(row.ParentName?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                && !(row.SecondaryParentName?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false))
                continue;
            Items.Add(row);
        }
    }

    /// <summary>
    /// Filtering works on _all in memory, so typing never calls the service.
    /// </summary>
    partial void OnSearchChanged(string value) => ApplyFilter();

    partial void OnShowInactiveChanged(bool value) => ApplyFilter();

    // ---- الإضافة والتعديل والحفظ ----

    [RelayCommand]
    private Task AddAsync() => RunAsync(async () =>
    {
        // Options must be loaded first because EditParent and EditSecondaryParent are chosen from
        // them; a new item has no current parents to keep.
        await LoadParentOptionsAsync(null, null);
        EditingId = null;
        EditorTitle = Text.Format("Lookup_AddTitle", Title);
        EditNameAr = EditNameEn = "";
        // Defaults to the first option, or null when there is no parent list or it is empty.
        EditParent = ParentOptions.FirstOrDefault();
        EditSecondaryParent = SecondaryParentOptions.FirstOrDefault();
        EditIsFinal = false;
        // Lists without colour support send a null colour.
        EditColor = SupportsColor ? PaletteColors[0] : null;
        SuccessMessage = null;
        IsEditorOpen = true;
    });

    [RelayCommand]
    private Task EditAsync(LookupRowViewModel row) => RunAsync(async () =>
    {
        await LoadParentOptionsAsync(row.Item.ParentId, row.Item.SecondaryParentId);
        EditingId = row.Id;
        // The title always uses the Arabic name, whatever the interface language.
        EditorTitle = Text.Format("Lookup_EditTitle", row.NameAr);
        EditNameAr = row.NameAr;
        EditNameEn = row.NameEn;
        // If the stored parent is not among the loaded options, the selection stays null and a
        // save sends no parent.
        EditParent = ParentOptions.FirstOrDefault(o => o.Id == row.Item.ParentId);
        EditSecondaryParent = SecondaryParentOptions.FirstOrDefault(o => o.Id == row.Item.SecondaryParentId);
        EditIsFinal = row.IsFinal;
        EditColor = row.Color;
        SuccessMessage = null;
        IsEditorOpen = true;
    });

    [RelayCommand]
    private void PickColor(string color) => EditColor = color;

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditorOpen = false;
        // Field values are left as they are; the next Add or Edit overwrites all of them.
        ErrorMessage = null;
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        var input = new LookupItemInput
        {
            NameAr = EditNameAr,
            NameEn = EditNameEn,
            ParentId = EditParent?.Id,
            SecondaryParentId = EditSecondaryParent?.Id,
            IsFinal = EditIsFinal,
            Color = EditColor,
        };

        // A null EditingId, set by AddAsync, means a new item; otherwise the edited item's id is
        // updated.
        OperationResult result = EditingId is { } id
            ? await _lookups.UpdateAsync(Definition.Key, id, input)
            : await _lookups.AddAsync(Definition.Key, input);

        // When Check reports failure, returning here leaves the editor open with the entered
        // values.
        if (!Check(result))
            return;

        IsEditorOpen = false;
        SuccessMessage = T("Common_Saved");
        // A reload is needed so the new or changed row gets its number and parent names.
        await ReloadAsync();
    });

    /// <summary>
    /// يعبّئ قائمتي خيارات الجداول الأب ملازمًا الجداول النشطة —
    /// ويُضيف عنصر العنصر الحالي إن كان مُعطَّلاً حتى يبقى اختياره ظاهرًا ومعروفًا الحالة.
    /// </summary>
    private async Task LoadParentOptionsAsync(Guid? currentParent, Guid? currentSecondary)
    {
        var ar = _localization.IsArabic;
        ParentOptions.Clear();
        SecondaryParentOptions.Clear();
        // Disabled entries get the same suffix as in the grid, so a kept disabled parent is
        // recognisable in the picker.
        if (Definition.ParentListKey is { } pk)
            foreach (var p in await _lookups.GetSelectableItemsAsync(pk, currentParent))
                ParentOptions.Add(new LookupOption(p.Id, p.IsActive ? p.DisplayName(ar) : $"{p.DisplayName(ar)} ({T("Common_DisabledShort")})"));
        if (Definition.SecondaryParentListKey is { } sk)
            foreach (var s in await _lookups.GetSelectableItemsAsync(sk, currentSecondary))
                SecondaryParentOptions.Add(new LookupOption(s.Id, s.IsActive ? s.DisplayName(ar) : $"{s.DisplayName(ar)} ({T("Common_DisabledShort")})"));
    }

    // ---- التعطيل والتفعيل والترتيب ----

    [RelayCommand]
    private Task ToggleActiveAsync(LookupRowViewModel row) => RunAsync(async () =>
    {
        // Only disabling asks for confirmation; enabling goes straight to the service.
        if (row.IsActive)
        {
            var usage = await _lookups.GetUsageAsync(Definition.Key, row.Id);
            // Items still used by records or child items get a message with both counts and a
            // destructive-styled confirm button.
            var message = usage.Total > 0
                ? Text.Format("Lookup_DisableInUse", row.NameAr, usage.RecordCount, usage.ChildCount)
                : Text.Format("Lookup_DisableConfirm", row.NameAr);
            if (!Dialogs.Confirm(T("Lookup_DisableTitle"), message, T("Common_Disable"), destructive: usage.Total > 0))
                return;
        }

        // The new state is the opposite of the row's current flag; the reload then shows the
        // stored result.
        var result = await _lookups.SetActiveAsync(Definition.Key, row.Id, !row.IsActive);
        if (Check(result))
        {
            SuccessMessage = T("Common_Saved");
            await ReloadAsync();
        }
    });

    [RelayCommand]
    private Task MoveUpAsync(LookupRowViewModel row) => MoveAsync(row, -1);

    [RelayCommand]
    private Task MoveDownAsync(LookupRowViewModel row) => MoveAsync(row, 1);

    /// <summary>
    /// A delta of -1 moves the item one place up and +1 one place down; the reload renumbers every
    /// row to the new order.
    /// </summary>
    private Task MoveAsync(LookupRowViewModel row, int delta) => RunAsync(async () =>
    {
        var result = await _lookups.MoveAsync(Definition.Key, row.Id, delta);
        if (Check(result))
            await ReloadAsync();
    });
}
