/*
 * Lookup lists are loaded from the store into an in-memory cache the first time they are asked
 * for, and are seeded from the default configuration when the store has nothing for them. Read
 * methods return the results of Clone, not the cached objects. Each change runs the same sequence:
 * check permission, validate, edit the cached list under one semaphore, save the whole list, write
 * an audit entry, then raise ListChanged. Child lists point into parent lists through ParentId and
 * SecondaryParentId, and LookupCatalog defines those links. The links drive validation, usage
 * counts and the two-pass restore of defaults.
 */
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Common;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.Configuration;

public sealed partial class LookupService : ILookupService
{
    /// <summary>
    /// Applied to the trimmed input before inner whitespace is collapsed, so runs of spaces inside
    /// a name still count toward the limit.
    /// </summary>
    public const int MaxNameLength = 100;
    private const string Area = "Configuration";

    private readonly ILookupStore _store;
    private readonly IEnumerable<ILookupUsageProvider> _usage;
    private readonly IAuthorizationService _authz;
    private readonly IAuditService _audit;
    private readonly ITextProvider _text;
    /// <summary>
    /// Keyed by list key. It holds the same list instances that the mutating methods edit in place
    /// and pass to the store, so a successful save leaves the cache and the store in step.
    /// </summary>
    private readonly Dictionary<string, List<LookupItem>> _cache = new();
    /// <summary>
    /// A single non-reentrant gate for store writes and first loads. Nested loads during default
    /// seeding must therefore use LoadUnlockedAsync rather than LoadAsync.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public LookupService(ILookupStore store, IEnumerable<ILookupUsageProvider> usageProviders, IAuthorizationService authz, IAuditService audit, ITextProvider text)
    {
        _store = store;
        _usage = usageProviders;
        _authz = authz;
        _audit = audit;
        _text = text;
    }

    /// <summary>
    /// Raised with the affected list key after the lock is released, once per successful change; a
    /// no-op change does not raise it.
    /// </summary>
    public event EventHandler<string>? ListChanged;

    public IReadOnlyList<LookupListDefinition> Definitions => LookupCatalog.All;

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial Regex ColorPattern();

    /// <summary>
    /// The global "settings.manage" permission allows every list. Otherwise only lists whose
    /// ModuleKey is "courts" can be managed, and they need the courts "create" permission when
    /// adding or "edit" for any other change.
    /// </summary>
    private bool CanManage(LookupListDefinition def, bool create)
        => _authz.Has("settings.manage") || (def.ModuleKey == "courts" && _authz.Can("courts", create ? "create" : "edit"));

    /// <summary>
    /// Used only for comparisons. It trims, collapses each whitespace run to one space and
    /// upper-cases invariantly, so "  Cairo   court " becomes "CAIRO COURT"; null becomes an empty
    /// string.
    /// </summary>
    public static string Normalize(string? value) => Whitespace().Replace((value ?? "").Trim(), " ").ToUpperInvariant();

    /// <summary>
    /// Touching every list here seeds any list the store lacks. BuildDefaultsAsync loads parent
    /// lists on its own, so catalog order does not affect parent links.
    /// </summary>
    public async Task EnsureInitializedAsync()
    {
        foreach (var def in LookupCatalog.All)
            await LoadAsync(def.Key);
    }

    public async Task<IReadOnlyList<LookupItem>> GetItemsAsync(string listKey, bool includeInactive = false)
    {
        var items = await LoadAsync(listKey);
        // Ordered by SortOrder, which is shared by active and inactive items.
        return items.Where(i => includeInactive || i.IsActive).OrderBy(i => i.SortOrder).Select(i => i.Clone()).ToList();
    }

    public async Task<IReadOnlyList<LookupItem>> GetSelectableItemsAsync(string listKey, Guid? currentValue = null, Guid? parentId = null)
    {
        var items = await LoadAsync(listKey);
        // The current value is kept even when it is inactive or sits under another parent, so a
        // form can still show a stored choice. A null parentId turns off parent filtering.
        return items
            .Where(i => (i.IsActive && (parentId == null || i.ParentId == parentId)) || i.Id == currentValue)
            .OrderBy(i => i.SortOrder).Select(i => i.Clone()).ToList();
    }

    public async Task<LookupItem?> GetItemAsync(string listKey, Guid id)
        => (await LoadAsync(listKey)).FirstOrDefault(i => i.Id == id)?.Clone();

