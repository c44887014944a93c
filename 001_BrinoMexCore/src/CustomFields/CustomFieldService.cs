/*
 * Keeps the custom field definitions of all modules in one settings document, which is read from
 * the store on first use and then cached. Callers change that cached instance in place. Each
 * change method first checks the settings.manage right and validates against the whole document.
 * It then applies the change and saves under a single-slot lock, writes an audit entry and raises
 * Changed with the module key. ValidateValues and FormatValue check and display entered values,
 * decoding them through CustomFieldValueCodec.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.CustomFields;

/// <summary>
/// Definition service for the custom fields: one JSON document, per-module order,
/// saves serialized by a lock.
/// </summary>
public sealed class CustomFieldService : ICustomFieldService
{
    public const string StoreKey = "CustomFields";
    private const string Area = "Configuration";
    public const int MaxLabelLength = 100;

    private readonly ISettingsStore _store;
    private readonly IAuthorizationService _authz;
    private readonly IAuditService _audit;
    private readonly ITextProvider _text;
    /// <summary>
    /// The cached document that every method reads and changes. SaveAsync always writes it whole,
    /// never only the changed field.
    /// </summary>
    private CustomFieldsDocument? _doc;
    /// <summary>
    /// Held only around the change-and-save step. Permission checks, lookups and validation all run
    /// before it, outside the lock.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public CustomFieldService(ISettingsStore store, IAuthorizationService authz,
        IAuditService audit, ITextProvider text)
    {
        _store = store;
        _authz = authz;
        _audit = audit;
        _text = text;
        SupportedModules = ModuleCatalog.All.Where(m => m.SupportsCustomFields).ToList();
    }

    public event EventHandler<string>? Changed;

    /// <summary>Modules that accept custom fields.</summary>
    public IReadOnlyList<ModuleDefinition> SupportedModules { get; }

    /// <summary>
    /// Because of ??= the store is read only on the first call, and later calls reuse the cached
    /// document.
    /// </summary>
    private async Task<CustomFieldsDocument> LoadAsync()
        => _doc ??= await _store.GetAsync<CustomFieldsDocument>(StoreKey);

    public async Task<IReadOnlyList<CustomFieldDefinition>> GetDefinitionsAsync(
        string moduleKey, bool includeInactive = false)
    {
        var doc = await LoadAsync();
        // Filters to one module, hides inactive fields unless includeInactive is true, and sorts
        // by SortOrder.
        return doc.Fields
            .Where(f => f.ModuleKey == moduleKey && (includeInactive || f.IsActive))
            .OrderBy(f => f.SortOrder).Select(f => f.Clone()).ToList();
    }

    public async Task<OperationResult<CustomFieldDefinition>> AddAsync(CustomFieldDefinition definition)
    {
        if (!_authz.Has("settings.manage"))
            return OperationResult<CustomFieldDefinition>.Fail(_text.Get("Err_Forbidden"));
        var doc = await LoadAsync();
        // Passing null for existing makes the duplicate check compare against every field of the
        // module, active or not.
        List<string> errors = Validate(doc, definition, null);
        if (errors.Count > 0) return OperationResult<CustomFieldDefinition>.Fail([.. errors]);
        var item = definition.Clone();
        item.Id = Guid.NewGuid();
        item.IsActive = true;
        Clean(item);
        // Places the new field after the highest SortOrder in its module. An empty module gives 0
        // + 1 = 1; orders 1, 2 and 5 give 6.
        item.SortOrder = doc.Fields.Where(f => f.ModuleKey == item.ModuleKey)
            .Select(f => f.SortOrder).DefaultIfEmpty(0).Max() + 1;
        item.CreatedAt = DateTime.Now;
        // The add runs under the lock right before the save, so the field joins the list only when
        // the document is written.
        await SaveWithAsync(doc, () => doc.Fields.Add(item));
        await _audit.LogAsync("Create", Area,
            _text.Format("Audit_CustomFieldAdded", item.LabelAr, ModuleName(item.ModuleKey)), item.Id.ToString());
        Changed?.Invoke(this, item.ModuleKey);
        return OperationResult<CustomFieldDefinition>.Ok(item.Clone());
    }

    public async Task<OperationResult> UpdateAsync(CustomFieldDefinition definition)
    {
        if (!_authz.Has("settings.manage"))
            return OperationResult.Fail(_text.Get("Err_Forbidden"));
        var doc = await LoadAsync();
        CustomFieldDefinition? existing = doc.Fields.FirstOrDefault(f => f.Id == definition.Id);
        if (existing is null) return OperationResult.Fail(_text.Get("Err_NotFound"));
        List<string> errors = Validate(doc, definition, existing);
        if (errors.Count > 0) return OperationResult.Fail([.. errors]);
        // Only the labels, required flag, options and UpdatedAt are copied onto the stored field.
        // Id, module, type, SortOrder and IsActive keep their stored values.
        CustomFieldDefinition updated = definition.Clone();
        Clean(updated);
        await SaveWithAsync(doc, () =>
        {
            existing.LabelAr = updated.LabelAr;
            existing.LabelEn = updated.LabelEn;
            existing.IsRequired = updated.IsRequired;
            existing.Options = updated.Options;
            existing.UpdatedAt = DateTime.Now;
        });
        await _audit.LogAsync("Update", Area,
            _text.Format("Audit_CustomFieldUpdated", existing.LabelAr, ModuleName(existing.ModuleKey)),
            existing.Id.ToString());
        Changed?.Invoke(this, existing.ModuleKey);
        return OperationResult.Ok();
    }

    public async Task<OperationResult> SetActiveAsync(Guid id, bool active)
    {
        if (!_authz.Has("settings.manage"))
            return OperationResult.Fail(_text.Get("Err_Forbidden"));
        var doc = await LoadAsync();
        CustomFieldDefinition? field = doc.Fields.FirstOrDefault(f => f.Id == id);
        if (field is null) return OperationResult.Fail(_text.Get("Err_NotFound"));
        // Asking for the current state returns Ok without saving, auditing or raising Changed.
        if (field.IsActive == active) return OperationResult.Ok();
        // Enabling fails if another active field in the same module has the same normalized Arabic
        // label. Disabling is never blocked.
        if (active && doc.Fields.Any(f => f.Id != id && f.IsActive && f.ModuleKey == field.ModuleKey
                && LookupService.Normalize(f.LabelAr) == LookupService.Normalize(field.LabelAr)))
            return OperationResult.Fail(_text.Get("Err_DuplicateName"));
        await SaveWithAsync(doc, () => { field.IsActive = active; field.UpdatedAt = DateTime.Now; });
        await _audit.LogAsync(active ? "Enable" : "Disable", Area,
            _text.Format(active ? "Audit_CustomFieldEnabled" : "Audit_CustomFieldDisabled",
                field.LabelAr, ModuleName(field.ModuleKey)), id.ToString());
        Changed?.Invoke(this, field.ModuleKey);
        return OperationResult.Ok();
    }

    public async Task<OperationResult> MoveAsync(Guid id, int delta)
    {
        if (!_authz.Has("settings.manage"))
            return OperationResult.Fail(_text.Get("Err_Forbidden"));
        var doc = await LoadAsync();
        CustomFieldDefinition? field = doc.Fields.FirstOrDefault(f => f.Id == id);
        if (field is null) return OperationResult.Fail(_text.Get("Err_NotFound"));
        List<CustomFieldDefinition> ordered = doc.Fields.Where(f => f.ModuleKey == field.ModuleKey)
            .OrderBy(f => f.SortOrder).ToList();
        int index = ordered.IndexOf(field);
        // Clamping keeps the move inside the module. With 4 fields, index 0 and delta -1 give
        // target 0, a no-op; index 1 and delta +5 give target 3.
        int target = Math.Clamp(index + delta, 0, ordered.Count - 1);
        if (target == index) return OperationResult.Ok();
        await SaveWithAsync(doc, () =>
        {
            ordered.RemoveAt(index);
            ordered.Insert(target, field);
            // Renumbers every field of the module, including inactive ones, as 1..n. This also
            // closes any gaps left in the old numbering.
            for (int i = 0; i < ordered.Count; i++) ordered[i].SortOrder = i + 1;
        });
        await _audit.LogAsync("Reorder", Area,
            _text.Format("Audit_CustomFieldsReordered", ModuleName(field.ModuleKey)), id.ToString());
        Changed?.Invoke(this, field.ModuleKey);
        return OperationResult.Ok();
    }

    /// <summary>
    /// Turns off every field in every module with one save, then raises Changed once per supported
    /// module. It runs no permission check and writes no audit entry.
    /// </summary>
    public async Task DisableAllAsync()
    {
        var doc = await LoadAsync();
        await SaveWithAsync(doc, () => { foreach (var d in doc.Fields) d.IsActive = false; });
        foreach (ModuleDefinition m in SupportedModules) Changed?.Invoke(this, m.Key);
    }

    public IReadOnlyList<string> ValidateValues(IEnumerable<CustomFieldDefinition> definitions,
        IReadOnlyDictionary<string, string?> values)
    {
        var errors = new List<string>();
        // Only active definitions are checked, so inactive ones never produce errors.
        foreach (CustomFieldDefinition def in definitions.Where(d => d.IsActive))
        {
            // Values are keyed by the definition Id as a string. A missing key leaves raw null,
            // which counts as blank.
            values.TryGetValue(def.Id.ToString(), out string? raw);
            string label = def.Label(_text.IsArabic);
            // A yes/no value is blank unless it is exactly "true". Boolean is excluded from the
            // required check, so a required yes/no field never fails here.
            bool blank = string.IsNullOrWhiteSpace(raw) || (def.FieldType == CustomFieldType.Boolean && raw != "true");
            if (def.IsRequired && blank && def.FieldType != CustomFieldType.Boolean)
            {
                errors.Add(_text.Format("Err_FieldRequired", label));
                continue;
            }
            // A blank optional value skips the type checks.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            switch (def.FieldType)
            {
                // Each case fires only when its when-guard finds the value bad. A value that
                // decodes matches no case and adds no error.
                case CustomFieldType.Number when CustomFieldValueCodec.DecodeNumber(raw) is null:
                    errors.Add(_text.Format("Err_FieldNumber", label));
                    break;
                case CustomFieldType.Date when CustomFieldValueCodec.DecodeDate(raw) is null:
                    errors.Add(_text.Format("Err_FieldDate", label));
                    break;
                // The value must parse as a Guid equal to some option Id. The option's IsActive
                // flag is not checked here.
                case CustomFieldType.Dropdown
                    when !Guid.TryParse(raw, out var optionId) || def.Options.All(o => o.Id != optionId):
                    errors.Add(_text.Format("Err_FieldOption", label));
                    break;
                // Text values are limited to 500 characters; the same 500 is passed into the
                // message.
                case CustomFieldType.Text when raw.Length > 500:
                    errors.Add(_text.Format("Err_FieldTooLong", label, 500));
                    break;
            }
        }
        return errors;
    }

    public string FormatValue(CustomFieldDefinition definition, string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // Number uses "#,0.###" with the invariant culture, so 1234.5 shows as "1,234.5" and
        // 1234.56789 as "1,234.568". A number or date that cannot be decoded is shown as its raw
        // text, while an unknown or unparsable option id shows as empty.
        return definition.FieldType switch
        {
            CustomFieldType.Number => CustomFieldValueCodec.DecodeNumber(raw)
                ?.ToString("#,0.###", System.Globalization.CultureInfo.InvariantCulture) ?? raw,
            CustomFieldType.Date => CustomFieldValueCodec.DecodeDate(raw)
                ?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? raw,
            CustomFieldType.Boolean => _text.Get(CustomFieldValueCodec.DecodeBool(raw) ? "Common_Yes" : "Common_No"),
            CustomFieldType.Dropdown => Guid.TryParse(raw, out var optionId)
                ? definition.Options.FirstOrDefault(o => o.Id == optionId)?.DisplayText(_text.IsArabic) ?? ""
                : "",
            _ => raw,
        };
    }

    // ── internals ────────────────────────────────────────────────────────

    private List<string> Validate(CustomFieldsDocument doc, CustomFieldDefinition def,
        CustomFieldDefinition? existing)
    {
        // Gathers every error instead of stopping at the first, so the caller can show them all at
        // once.
        List<string> errors = [];
        if (SupportedModules.All(m => m.Key != def.ModuleKey))
            errors.Add(_text.Get("Err_ModuleNotSupported"));
        string label = LookupService.Normalize(def.LabelAr);
        if (label.Length == 0) errors.Add(_text.Get("Err_NameArRequired"));
        // Lengths are measured on the trimmed labels, not the normalized ones. A null label skips
        // this check through ?. and the lifted comparison.
        if (def.LabelAr?.Trim().Length > MaxLabelLength || def.LabelEn?.Trim().Length > MaxLabelLength)
            errors.Add(_text.Format("Err_NameTooLong", MaxLabelLength));
        // On add, existing?.Id is null, so no field is skipped. On update, the field being edited
        // is excluded from the comparison.
        if (label.Length > 0 && doc.Fields.Any(f => f.Id != existing?.Id && f.ModuleKey == def.ModuleKey
                && LookupService.Normalize(f.LabelAr) == label))
            errors.Add(_text.Get("Err_DuplicateName"));
        if (existing is not null)
        {
            if (existing.FieldType != def.FieldType) errors.Add(_text.Get("Err_FieldTypeLocked"));
            if (existing.ModuleKey != def.ModuleKey) errors.Add(_text.Get("Err_FieldModuleLocked"));
        }
        if (def.FieldType == CustomFieldType.Dropdown)
        {
            // Options with blank Arabic text are ignored, matching Clean, which drops them before
            // saving.
            List<CustomFieldOption> options = def.Options.Where(o => !string.IsNullOrWhiteSpace(o.TextAr)).ToList();
            // Requires at least one active option that has Arabic text.
            if (options.Count(o => o.IsActive) == 0) errors.Add(_text.Get("Err_DropdownNeedsOptions"));
            if (options.GroupBy(o => LookupService.Normalize(o.TextAr)).Any(g => g.Count() > 1))
                errors.Add(_text.Get("Err_DuplicateOption"));
            // Stored options may be deactivated but not removed: each existing option Id must
            // still appear in the new list.
            if (existing is not null && existing.Options.Any(o => def.Options.All(n => n.Id != o.Id)))
                errors.Add(_text.Get("Err_OptionRemoved"));
        }
        return errors;
    }

    /// <summary>
    /// Runs only after Validate has passed, on the copy that is about to be stored.
    /// </summary>
    private static void Clean(CustomFieldDefinition def)
    {
        def.LabelAr = def.LabelAr.Trim();
        def.LabelEn = def.LabelEn?.Trim() ?? "";
        // Every type other than dropdown loses its options, so only pick-lists carry any.
        if (def.FieldType != CustomFieldType.Dropdown) { def.Options = []; }
        else
        {
            def.Options = def.Options.Where(o => !string.IsNullOrWhiteSpace(o.TextAr)).ToList();
            foreach (CustomFieldOption o in def.Options)
            {
                o.TextAr = o.TextAr.Trim();
                o.TextEn = o.TextEn?.Trim() ?? "";
            }
        }
        // Yes/no fields are never required, since an unchecked box is itself an answer.
        if (def.FieldType == CustomFieldType.Boolean) def.IsRequired = false;
    }

    private async Task SaveWithAsync(CustomFieldsDocument doc, Action mutate)
    {
        await _lock.WaitAsync();
        // The change runs inside the lock right before the save, and finally releases the lock
        // even if the save throws.
        try { mutate(); await _store.SaveAsync(StoreKey, doc); }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Gives the Arabic module name used in audit texts, falling back to the key when the catalog
    /// has no entry.
    /// </summary>
    private static string ModuleName(string key) => ModuleCatalog.Find(key)?.NameAr ?? key;
}
