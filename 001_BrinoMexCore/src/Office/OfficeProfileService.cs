/*
 * Keeps one office profile under a single settings key and exposes it as Current, replacing that
 * object on every load, save or logo change. Each mutating call first checks the settings.manage
 * permission, then validates, writes the store, swaps Current, logs an audit entry and raises
 * Changed, in that order, so listeners only see data that was persisted. Logos are copied into the
 * branding directory under a generated name and only that file name is stored; the previous file
 * is deleted after the new name is saved.
 */
using System.Text.RegularExpressions;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Common;
using BrinoMex.Core.Security;

namespace BrinoMex.Core.Office;

/// <summary>
/// الملف التعريفي للمكتب (مجموعة إعدادات واحدة).
/// </summary>
public sealed partial class OfficeProfileService : IOfficeProfileService
{
    public const string StoreKey = "OfficeProfile";
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes; a source file longer than this is refused before anything
    /// is copied.
    /// </summary>
    public const long MaxLogoBytes = 5 * 1024 * 1024;
    /// <summary>
    /// Compared against the lowercased extension, so .PNG or .JPEG are accepted too.
    /// </summary>
    public static readonly string[] LogoExtensions = [".png", ".jpg", ".jpeg", ".bmp"];
    private const string Area = "OfficeProfile";

    private readonly ISettingsStore _store;
    private readonly IAppPaths _paths;
    private readonly IAuthorizationService _authz;
    private readonly IAuditService _audit;
    private readonly ITextProvider _text;

    public OfficeProfileService(ISettingsStore store, IAppPaths paths,
        IAuthorizationService authz, IAuditService audit, ITextProvider text)
    {
        _store = store; _paths = paths; _authz = authz; _audit = audit; _text = text;
        Current = new OfficeProfile();
    }

    public OfficeProfile Current { get; private set; }
    public event EventHandler? Changed;

    /// <summary>مسار الشعار الكامل داخل مجلد البيانات، أو null إن لم يُعيَّن شعار.</summary>
    public string? LogoPath =>
        string.IsNullOrWhiteSpace(Current.LogoFileName) ? null
        : System.IO.Path.Combine(_paths.BrandingDirectory, System.IO.Path.GetFileName(Current.LogoFileName))
            is var full && System.IO.File.Exists(full) ? full : null;

    public async Task LoadAsync()
    {
        // Replaces Current wholesale with whatever the store returns for StoreKey, then notifies
        // listeners.
        Current = await _store.GetAsync<OfficeProfile>(StoreKey);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task<OperationResult> SaveAsync(OfficeProfile profile)
    {
        if (!_authz.Has("settings.manage")) return OperationResult.Fail(_text.Get("Err_Forbidden"));

        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(profile.NameAr)) errors.Add(_text.Get("Err_OfficeNameArRequired"));
        if (!string.IsNullOrWhiteSpace(profile.Email) && !EmailPattern().IsMatch(profile.Email.Trim()))
            errors.Add(_text.Get("Err_EmailFormat"));
        // The 150-character limit is measured after trimming, and the loop stops at the first
        // overlong field so this message appears once.
        foreach (var value in new[] { profile.NameAr, profile.NameEn, profile.Phone, profile.Mobile, profile.Email,
                                      profile.Website, profile.CommercialRegistration,
                                      profile.LicenseNumber, profile.TaxNumber })
            if ((value?.Trim().Length ?? 0) > 150)
            {
                errors.Add(_text.Format("Err_NameTooLong", 150)); break;
            }
        if (profile.Address?.Length > 500 ||
            profile.AdditionalInfo?.Length > 1000)
            errors.Add(_text.Format("Err_NameTooLong", 1000));
        if (errors.Count > 0) return OperationResult.Fail(errors.ToArray());

        // A new object is built instead of storing the caller's instance, so later edits to the
        // form object cannot change Current; NameAr can be trimmed without a null check because
        // validation above rejected a blank one.
        var saved = new OfficeProfile
        {
            NameAr = profile.NameAr.Trim(), NameEn = profile.NameEn?.Trim() ?? "",
            LogoFileName = Current.LogoFileName,                 // الشعار يُدار عبر الإجراءات لا النموذج
            Address = profile.Address?.Trim() ?? "", Phone = profile.Phone?.Trim() ?? "",
            Mobile = profile.Mobile?.Trim() ?? "", Email = profile.Email?.Trim() ?? "",
            Website = profile.Website?.Trim() ?? "", CommercialRegistration = profile.CommercialRegistration?.Trim() ?? "",
            LicenseNumber = profile.LicenseNumber?.Trim() ?? "", TaxNumber = profile.TaxNumber?.Trim() ?? "",
            AdditionalInfo = profile.AdditionalInfo?.Trim() ?? ""
        };
        await _store.SaveAsync(StoreKey, saved);
        Current = saved;
        await _audit.LogAsync("Update", Area, _text.Get("Audit_OfficeProfileSaved"));
        Changed?.Invoke(this, EventArgs.Empty);
        return OperationResult.Ok();
    }