    public async Task<OperationResult<LookupItem>> AddAsync(string listKey, LookupItemInput input)
    {
        var def = LookupCatalog.Get(listKey);
        if (!CanManage(def, true))
            return OperationResult<LookupItem>.Fail(_text.Get("Err_Forbidden"));

        var items = await LoadAsync(listKey);
        var validation = await ValidateAsync(def, items, null, input, true);
        if (!validation.Success)
            return OperationResult<LookupItem>.From(validation);

        // Places the new item after the highest existing order: orders 1, 2, 5 give 6, and an
        // empty list starts at 1.
        var item = new LookupItem { SortOrder = items.Count == 0 ? 1 : items.Max(i => i.SortOrder) + 1 };
        Apply(def, item, input);
        await _lock.WaitAsync();
        try
        {
            items.Add(item);
            await _store.SaveAsync(listKey, items);
        }
        finally { _lock.Release(); }
        // The audit text uses the Arabic names of the list and the item.
        await _audit.LogAsync("Create", Area, _text.Format("Audit_LookupAdded", def.NameAr, item.NameAr), item.Id.ToString());
        ListChanged?.Invoke(this, listKey);
        return OperationResult<LookupItem>.Ok(item.Clone());
    }

    public async Task<OperationResult> UpdateAsync(string listKey, Guid id, LookupItemInput input)
    {
        var def = LookupCatalog.Get(listKey);
        if (!CanManage(def, false))
            return OperationResult.Fail(_text.Get("Err_Forbidden"));

        var items = await LoadAsync(listKey);
        var item = items.FirstOrDefault(i => i.Id == id);
        if (item == null)
            return OperationResult.Fail(_text.Get("Err_NotFound"));

        // Passing the item excludes it from its own duplicate check. With requireActiveParents
        // false, an item under a disabled parent can still be edited, provided that parent still
        // exists.
        var validation = await ValidateAsync(def, items, item, input, false);
        if (!validation.Success)
            return validation;

        // Captured before Apply overwrites it, so the audit entry can show both the old and the
        // new name.
        var oldName = item.NameAr;
        await _lock.WaitAsync();
        try
        {
            Apply(def, item, input);
            item.UpdatedAt = DateTime.Now;
            await _store.SaveAsync(listKey, items);
        }
        finally { _lock.Release(); }
        await _audit.LogAsync("Update", Area, _text.Format("Audit_LookupUpdated", def.NameAr, oldName, item.NameAr), item.Id.ToString());
        ListChanged?.Invoke(this, listKey);
        return OperationResult.Ok();
    }

    public async Task<OperationResult> SetActiveAsync(string listKey, Guid id, bool active)
    {
        var def = LookupCatalog.Get(listKey);
        if (!CanManage(def, false))
            return OperationResult.Fail(_text.Get("Err_Forbidden"));

        var items = await LoadAsync(listKey);
        var item = items.FirstOrDefault(i => i.Id == id);
        if (item == null)
            return OperationResult.Fail(_text.Get("Err_NotFound"));
        // Requesting the current state succeeds without a save, an audit entry or an event.
        if (item.IsActive == active)
            return OperationResult.Ok();

        if (active)
        {
            // Re-enabling needs every referenced parent to be active, and no other active item
            // under the same ParentId may share the normalized Arabic name.
            if (!await ParentsActiveAsync(def, item.ParentId, item.SecondaryParentId))
                return OperationResult.Fail(_text.Get("Err_ParentDisabled"));
            if (items.Any(o => o.Id != item.Id && o.IsActive && o.ParentId == item.ParentId
                && Normalize(o.NameAr) == Normalize(item.NameAr)))
                return OperationResult.Fail(_text.Get("Err_DuplicateName"));
        }

        await _lock.WaitAsync();
        try
        {
            item.IsActive = active;
            item.UpdatedAt = DateTime.Now;
            await _store.SaveAsync(listKey, items);
        }
        finally { _lock.Release(); }
        await _audit.LogAsync(active ? "Enable" : "Disable", Area, _text.Format(active ? "Audit_LookupEnabled" : "Audit_LookupDisabled", def.NameAr, item.NameAr), item.Id.ToString());
        ListChanged?.Invoke(this, listKey);
        return OperationResult.Ok();
    }

