/*
 * Loads configuration services in a fixed sequence and restores the default configuration.
 * InitializeAsync awaits each service's load before starting the next. RestoreDefaultsAsync
 * requires settings.manage and backs up the configuration first. It then resets lookups, modules,
 * custom fields, the dashboard and appearance, leaving numbering and the office profile untouched.
 * Finally it logs the reset with the value the backup returned and hands that value back.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Backup;
using BrinoMex.Core.Common;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Dashboard;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Office;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.Configuration;

public sealed class ConfigurationService : IConfigurationService
{
    private readonly ILookupService _lookups;
    private readonly IModuleService _modules;
    private readonly ICustomFieldService _customFields;
    private readonly IDashboardService _dashboard;
    private readonly IAppearanceService _appearance;
    private readonly IOfficeProfileService _office;
    private readonly IBackupService _backup;
    private readonly IAuditService _audit;
    private readonly ITextProvider _text;
    private readonly INumberingService _numbering;
    private readonly IAuthorizationService _authz;

    public ConfigurationService(
        ILookupService lookups, IModuleService modules, ICustomFieldService customFields,
        IDashboardService dashboard, IAppearanceService appearance, IOfficeProfileService office,
        IBackupService backup, IAuditService audit, ITextProvider text, INumberingService numbering,
        IAuthorizationService authz)
    {
        _lookups = lookups;
        _modules = modules;
        _customFields = customFields;
        _dashboard = dashboard;
        _appearance = appearance;
        _office = office;
        _backup = backup;
        _audit = audit;
        _text = text;
        _numbering = numbering;
        _authz = authz;
    }

    public async Task InitializeAsync()
    {
        await _numbering.LoadAsync();
        await _appearance.LoadAsync();
        await _office.LoadAsync();
        await _modules.InitializeAsync();
        await _lookups.EnsureInitializedAsync();
        // The returned statuses are not kept.
        await _dashboard.GetStatusesAsync();
    }

    public async Task<string> RestoreDefaultsAsync()
    {
        // Unlike the "view" and "edit" checks, this uses Has with a single permission name and
        // throws on refusal.
        if (!_authz.Has("settings.manage"))
            throw new PermissionDeniedException(_text.Get("Err_Forbidden"));

        // التكوين فقط، ولا تُمس البيانات المسجلة.
        var backupFolder = await _backup.BackupConfigurationAsync();
        // The backup finishes before any reset, so if it throws, nothing is reset.
        await _lookups.RestoreDefaultsAsync();
        await _modules.RestoreDefaultsAsync();
        await _customFields.DisableAllAsync();
        await _dashboard.RestoreDefaultsAsync();
        // Language carries over while FontSize falls back to 14; with AppearanceService, this save
        // also raises Changed and writes its own audit entry.
        var language = _appearance.Current.Language;
        await _appearance.SaveAsync(new AppearanceSettings { Language = language });
        // قوالب الترقيم تبقى دون تغيير.
        await _audit.LogAsync("RestoreDefaults", "Configuration",
            _text.Format("Audit_DefaultsRestored", backupFolder), null, null);
        // Returns the same value that was written to the audit entry.
        return backupFolder;
    }
}