    /// <summary>نسخ الملف المختار إلى مجلد البيانات (لا يُشار إلى المسار الأصلي بعد).</summary>
    public async Task<OperationResult> SetLogoAsync(string sourceFile)
    {
        if (!_authz.Has("settings.manage")) return OperationResult.Fail(_text.Get("Err_Forbidden"));
        if (!File.Exists(sourceFile)) return OperationResult.Fail(_text.Get("Err_FileNotFound"));
        var extension = Path.GetExtension(sourceFile).ToLowerInvariant();
        if (!LogoExtensions.Contains(extension)) return OperationResult.Fail(_text.Get("Err_LogoFormat"));
        if (new FileInfo(sourceFile).Length > MaxLogoBytes) return OperationResult.Fail(_text.Get("Err_LogoSize"));

        Directory.CreateDirectory(_paths.BrandingDirectory);
        // The name is logo_ plus the local time to the second plus the extension, so the stored
        // name never depends on the source path.
        var fileName = $"logo_{DateTime.Now:yyyyMMddHHmmss}{extension}";
        File.Copy(sourceFile, Path.Combine(_paths.BrandingDirectory, fileName), overwrite: true);

        var previous = Current.LogoFileName;
        var updated = Current.Clone();
        updated.LogoFileName = fileName;
        await _store.SaveAsync(StoreKey, updated);
        Current = updated;
        // The old file is deleted only after the new name is persisted, so a failed save never
        // leaves the profile pointing at a missing file.
        DeleteLogoFile(previous);
        await _audit.LogAsync("Update", Area, _text.Get("Audit_LogoChanged"));
        Changed?.Invoke(this, EventArgs.Empty);
        return OperationResult.Ok();
    }

    public async Task<OperationResult> RemoveLogoAsync()
    {
        if (!_authz.Has("settings.manage")) return OperationResult.Fail(_text.Get("Err_Forbidden"));
        var previous = Current.LogoFileName;
        // With no logo set the call succeeds without writing, auditing or raising Changed.
        if (previous is null) return OperationResult.Ok();

        var updated = Current.Clone();
        updated.LogoFileName = null;
        await _store.SaveAsync(StoreKey, updated);
        Current = updated;
        DeleteLogoFile(previous);
        await _audit.LogAsync("Update", Area, _text.Get("Audit_LogoRemoved"));
        Changed?.Invoke(this, EventArgs.Empty);
        return OperationResult.Ok();
    }

    private void DeleteLogoFile(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return;
        // IO and access errors are swallowed, so a locked or protected file stays on disk but the
        // logo change still succeeds.
        try
        {
            // GetFileName drops any directory part, keeping deletion inside the branding
            // directory.
            var full = Path.Combine(_paths.BrandingDirectory, Path.GetFileName(fileName));
            if (File.Exists(full)) File.Delete(full);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailPattern();
}