    public async Task<OperationResult> MoveAsync(string listKey, Guid id, int delta)
    {
        var def = LookupCatalog.Get(listKey);
        if (!CanManage(def, false))
            return OperationResult.Fail(_text.Get("Err_Forbidden"));

        var items = await LoadAsync(listKey);
        // Reordering covers inactive items too, using the same SortOrder sequence that
        // GetItemsAsync uses.
        var ordered = items.OrderBy(i => i.SortOrder).ToList();
        var index = ordered.FindIndex(i => i.Id == id);
        if (index < 0)
            return OperationResult.Fail(_text.Get("Err_NotFound"));
        // The target is clamped to the list bounds. With four items, index 1 and delta -5 give
        // target 0; a move already at an edge becomes a no-op.
        var target = Math.Clamp(index + delta, 0, ordered.Count - 1);
        if (target == index)
            return OperationResult.Ok();

        await _lock.WaitAsync();
        try
        {
            var moved = ordered[index];
            ordered.RemoveAt(index);
            ordered.Insert(target, moved);
            // Renumbers from 1 with no gaps. The objects in ordered are the cached items, so items
            // is what gets saved.
            for (var i = 0; i < ordered.Count; i++)
                ordered[i].SortOrder = i + 1;
            await _store.SaveAsync(listKey, items);
        }
        finally { _lock.Release(); }
        await _audit.LogAsync("Reorder", Area, _text.Format("Audit_LookupReordered", def.NameAr), id.ToString());
        ListChanged?.Invoke(this, listKey);
        return OperationResult.Ok();
    }

    /// <summary>
    /// Records are summed over every usage provider. Children counts only active items in dependent
    /// lists whose primary or secondary parent link, whichever belongs to this list, holds this id.
    /// </summary>
    public async Task<LookupUsage> GetUsageAsync(string listKey, Guid id)
    {
        var records = 0;
        foreach (var provider in _usage)
            records += await provider.CountUsagesAsync(listKey, id);

        var children = 0;
        foreach (var child in LookupCatalog.ChildrenOf(listKey))
        {
            var items = await LoadAsync(child.Key);
            children += items.Count(c => c.IsActive && ((child.ParentListKey == listKey && c.ParentId == id)
                || (child.SecondaryParentListKey == listKey && c.SecondaryParentId == id)));
        }

        return new LookupUsage(records, children);
    }

    public async Task RestoreDefaultsAsync()
    {
        var retainedRefs = new Dictionary<string, HashSet<Guid>>();
        var restored = new Dictionary<string, List<LookupItem>>();
        // First pass, in reverse catalog order. Each child list records which parent ids its kept
        // custom items still use, before the parent list is rebuilt; this works when the catalog
        // lists parents before children.
        foreach (var def in LookupCatalog.All.Reverse())
        {
            var current = await LoadAsync(def.Key);
            var result = new List<LookupItem>();
            var order = 1;
            foreach (var defaultItem in DefaultConfiguration.For(def.Key))
            {
                // Matching on Code reuses the existing item and its Id, so records and child links
                // that point at it stay valid. Defaults missing from the list are created fresh.
                var item = current.FirstOrDefault(i => i.Code == defaultItem.Code) ?? new LookupItem { Code = defaultItem.Code };
                item.NameAr = defaultItem.NameAr;
                item.NameEn = defaultItem.NameEn;
                item.IsActive = true;
                item.IsFinal = defaultItem.IsFinal;
                item.Color = defaultItem.Color;
                item.SortOrder = order++;
                item.UpdatedAt = DateTime.Now;
                result.Add(item);
            }

            // Stays null when no child list has registered references for this list.
            retainedRefs.TryGetValue(def.Key, out var referencedByChildren);
            // Items not matched by a default are dropped, unless a usage provider counts them or a
            // kept child item refers to them. Those that stay are disabled and placed after the
            // defaults.
            foreach (var item in current.Where(i => result.All(r => r.Id != i.Id)))
            {
                var usage = 0;
                foreach (var provider in _usage)
                    usage += await provider.CountUsagesAsync(def.Key, item.Id);
                if (usage <= 0 && referencedByChildren?.Contains(item.Id) != true)
                    continue;

                item.IsActive = false;
                item.SortOrder = order++;
                result.Add(item);
            }

            restored[def.Key] = result;
            // Only custom items (null Code) add references, because coded items get their parent
            // ids re-resolved from the defaults in the second pass.
            if (def.ParentListKey is { } parentKey)
                AddRefs(retainedRefs, parentKey, result.Where(i => i.Code == null).Select(i => i.ParentId));
            if (def.SecondaryParentListKey is { } secondaryKey)
                AddRefs(retainedRefs, secondaryKey, result.Where(i => i.Code == null).Select(i => i.SecondaryParentId));
        }

        // Second pass, in catalog order. Every key is already in restored, so each default's
        // ParentCode and SecondaryParentCode resolve to the Id of the matching restored parent
        // item.
        foreach (var def in LookupCatalog.All)
        {
            var defaults = DefaultConfiguration.For(def.Key);
            foreach (var item in restored[def.Key].Where(i => i.Code != null))
            {
                var defaultItem = defaults.FirstOrDefault(d => d.Code == item.Code);
                if (defaultItem == null)
                    continue;
                if (def.ParentListKey is { } parentKey && defaultItem.ParentCode != null)
                    item.ParentId = restored[parentKey].First(d => d.Code == defaultItem.ParentCode).Id;
                if (def.SecondaryParentListKey is { } secondaryKey && defaultItem.SecondaryParentCode != null)
                    item.SecondaryParentId = restored[secondaryKey].First(d => d.Code == defaultItem.SecondaryParentCode).Id;
            }
        }

        // Saves each list and replaces its cache entry inside one lock hold, so the cache now
        // holds the restored lists.
        await _lock.WaitAsync();
        try
        {
            foreach (var def in LookupCatalog.All)
            {
                await _store.SaveAsync(def.Key, restored[def.Key]);
                _cache[def.Key] = restored[def.Key];
            }
        }
        finally { _lock.Release(); }
        foreach (var def in LookupCatalog.All)
            ListChanged?.Invoke(this, def.Key);
    }

