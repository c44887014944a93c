/*
 * Shows the office profile for editing and saves it or changes the logo through
 * IOfficeProfileService. LoadAsync copies the service's current profile into eleven bindable text
 * fields. The save command rebuilds a whole OfficeProfile from those fields, so every field is
 * written together. The logo commands pick a file or ask for confirmation, call the service, and
 * set a success message only when Check accepts the result.
 */
using BrinoMex.App.Services;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Office;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics.CodeAnalysis;

namespace BrinoMex.App.ViewModels.Settings;

/// <summary>Office profile + branding page.</summary>
public sealed partial class OfficeProfileViewModel : ViewModelBase, IPageViewModel
{
    /// <summary>
    /// Shared profile service: the page reads its Current snapshot and writes back through its save
    /// and logo methods.
    /// </summary>
    private readonly IOfficeProfileService _office;

    public OfficeProfileViewModel(UiContext ui, IOfficeProfileService office,
        BrandingViewModel branding) : base(ui)
    {
        _office = office;
        Branding = branding;
    }

    public string Title => T("Settings_Office");
    public BrandingViewModel Branding { get; }
    public string ProductName => "AG LEX";
    public string Copyright => "ZALLENO ALL RIGHTS RESERVED";

    [ObservableProperty] private string _nameAr = "";
    [ObservableProperty] private string _nameEn = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _mobile = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _website = "";
    [ObservableProperty] private string _commercialRegistration = "";
    [ObservableProperty] private string _licenseNumber = "";
    [ObservableProperty] private string _taxNumber = "";
    [ObservableProperty] private string _additionalInfo = "";

    /// <summary>
    /// Runs synchronously despite the Task signature, and overwrites every field with the stored
    /// values, so unsaved edits are discarded on reload.
    /// </summary>
    public Task LoadAsync()
    {
        var profile = _office.Current;
        NameAr = profile.NameAr;
        NameEn = profile.NameEn;
        Address = profile.Address;
        Phone = profile.Phone;
        Mobile = profile.Mobile;
        Email = profile.Email;
        Website = profile.Website;
        CommercialRegistration = profile.CommercialRegistration;
        LicenseNumber = profile.LicenseNumber;
        AdditionalInfo = profile.AdditionalInfo;
        TaxNumber = profile.TaxNumber;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // Every field is copied into a fresh profile on each save; a field left out of this
        // initializer would not carry the user's edit.
        var result = await _office.SaveAsync(new OfficeProfile
        {
            NameAr = NameAr, NameEn = NameEn, Address = Address, Phone = Phone,
            Mobile = Mobile, Email = Email, Website = Website,
            CommercialRegistration = CommercialRegistration,
            LicenseNumber = LicenseNumber, AdditionalInfo = AdditionalInfo,
            TaxNumber = TaxNumber,
        });
        if (Check(result)) SuccessMessage = T("Common_Saved");
    });

    [RelayCommand]
    private Task ChooseLogoAsync() => RunAsync(async () =>
    {
        // A null path means the picker was cancelled, and nothing is sent to the service.
        var path = Dialogs.PickOpenFile(T("Office_LogoFilter"), null);
        if (path is null) return;
        var result = await _office.SetLogoAsync(path);
        if (Check(result)) SuccessMessage = T("Office_LogoUpdated");
    });

    [RelayCommand]
    private Task RemoveLogoAsync() => RunAsync(async () =>
    {
        // Declining the destructive confirmation returns before the service is called, so the logo
        // stays.
        if (!Dialogs.Confirm(T("Office_RemoveLogo"), T("Office_RemoveLogoConfirm"),
            T("Common_Remove"), destructive: true)) return;
        var result = await _office.RemoveLogoAsync();
        if (Check(result)) SuccessMessage = T("Common_Saved");
    });
}
