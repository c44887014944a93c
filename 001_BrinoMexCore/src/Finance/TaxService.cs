/*
 * Manages tax settings kept as one TaxSettings object under StoreKey. Each change reads the whole
 * object, checks the "settings.manage" permission, validates, edits it in memory, saves it back
 * and writes an audit entry using localized text. Across methods, tax can be enabled only while at
 * least one rate is active, and the last active rate cannot be switched off while tax is enabled.
 * Saving a default rate clears the default flag on every other rate.
 */
using System.Globalization;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Common;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.Finance;

public sealed class TaxService : ITaxService
{
    ISettingsStore _store;
    IAuthorizationService _authz;
    IAuditService _audit;
    ITextProvider _text;

    public const string StoreKey = "Tax";

    const string Area = "Tax";


    public TaxService(ISettingsStore store, IAuthorizationService authz, IAuditService audit, ITextProvider text)
    {
        _store = store;
        _authz = authz;
        _audit = audit;
        _text = text;
    }

    /// Tax configuration: whether tax is enabled, and its rates.
    public Task<TaxSettings> GetAsync() => _store.GetAsync<TaxSettings>(StoreKey);

    /// <summary>
    /// Checked again on every call rather than stored, so each operation sees the current
    /// permission.
    /// </summary>
    bool CanManage => _authz.Has("settings.manage");

    public async Task<OperationResult> SetEnabledAsync(bool enabled)
    {
        if (!CanManage) return OperationResult.Fail(_text.Get("Err_Forbidden"));
        TaxSettings s = await GetAsync();
        // A request that changes nothing returns success without saving or writing an audit entry.
        if (s.Enabled == enabled) return OperationResult.Ok();
        if (enabled && !s.Rates.Any(r => r.IsActive))
            return OperationResult.Fail(_text.Get("Err_TaxNeedsRate"));
        s.Enabled = enabled;
        await _store.SaveAsync(StoreKey, s);
        await _audit.LogAsync(enabled ? "Enable" : "Disable", Area,
            _text.Get(enabled ? "Audit_TaxEnabled" : "Audit_TaxDisabled"));
        return OperationResult.Ok();
    }

    /// Adds (or updates) one of the settings' applicable rates — validated.
    public async Task<OperationResult<TaxRate>> SaveRateAsync(TaxRate rate)
    {
        if (!CanManage) return OperationResult<TaxRate>.Fail(_text.Get("Err_Forbidden"));
        // Names are trimmed and nulls become empty strings first, so the checks below measure the
        // trimmed text.
        rate.NameAr = rate.NameAr?.Trim() ?? "";
        rate.NameEn = rate.NameEn?.Trim() ?? "";
        TaxSettings s = await GetAsync();
        // All problems are gathered so the caller gets every message in one failure instead of
        // only the first.
        var problems = new List<string>();
        if (rate.NameAr.Length == 0) problems.Add(_text.Get("Err_NameArRequired"));
        if (rate.NameAr.Length > 100 || rate.NameEn.Length > 100) problems.Add(_text.Format("Err_NameTooLong", 100));
        // The valid range is above 0 up to and including 100: 0 fails, 0.5 and 100 pass.
        if (rate.Percent <= 0 || rate.Percent > 100) problems.Add(_text.Get("Err_TaxPercentRange"));
        // The rate with the same Id is skipped, so saving a rate again under its own Arabic name
        // is not a duplicate; the match ignores case.
        if (s.Rates.Any(r => r.Id != rate.Id &&
                             string.Equals(r.NameAr, rate.NameAr, StringComparison.OrdinalIgnoreCase)))
            problems.Add(_text.Get("Err_DuplicateName"));
        if (problems.Count > 0) return OperationResult<TaxRate>.Fail(problems.ToArray());

        TaxRate? existing = s.Rates.FirstOrDefault(r => r.Id == rate.Id);
        if (existing is null)
        {
            // Only an empty Id gets a new Guid; an unknown non-empty Id is kept. A new rate always
            // starts active, whatever the caller sent.
            if (rate.Id == Guid.Empty) rate.Id = Guid.NewGuid();
            rate.IsActive = true;
            s.Rates.Add(rate);
            await _audit.LogAsync("Create", Area,
                _text.Format("Audit_TaxRateAdded", rate.NameAr, rate.Percent.ToString("0.###", CultureInfo.InvariantCulture)));
        }
        else
        {
            // The old text is captured before the overwrite; "0.###" drops trailing zeros, so 14
            // prints "14" and 12.3456 prints "12.346". IsActive is not copied, so an update never
            // changes it.
            string from = existing.NameAr + " " + existing.Percent.ToString("0.###", CultureInfo.InvariantCulture) + "%";
            existing.NameAr = rate.NameAr;
            existing.NameEn = rate.NameEn;
            existing.Percent = rate.Percent;
            existing.IsDefault = rate.IsDefault;
            // From here on, rate is the stored instance, so the default loop and the returned
            // value refer to the object that is saved.
            rate = existing;
            await _audit.LogAsync("Update", Area,
                _text.Format("Audit_TaxRateUpdated", from,
                    rate.NameAr + " " + rate.Percent.ToString("0.###", CultureInfo.InvariantCulture) + "%"));
        }
        if (rate.IsDefault)
            foreach (TaxRate r in s.Rates.Where(r => r.Id != rate.Id)) r.IsDefault = false;
        await _store.SaveAsync(StoreKey, s);
        return OperationResult<TaxRate>.Ok(rate);
    }

    /// Switches a rate on or off — the last active rate must stay while tax is on.
    public async Task<OperationResult> SetRateActiveAsync(Guid id, bool active)
    {
        if (!CanManage) return OperationResult.Fail(_text.Get("Err_Forbidden"));
        TaxSettings s = await GetAsync();
        TaxRate? rate = s.Rates.FirstOrDefault(r => r.Id == id);
        if (rate is null) return OperationResult.Fail(_text.Get("Err_NotFound"));
        if (rate.IsActive == active) return OperationResult.Ok();
        // Switching off a rate fails only when tax is enabled and no other rate is active; with
        // tax disabled, every rate may be switched off.
        if (!active && s.Enabled && !s.Rates.Any(r => r.Id != id && r.IsActive))
            return OperationResult.Fail(_text.Get("Err_TaxLastRate"));
        rate.IsActive = active;
        // A rate that is switched off stops being the default.
        if (!active) rate.IsDefault = false;
        await _store.SaveAsync(StoreKey, s);
        await _audit.LogAsync(active ? "Enable" : "Disable", Area,
            _text.Format(active ? "Audit_TaxRateEnabled" : "Audit_TaxRateDisabled", rate.NameAr));
        return OperationResult.Ok();
    }
}