    /// <summary>
    /// Creates the set on first use, so a parent key may end up with an empty set; null ids are
    /// skipped.
    /// </summary>
    private static void AddRefs(Dictionary<string, HashSet<Guid>> map, string key, IEnumerable<Guid?> ids)
    {
        if (!map.TryGetValue(key, out var set))
            map[key] = set = [];
        foreach (var id in ids)
            if (id is { } value) set.Add(value);
    }

    /// <summary>
    /// Collapses whitespace but keeps the casing. Parent ids, the final flag and the color are
    /// stored only when the list definition supports them, and a color such as " #a1b2c3 " is
    /// stored as "#A1B2C3". It runs only after validation, which reports a missing Arabic name.
    /// </summary>
    private static void Apply(LookupListDefinition def, LookupItem item, LookupItemInput input)
    {
        item.NameAr = Whitespace().Replace(input.NameAr.Trim(), " ");
        item.NameEn = Whitespace().Replace((input.NameEn ?? "").Trim(), " ");
        item.ParentId = def.ParentListKey == null ? null : input.ParentId;
        item.SecondaryParentId = def.SecondaryParentListKey == null ? null : input.SecondaryParentId;
        item.IsFinal = def.SupportsFinalFlag && input.IsFinal;
        item.Color = def.SupportsColor && !string.IsNullOrWhiteSpace(input.Color) ? input.Color.Trim().ToUpperInvariant() : null;
    }

