/*
 * Keeps the dashboard layout (which cards are chosen and their order) in the settings store, and
 * turns it into the cards a user may see. Every method reads the layout through LoadAsync, which
 * caches it per instance. Changes require settings.manage. Each one mutates the cached layout,
 * saves it whole, writes an audit entry and raises Changed.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Common;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.Dashboard;

/// <summary>حالة بطاقة: مزوّدها، وضعها، وترتيبها، وهل وحدتها فعّالة.</summary>
/// <param name="Provider">المزوّد الذي تصف حالته.</param>
/// <param name="IsEnabled">هل بطاقته مختارة للظهور نفسه، قبل فحص الوحدة.</param>
/// <param name="Order">ترتيبها في الصفحة.</param>
/// <param name="ModuleEnabled">
/// هل وحدتها فعّالة الآن. منفصل عن <paramref name="IsEnabled"/> عمداً: إخفاء
/// الوحدة لا يلمس اختيار البطاقة، فيظهر المزوّد في إعدادات البطاقات مختاراً لكنه
/// لا يظهر في اللوحة أبداً — والمنع توقعٌ لا خطأ.
/// </param>
public sealed record DashboardCardStatus(
    IDashboardCardProvider Provider, bool IsEnabled, int Order, bool ModuleEnabled);

/// <summary>
/// إعدادات لوحة المعلومات: ملئها ببطاقات المزوّدات المسجّلة وترتيبها.
///
/// <para>
/// يحفظ <em>التخطيط فقط</em> — أي البطاقات مختارة للظهور وبأي ترتيب — في
/// <see cref="ISettingsStore"/> بمفتاح <see cref="StoreKey"/>. الأعداد نفسها
/// يحسبها كل مزوّد وقت عرض اللوحة، فالحدث <see cref="Changed"/> يعني أن
/// <em>التخطيط</em> تغيّر.
/// </para>
/// </summary>
public sealed class DashboardService : IDashboardService
{
    public const string StoreKey = "DashboardSettings";
    private const string Area = "Configuration";

    private readonly List<IDashboardCardProvider> _providers;
    private readonly ISettingsStore _store;
    private readonly IModuleService _modules;
    private readonly IAuthorizationService _authz;
    private readonly IAuditService _audit;
    private readonly ITextProvider _text;

    /// <summary>
    /// The cached layout is null until the first load. RestoreDefaultsAsync sets it back to null to
    /// force a reload. All edits change this object in place before it is saved.
    /// </summary>
    private DashboardSettings? _settings;

    public event EventHandler? Changed;

    public DashboardService(ISettingsStore store, IEnumerable<IDashboardCardProvider> providers,
        IModuleService modules, IAuthorizationService authz, IAuditService audit, ITextProvider text)
    {
        _store = store;
        _modules = modules;
        _authz = authz;
        _audit = audit;
        _text = text;
        _providers = providers.ToList();
    }

    private async Task<DashboardSettings> LoadAsync()
    {
        if (_settings != null) return _settings;
        _settings = await _store.GetAsync<DashboardSettings>(StoreKey);

        var changed = false;
        // Registered providers missing from the stored layout are appended enabled, in
        // registration order, each with Order one past the current count. For example, three
        // stored cards plus a new provider gives that provider Order 4. The layout is saved only
        // when something was added.
        foreach (var p in _providers.Where(p => _settings.Cards.All(c => c.Key != p.Key)))
        {
            _settings.Cards.Add(new DashboardCardState { Key = p.Key, IsEnabled = true, Order = _settings.Cards.Count + 1 });
            changed = true;
        }
        if (changed) await _store.SaveAsync(StoreKey, _settings);
        return _settings;
    }

    public async Task<IReadOnlyList<DashboardCardStatus>> GetStatusesAsync()
    {
        var cfg = await LoadAsync();
        // Entries are sorted by Order first. Entries whose key matches no registered provider are
        // skipped here but stay in storage.
        return cfg.Cards.OrderBy(c => c.Order)
            .Select(c => new { c, p = _providers.FirstOrDefault(p => p.Key == c.Key) })
            .Where(x => x.p != null)
            .Select(x => new DashboardCardStatus(x.p!, x.c.IsEnabled, x.c.Order, _modules.IsAvailable(x.p!.ModuleKey)))
            .ToList();
    }

    public async Task<IReadOnlyList<IDashboardCardProvider>> GetVisibleCardsAsync(IAuthorizationService authorization)
    {
        var statuses = await GetStatusesAsync();
        return statuses
            .Where(s => s.IsEnabled && s.ModuleEnabled && authorization.Can(s.Provider.ModuleKey, "view")
                        && (s.Provider.RequiredPermission == null || authorization.Has(s.Provider.RequiredPermission)))
            .Select(s => s.Provider)
            .ToList();
    }

    public async Task<OperationResult> SetEnabledAsync(string key, bool enabled)
    {
        if (!_authz.Has("settings.manage")) return OperationResult.Fail(_text.Get("Err_Forbidden"));

        var cfg = await LoadAsync();
        var card = cfg.Cards.FirstOrDefault(c => c.Key == key);
        if (card == null) return OperationResult.Fail(_text.Get("Err_NotFound"));
        // Setting the current value again succeeds without saving, auditing or raising Changed.
        if (card.IsEnabled == enabled) return OperationResult.Ok();

        card.IsEnabled = enabled;
        await _store.SaveAsync(StoreKey, cfg);
        var title = _providers.First(p => p.Key == key).TitleAr;
        // The audit text always uses the Arabic title, whatever the display language.
        await _audit.LogAsync(enabled ? "Enable" : "Disable", Area, _text.Format(enabled ? "Audit_CardEnabled" : "Audit_CardDisabled", title), key);
        Changed?.Invoke(this, EventArgs.Empty);
        return OperationResult.Ok();
    }

    public async Task<OperationResult> MoveAsync(string key, int delta)
    {
        if (!_authz.Has("settings.manage")) return OperationResult.Fail(_text.Get("Err_Forbidden"));

        var cfg = await LoadAsync();
        var ordered = cfg.Cards.OrderBy(c => c.Order).ToList();
        var i = ordered.FindIndex(c => c.Key == key);
        if (i < 0) return OperationResult.Fail(_text.Get("Err_NotFound"));

        // The target index is clamped to the list, so a move past either end stops there. For
        // example, index 1 moved by -5 lands at 0, and moving the first card up again returns Ok
        // with no change.
        var j = Math.Clamp(i + delta, 0, ordered.Count - 1);
        if (j == i) return OperationResult.Ok();

        var item = ordered[i]; ordered.RemoveAt(i); ordered.Insert(j, item);
        // Every card is renumbered 1..n after the move, which also closes any gaps or duplicates
        // in the stored orders.
        for (var k = 0; k < ordered.Count; k++) ordered[k].Order = k + 1;
        await _store.SaveAsync(StoreKey, cfg);
        await _audit.LogAsync("Reorder", Area, _text.Get("Audit_CardsReordered"), key);
        Changed?.Invoke(this, EventArgs.Empty);
        return OperationResult.Ok();
    }

    public async Task RestoreDefaultsAsync()
    {
        // Saving an empty layout and then reloading rebuilds the defaults, because LoadAsync
        // re-adds every provider enabled in registration order. Without clearing _settings,
        // LoadAsync would return the empty cached object unchanged.
        _settings = new DashboardSettings();
        await _store.SaveAsync(StoreKey, _settings);
        _settings = null;
        await LoadAsync();
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>التخطيط الرقابي للوحة: البطاقات (اختيار + ترتيب).</summary>
public sealed class DashboardSettings
{
    public List<DashboardCardState> Cards { get; set; } = new();
}

/// <summary>حالة بطاقة واحدة: مفتاحها، هل هي مختارة للظهور، وترتيبها.</summary>
public sealed class DashboardCardState
{
    public string Key { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// Order is 1-based as assigned by LoadAsync and MoveAsync; 0 is only the unset default.
    /// </summary>
    public int Order { get; set; }
}
