/*
 * Keeps the per-section enabled flags and the sidebar visibility and order in memory, loads them
 * from the settings store under two keys and writes both back after every change. InitializeAsync
 * must run first; until then both fields hold empty settings objects, so IsEnabled returns false
 * for every key and GetStatuses returns an empty list. Normalize reconciles the stored state with
 * ModuleCatalog.All. Each mutator checks the settings.manage permission, looks up the item,
 * returns Ok without saving when nothing would change, and otherwise saves, writes an audit entry
 * and raises Changed. GetNavigation filters the ordered statuses down to what the sidebar should
 * show.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Common;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.Modules
{
    public sealed class ModuleService(
        ISettingsStore store,
        IEnumerable<ModuleImplementation> implementations,
        IAuthorizationService authz,
        IAuditService audit,
        ITextProvider text) : IModuleService
    {
        public const string ModulesKey = "ModuleSettings";
        public const string NavigationKey = "NavigationSettings";
        private const string Area = "Configuration";

        /// <summary>
        /// Keys of the injected implementations; a section can be enabled and listed yet still not
        /// available if its key is absent here. Duplicate keys collapse into one entry.
        /// </summary>
        private readonly HashSet<string> _implemented = implementations.Select(i => i.Key).ToHashSet();
        private ModuleSettings _modules = new();
        private NavigationSettings _navigation = new();

        public async Task InitializeAsync()
        {
            _modules = await store.GetAsync<ModuleSettings>(ModulesKey);
            _navigation = await store.GetAsync<NavigationSettings>(NavigationKey);
            // Saves only when Normalize reports a change, so a configuration that is already
            // consistent is not rewritten on every start.
            if (Normalize()) await SaveAsync();
        }

        /// <summary>
        /// Drops stale keys and adds catalog entries introduced after the stored
        /// configuration was written, so upgrades expose new sections automatically.
        /// </summary>
        private bool Normalize()
        {
            bool dirty = false;
            var known = ModuleCatalog.All.Select(m => m.Key).ToHashSet();
            // The compound |= always evaluates its right side, so both RemoveAll calls run even
            // after dirty is already true.
            dirty |= _modules.Modules.RemoveAll(m => !known.Contains(m.Key)) > 0;
            dirty |= _navigation.Items.RemoveAll(m => !known.Contains(m.Key)) > 0;
            foreach (var m in ModuleCatalog.All)
            {
                if (_modules.Modules.All(s => s.Key != m.Key))
                {
                    _modules.Modules.Add(new ModuleState { Key = m.Key, IsEnabled = true });
                    dirty = true;
                }
                if (_navigation.Items.All(s => s.Key != m.Key))
                {
                    // On an empty list the first catalog entry takes its DefaultOrder and every
                    // later one gets the current maximum plus one. For example, if the first entry
                    // has DefaultOrder 3, the next two get 4 and 5, and the renumbering below then
                    // turns them into 1, 2 and 3. Sections added to an existing list are appended
                    // at the end.
                    var order = _navigation.Items.Count == 0 ? m.DefaultOrder : _navigation.Items.Max(i => i.Order) + 1;
                    _navigation.Items.Add(new NavigationItemState { Key = m.Key, ShowInSidebar = true, Order = order });
                    dirty = true;
                }
            }
            // Renumbers to a contiguous 1..n. OrderBy is stable, so ties keep their list position;
            // for example, orders 2, 5, 5 become 1, 2, 3. The list holds the same item objects, so
            // the changes land in _navigation.Items while its list order stays as it was.
            var ordered = _navigation.Items.OrderBy(i => i.Order).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                if (ordered[i].Order != i + 1) { ordered[i].Order = i + 1; dirty = true; }
            }
            return dirty;
        }

        public event EventHandler? Changed;

        /// <summary>
        /// The null-forgiving Find and the throwing First rely on Normalize having left the
        /// navigation items and the module states with exactly the catalog's keys.
        /// </summary>
        public IReadOnlyList<ModuleStatus> GetStatuses() =>
            [.. _navigation.Items.OrderBy(n => n.Order)
                .Select(n =>
                {
                    var def = ModuleCatalog.Find(n.Key)!;
                    var enabled = _modules.Modules.First(m => m.Key == n.Key).IsEnabled;
                    return new ModuleStatus(def, _implemented.Contains(n.Key), enabled, n.ShowInSidebar, n.Order);
                })];

        /// <summary>
        /// An unknown key yields false.
        /// </summary>
        public bool IsEnabled(string moduleKey) =>
            _modules.Modules.FirstOrDefault(m => m.Key == moduleKey)?.IsEnabled ?? false;

        public bool IsAvailable(string moduleKey) =>
            _implemented.Contains(moduleKey) && IsEnabled(moduleKey);

        /// <summary>
        /// Filters with the authorization passed in rather than the injected one, so the caller
        /// decides whose view permission applies to each section key.
        /// </summary>
        public IReadOnlyList<ModuleDefinition> GetNavigation(IAuthorizationService authorization) =>
            [.. GetStatuses()
                .Where(s => s.IsImplemented && s.IsEnabled && s.ShowInSidebar
                            && authorization.Can(s.Definition.Key, "view"))
                .Select(s => s.Definition)];

        public async Task<OperationResult> SetEnabledAsync(string moduleKey, bool enabled)
        {
            // The permission check comes before any lookup, so an unauthorized call fails the same
            // way whether or not the key exists.
            if (!authz.Has("settings.manage")) return OperationResult.Fail(text.Get("Err_Forbidden"));
            var state = _modules.Modules.FirstOrDefault(m => m.Key == moduleKey);
            if (state is null) return OperationResult.Fail(text.Get("Err_NotFound"));
            // An unchanged value returns Ok with no save, audit entry or Changed event.
            if (state.IsEnabled == enabled) return OperationResult.Ok();
            state.IsEnabled = enabled;
            // The save happens after the in-memory flag is set and before the audit entry and
            // event; if the save throws, neither of those follows.
            await SaveAsync();
            // The audit text uses the catalog's NameAr as the section label.
            var label = ModuleCatalog.Find(moduleKey)!.NameAr;
            await audit.LogAsync(enabled ? "Enable" : "Disable", Area,
                text.Format(enabled ? "Audit_ModuleEnabled" : "Audit_ModuleDisabled", label), entityId: moduleKey);
            Changed?.Invoke(this, EventArgs.Empty);
            return OperationResult.Ok();
        }

        public async Task<OperationResult> SetSidebarVisibleAsync(string moduleKey, bool visible)
        {
            if (!authz.Has("settings.manage")) return OperationResult.Fail(text.Get("Err_Forbidden"));
            var state = _navigation.Items.FirstOrDefault(m => m.Key == moduleKey);
            if (state is null) return OperationResult.Fail(text.Get("Err_NotFound"));
            // Same no-op rule as SetEnabledAsync; a visibility change is audited under the generic
            // Update action.
            if (state.ShowInSidebar == visible) return OperationResult.Ok();
            state.ShowInSidebar = visible;
            await SaveAsync();
            var label = ModuleCatalog.Find(moduleKey)!.NameAr;
            await audit.LogAsync("Update", Area,
                text.Format(visible ? "Audit_SidebarShown" : "Audit_SidebarHidden", label), entityId: moduleKey);
            Changed?.Invoke(this, EventArgs.Empty);
            return OperationResult.Ok();
        }

        public async Task<OperationResult> MoveAsync(string moduleKey, int delta)
        {
            if (!authz.Has("settings.manage")) return OperationResult.Fail(text.Get("Err_Forbidden"));
            // Works on a copy sorted by Order; a negative delta moves the section toward the top.
            var ordered = _navigation.Items.OrderBy(i => i.Order).ToList();
            int index = ordered.FindIndex(i => i.Key == moduleKey);
            if (index < 0) return OperationResult.Fail(text.Get("Err_NotFound"));
            // Clamps to the list bounds. With 5 items, index 1 and delta -3 gives target 0; index
            // 4 and delta +1 clamps back to 4, which returns Ok without saving.
            int target = Math.Clamp(index + delta, 0, ordered.Count - 1);
            if (target == index) return OperationResult.Ok();
            var item = ordered[index];
            ordered.RemoveAt(index);
            ordered.Insert(target, item);
            // Rewrites every Order as 1..n so the numbering stays contiguous; the item objects are
            // shared with _navigation.Items, so the store sees the new order.
            for (int i = 0; i < ordered.Count; i++) ordered[i].Order = i + 1;
            await SaveAsync();
            await audit.LogAsync("Reorder", Area, text.Get("Audit_SidebarReordered"), entityId: moduleKey);
            Changed?.Invoke(this, EventArgs.Empty);
            return OperationResult.Ok();
        }

        /// <summary>
        /// Discards both settings and lets Normalize rebuild them from the catalog: every section
        /// enabled and shown, in catalog order. The result is saved unconditionally and no audit
        /// entry is written.
        /// </summary>
        public async Task RestoreDefaultsAsync()
        {
            _modules = new ModuleSettings();
            _navigation = new NavigationSettings();
            Normalize();
            await SaveAsync();
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Two separate writes, modules first; a failure on the second leaves the navigation
        /// settings as they were.
        /// </summary>
        private async Task SaveAsync()
        {
            await store.SaveAsync(ModulesKey, _modules);
            await store.SaveAsync(NavigationKey, _navigation);
        }
    }
}