    /// <summary>
    /// Collects every error instead of stopping at the first, so the caller sees all problems at
    /// once.
    /// </summary>
    private async Task<OperationResult> ValidateAsync(LookupListDefinition def, List<LookupItem> items, LookupItem? existing, LookupItemInput input, bool requireActiveParents)
    {
        var result = new OperationResult();
        var nameAr = Normalize(input.NameAr);
        var nameEn = Normalize(input.NameEn);
        if (nameAr.Length == 0)
            result.Errors.Add(_text.Get("Err_NameArRequired"));
        if (input.NameAr?.Trim().Length > MaxNameLength || input.NameEn?.Trim().Length > MaxNameLength)
            result.Errors.Add(_text.Format("Err_NameTooLong", MaxNameLength));

        // A parent id supplied for a list without a parent is ignored, both here and in the
        // sibling check below.
        var parentId = def.ParentListKey == null ? null : input.ParentId;
        if (def.ParentListKey is { } parentKey)
        {
            if (parentId == null)
                result.Errors.Add(_text.Format("Err_ParentRequired", LookupCatalog.Get(parentKey).DisplayName(_text.IsArabic)));
            else if (await GetItemAsync(parentKey, parentId.Value) == null)
                result.Errors.Add(_text.Get("Err_NotFound"));
        }

        if (def.SecondaryParentListKey is { } secondaryKey)
        {
            if (input.SecondaryParentId == null)
                result.Errors.Add(_text.Format("Err_ParentRequired", LookupCatalog.Get(secondaryKey).DisplayName(_text.IsArabic)));
            else if (await GetItemAsync(secondaryKey, input.SecondaryParentId.Value) == null)
                result.Errors.Add(_text.Get("Err_NotFound"));
        }

        // Only adding requires active parents. The lookups run only while no earlier error has
        // made the result fail, so they never run against a missing parent.
        if (requireActiveParents && result.Success && !await ParentsActiveAsync(def, parentId, def.SecondaryParentListKey == null ? null : input.SecondaryParentId))
            result.Errors.Add(_text.Get("Err_ParentDisabled"));

        if (def.SupportsColor && !string.IsNullOrWhiteSpace(input.Color) && !ColorPattern().IsMatch(input.Color.Trim()))
            result.Errors.Add(_text.Get("Err_ColorFormat"));

        // Siblings share the same ParentId, include inactive items and leave out the item being
        // edited; the secondary parent plays no part. An English duplicate is reported only when
        // the Arabic name does not clash.
        var siblings = items.Where(i => i.Id != existing?.Id && i.ParentId == parentId).ToList();
        if (nameAr.Length > 0 && siblings.Any(i => Normalize(i.NameAr) == nameAr))
            result.Errors.Add(_text.Get("Err_DuplicateName"));
        else if (nameEn.Length > 0 && siblings.Any(i => Normalize(i.NameEn) == nameEn))
            result.Errors.Add(_text.Get("Err_DuplicateNameEn"));
        return result;
    }

    /// <summary>
    /// A null id passes. An id whose item is missing or inactive fails.
    /// </summary>
    private async Task<bool> ParentsActiveAsync(LookupListDefinition def, Guid? parentId, Guid? secondaryId)
    {
        if (def.ParentListKey is { } parentKey && parentId is { } parentValue && (await GetItemAsync(parentKey, parentValue))?.IsActive != true)
            return false;
        if (def.SecondaryParentListKey is { } secondaryKey && secondaryId is { } secondaryValue && (await GetItemAsync(secondaryKey, secondaryValue))?.IsActive != true)
            return false;
        return true;
    }

    private async Task<List<LookupItem>> LoadAsync(string listKey)
    {
        // Cache hits skip the lock. On a miss, LoadUnlockedAsync checks the cache again under the
        // lock, so concurrent first loads hit the store only once.
        if (_cache.TryGetValue(listKey, out var cached))
            return cached;
        await _lock.WaitAsync();
        try { return await LoadUnlockedAsync(listKey); }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Callers must already hold the lock. BuildDefaultsAsync calls back into this method for
    /// parent lists.
    /// </summary>
    private async Task<List<LookupItem>> LoadUnlockedAsync(string listKey)
    {
        if (_cache.TryGetValue(listKey, out var cached))
            return cached;

        var loaded = await _store.LoadAsync(listKey);
        // Null means the list was never stored, and the seeded defaults are saved at once. A
        // stored empty list is not null, so it stays empty.
        if (loaded == null)
        {
            loaded = await BuildDefaultsAsync(listKey);
            await _store.SaveAsync(listKey, loaded);
        }
        _cache[listKey] = loaded;
        return loaded;
    }

    private async Task<List<LookupItem>> BuildDefaultsAsync(string listKey)
    {
        var def = LookupCatalog.Get(listKey);
        // Parent lists are loaded or seeded first, so each default's ParentCode maps to a parent
        // Id; an unknown code leaves the link null.
        var parents = def.ParentListKey == null ? null : await LoadUnlockedAsync(def.ParentListKey);
        var secondaries = def.SecondaryParentListKey == null ? null : await LoadUnlockedAsync(def.SecondaryParentListKey);
        var order = 1;
        return DefaultConfiguration.For(listKey).Select(d => new LookupItem
        {
            Code = d.Code,
            NameAr = d.NameAr,
            NameEn = d.NameEn,
            SortOrder = order++,
            ParentId = d.ParentCode == null ? null : parents?.FirstOrDefault(p => p.Code == d.ParentCode)?.Id,
            SecondaryParentId = d.SecondaryParentCode == null ? null : secondaries?.FirstOrDefault(p => p.Code == d.SecondaryParentCode)?.Id,
            IsFinal = d.IsFinal,
            Color = d.Color
        }).ToList();
    }
}
