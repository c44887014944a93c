/*
 * Backs the settings page where custom field definitions are managed for one selected module at a
 * time. LoadAsync builds the type and module lists, keeps the earlier module selected when it can,
 * then calls ReloadAsync. ReloadAsync fetches every definition for that module, including inactive
 * ones, fills Fields with those matching Search and loads the active ones into Preview. Add and
 * Edit fill the shared Edit* editor state, and SaveAsync turns that state into a draft for the
 * service. Each service call runs through RunAsync, and the list reloads only after Check accepts
 * the result.
 */
using System.Collections.ObjectModel;
using BrinoMex.App.Controls;
using BrinoMex.App.Services;
using BrinoMex.Core.Common;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Modules;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Settings;

/// <summary>
/// CRUD for extensible-field definitions with reorder, per-type validation, search and a live preview.
/// </summary>
public sealed partial class CustomFieldsViewModel(
    UiContext ui,
    ICustomFieldService fields,
    IModuleService modules,
    LocalizationService localization) : ViewModelBase(ui), IPageViewModel
{
    private readonly ICustomFieldService _fields = fields;
    private readonly IModuleService _modules = modules;
    private readonly LocalizationService _localization = localization;

    public string Title => T("Settings_CustomFields");

    public ObservableCollection<ModuleOption> ModuleOptions { get; } = new();
    public ObservableCollection<CustomFieldRowViewModel> Fields { get; } = new();
    public ObservableCollection<FieldTypeOption> TypeOptions { get; } = new();
    /// <summary>
    /// Working copy of the dropdown choices being edited; changes reach the service only when
    /// SaveAsync builds the draft from it.
    /// </summary>
    public ObservableCollection<OptionEditViewModel> EditOptions { get; } = new();

    /// <summary>Live preview of the selected module's active fields.</summary>
    public CustomFieldsFormViewModel Preview { get; } = new();

    [ObservableProperty] private ModuleOption? _selectedModule;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private bool _isEditorOpen;
    /// <summary>
    /// Null while adding a new field, otherwise the Id of the definition being edited; SaveAsync
    /// uses it to choose AddAsync or UpdateAsync.
    /// </summary>
    [ObservableProperty] private Guid? _editingId;
    [ObservableProperty] private string _editorTitle = "";
    [ObservableProperty] private string _editLabelAr = "";
    [ObservableProperty] private string _editLabelEn = "";
    [ObservableProperty] private FieldTypeOption? _editType;
    [ObservableProperty] private bool _editRequired;
    [ObservableProperty] private string? _previewResult;
    [ObservableProperty] private bool _previewValid;

    public async Task LoadAsync() => await RunAsync(async () =>
    {
        // The language flag is read once here, so module and type names keep this language until
        // LoadAsync runs again.
        var ar = _localization.IsArabic;
        TypeOptions.Clear();
        foreach (var type in Enum.GetValues<CustomFieldType>())
        {
            TypeOptions.Add(new FieldTypeOption(type, T("FieldType_" + type)));
        }

        // The key is captured before the list is rebuilt so the same module can be reselected;
        // with no modules the selection becomes null.
        var previous = SelectedModule?.Key;
        ModuleOptions.Clear();
        IReadOnlyList<ModuleStatus> statuses = _modules.GetStatuses();
        foreach (var module in _fields.SupportedModules)
        {
            ModuleOptions.Add(new ModuleOption(
                module.Key,
                module.DisplayName(ar),
                statuses.Any(s => s.Definition.Key == module.Key && s.IsImplemented)));
        }

        // If the new option differs from the old one, the change handler also starts a reload; the
        // explicit call below covers the case where it does not.
        SelectedModule = ModuleOptions.FirstOrDefault(a => a.Key == previous) ?? ModuleOptions.FirstOrDefault();
        await ReloadAsync();
    });

    private async Task ReloadAsync()
    {
        // With no module selected, Fields and Preview keep whatever they last held.
        if (SelectedModule is null)
        {
            return;
        }

        var ar = _localization.IsArabic;
        // Inactive definitions are included so disabled fields stay listed and can be turned back
        // on.
        var all = await _fields.GetDefinitionsAsync(SelectedModule.Key, includeInactive: true);
        var term = Search.Trim();
        Fields.Clear();
        // An empty term keeps every definition; otherwise either label must contain the term,
        // ignoring case, so "ph" matches "Phone".
        foreach (var definition in all.Where(d => term.Length == 0
            || d.LabelAr.Contains(term, StringComparison.OrdinalIgnoreCase)
            || d.LabelEn.Contains(term, StringComparison.OrdinalIgnoreCase)))
        {
            Fields.Add(new CustomFieldRowViewModel(definition, T("FieldType_" + definition.FieldType), ar));
        }

        // The preview is built from the unfiltered list, so searching never hides fields from the
        // preview, and only active fields appear.
        Preview.Load(all.Where(d => d.IsActive), null, ar, T("Common_DisabledShort"));
        // Clears the last validation message because the preview fields were rebuilt.
        PreviewResult = null;
    }

    partial void OnSelectedModuleChanged(ModuleOption? value)
    {
        // SaveAsync takes ModuleKey from SelectedModule, so closing the editor here stops a draft
        // from being saved into the newly chosen module.
        IsEditorOpen = false;
        _ = RunAsync(ReloadAsync);
    }

    /// <summary>
    /// Every change to Search, such as each keystroke, triggers a full reload from the service.
    /// </summary>
    partial void OnSearchChanged(string value) => _ = RunAsync(ReloadAsync);

    [RelayCommand]
    private void Add()
    {
        EditingId = null;
        EditorTitle = T("CustomFields_AddTitle");
        EditLabelAr = EditLabelEn = "";
        EditOptions.Clear();
        // The first enum value becomes the default type; if that is Dropdown, the type change
        // handler adds one blank option.
        EditType = TypeOptions.FirstOrDefault();
        EditRequired = false;
        ErrorMessage = SuccessMessage = null;
        IsEditorOpen = true;
    }

    [RelayCommand]
    private void Edit(CustomFieldRowViewModel row)
    {
        var definition = row.Definition;
        EditingId = definition.Id;
        // The title always uses the Arabic label, whatever the interface language.
        EditorTitle = Text.Format("CustomFields_EditTitle", definition.LabelAr);
        EditLabelAr = definition.LabelAr;
        EditLabelEn = definition.LabelEn;
        EditOptions.Clear();
        // Copied options are not marked IsNew, so RemoveOption will not delete them; they can only
        // be deactivated through IsActive.
        foreach (var option in definition.Options)
        {
            EditOptions.Add(new OptionEditViewModel
            {
                Id = option.Id,
                TextAr = option.TextAr,
                TextEn = option.TextEn,
                IsActive = option.IsActive,
            });
        }

        // If no type option matches, EditType stays null and SaveAsync returns without saving.
        EditType = TypeOptions.FirstOrDefault(t => t.Type == definition.FieldType);
        EditRequired = definition.IsRequired;
        ErrorMessage = SuccessMessage = null;
        IsEditorOpen = true;
    }

    [RelayCommand]
    private void AddOption() => EditOptions.Add(new OptionEditViewModel { IsNew = true });

    [RelayCommand]
    private void RemoveOption(OptionEditViewModel option)
    {
        // Only options added during this edit can be removed; existing ones stay so the service
        // still receives them.
        if (option.IsNew)
        {
            EditOptions.Remove(option);
        }
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditorOpen = false;
        ErrorMessage = null;
    }

    [RelayCommand]
    private async Task SaveAsync() => await RunAsync(async () =>
    {
        // Returns without any message when the module or type is missing.
        if (SelectedModule is null || EditType is null)
        {
            return;
        }

        // Guid.Empty marks a definition that has not been saved yet.
        var draft = new CustomFieldDefinition
        {
            Id = EditingId ?? Guid.Empty,
            ModuleKey = SelectedModule.Key,
            LabelAr = EditLabelAr,
            LabelEn = EditLabelEn,
            FieldType = EditType.Type,
            IsRequired = EditRequired,
            Options = EditOptions.Select(o => new CustomFieldOption
            {
                Id = o.Id,
                TextAr = o.TextAr,
                TextEn = o.TextEn,
                IsActive = o.IsActive,
            }).ToList(),
        };

        OperationResult result = EditingId is null
            ? await _fields.AddAsync(draft)
            : await _fields.UpdateAsync(draft);
        // On failure the editor stays open with the entered values so they can be corrected.
        if (!Check(result))
        {
            return;
        }

        IsEditorOpen = false;
        SuccessMessage = T("Common_Saved");
        await ReloadAsync();
    });

    [RelayCommand]
    private async Task ToggleActiveAsync(CustomFieldRowViewModel row) => await RunAsync(async () =>
    {
        // Only disabling asks for confirmation; enabling goes straight to the service.
        if (row.IsActive && !Dialogs.Confirm(
            T("CustomFields_DisableTitle"),
            Text.Format("CustomFields_DisableConfirm", row.Label),
            T("Common_Disable"),
            destructive: false))
        {
            return;
        }

        // Sends the opposite of the row's current state.
        OperationResult result = await _fields.SetActiveAsync(row.Definition.Id, !row.IsActive);
        if (Check(result))
        {
            await ReloadAsync();
        }
    });

    [RelayCommand]
    private Task MoveUpAsync(CustomFieldRowViewModel row) => MoveAsync(row, -1);

    [RelayCommand]
    private Task MoveDownAsync(CustomFieldRowViewModel row) => MoveAsync(row, 1);

    /// <summary>
    /// delta is -1 for up and +1 for down; the reload then shows the order the service stored.
    /// </summary>
    private Task MoveAsync(CustomFieldRowViewModel row, int delta) => RunAsync(async () =>
    {
        OperationResult result = await _fields.MoveAsync(row.Definition.Id, delta);
        if (Check(result))
        {
            await ReloadAsync();
        }
    });

    [RelayCommand]
    private void ValidatePreview()
    {
        // Any invalid raw input stops validation here, with the date error text, before the
        // service is called.
        if (InvalidInputs.Any(Preview.Fields))
        {
            PreviewValid = false;
            PreviewResult = T("Err_InvalidDate");
            return;
        }

        // The service checks the preview's own definitions against the collected values; each
        // error goes on its own line.
        IReadOnlyList<string> errors = _fields.ValidateValues(
            Preview.Fields.Select(f => f.Definition),
            Preview.Collect());
        PreviewValid = errors.Count == 0;
        PreviewResult = PreviewValid ? T("CustomFields_PreviewValid") : string.Join(Environment.NewLine, errors);
    }

    partial void OnEditingIdChanged(Guid? value)
    {
        OnPropertyChanged("IsEditingExisting");
    }

    partial void OnEditTypeChanged(FieldTypeOption? value)
    {
        OnPropertyChanged(nameof(IsDropdown));
        OnPropertyChanged(nameof(CanBeRequired));
        // A dropdown with no choices gets one blank option; changing to another type keeps the
        // existing options.
        if (value?.Type == CustomFieldType.Dropdown && EditOptions.Count == 0)
        {
            AddOption();
        }
    }

    public bool IsDropdown => EditType?.Type == CustomFieldType.Dropdown;
    /// <summary>
    /// True while an existing field is edited; its type can no longer change.
    /// </summary>
    public bool IsEditingExisting => EditingId is not null;
    /// <summary>
    /// Checkbox fields cannot be marked required; every other type can.
    /// </summary>
    public bool CanBeRequired => EditType?.Type != CustomFieldType.Boolean;
}
