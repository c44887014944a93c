/*
 * Backs the tax settings page. It loads the tax settings into an on/off switch and a list of rate
 * rows, and writes every change back through ITaxService. Each write (switch flip, rate save,
 * activation toggle) is followed by a full reload, so the page shows what the service returned
 * rather than local edits. One editor form serves both adding and editing, and the remembered rate
 * Id tells the service which case applies.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrinoMex.Core.Common;
using BrinoMex.Core.Finance;

namespace BrinoMex.App.ViewModels.Settings;

/// <summary>
/// Tax rates — the tax catalog: a list of tax names each with a
/// percentage, an enabled switch, and a default marker.
/// </summary>
public sealed partial class TaxSettingsViewModel : ViewModelBase, IPageViewModel
{
    private readonly ITaxService _tax;
    /// <summary>
    /// Set only while ReloadAsync copies the loaded value into Enabled, so OnEnabledChanged can
    /// tell a load from a user flip.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Guid.Empty while adding a rate, otherwise the Id of the rate being edited; it becomes the Id
    /// of the saved TaxRate.
    /// </summary>
    private Guid _editingId;

    [ObservableProperty] private bool _enabled;

    public string Title => T("Settings_Taxes");
    public ObservableCollection<TaxRateRow> Rates { get; }

    // Editor fields.
    [ObservableProperty] private bool _isEditorOpen;
    [ObservableProperty] private string _nameAr = "";
    [ObservableProperty] private string _nameEn = "";
    [ObservableProperty] private string _percent = "";
    [ObservableProperty] private bool _isDefault;

    public TaxSettingsViewModel(UiContext ui, ITaxService tax)
        : base(ui)
    {
        _tax = tax;
        Rates = new ObservableCollection<TaxRateRow>();
    }

    public Task LoadAsync() => RunAsync(ReloadAsync);

    private async Task ReloadAsync()
    {
        var settings = await _tax.GetAsync();
        _loading = true;                            // avoid re-saving the loaded value
        Enabled = settings.Enabled;
        _loading = false;

        Rates.Clear();
        foreach (var r in settings.Rates)
            Rates.Add(new TaxRateRow(r));
    }

    partial void OnEnabledChanged(bool value)
    {
        if (_loading) return;
        RunAsync(async () =>
        {
            var r = await _tax.SetEnabledAsync(value);
            // The save result is taken before reloading, so the success message depends on the
            // save. The reload runs either way and resets the switch to the stored value after a
            // failure.
            var ok = Check(r);
            await ReloadAsync();                    // re-pull the settings the service persisted
            if (ok) SuccessMessage = T("Common_Saved");
        });
    }

    [RelayCommand]
    private void AddRate()
    {
        _editingId = Guid.Empty;
        NameAr = NameEn = Percent = "";
        // The first rate added to an empty list is preselected as the default.
        IsDefault = Rates.Count == 0;
        IsEditorOpen = true;
    }

    [RelayCommand]
    private void EditRate(TaxRateRow row)
    {
        _editingId = row.Rate.Id;
        NameAr = row.Rate.NameAr;
        NameEn = row.Rate.NameEn;
        // Uses invariant culture and at most three decimals to match the parser in SaveRateAsync,
        // so 7.5 shows as "7.5" and 15 as "15".
        Percent = row.Rate.Percent.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        IsDefault = row.Rate.IsDefault;
        IsEditorOpen = true;
    }

    [RelayCommand]
    private void CancelEditor()
    {
        IsEditorOpen = false;
        ErrorMessage = null;
    }

    [RelayCommand]
    private Task SaveRateAsync() => RunAsync(async () =>
    {
        // Only digits and one decimal point are accepted, so "-5", "1,000", empty or null fail
        // here and show the error instead of saving.
        if (!decimal.TryParse(Percent?.Trim(),
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var pct))
        {
            ErrorMessage = T("Err_TaxPercentRange");
            return;
        }

        var result = await _tax.SaveRateAsync(new TaxRate
        {
            Id = _editingId, NameAr = NameAr, NameEn = NameEn,
            Percent = pct, IsDefault = IsDefault,
        });
        if (!Check(result)) return;

        // The editor closes only on success; after a failure it stays open with the entered
        // values.
        IsEditorOpen = false;
        SuccessMessage = T("Common_Saved");
        await ReloadAsync();
    });

    [RelayCommand]
    private Task ToggleRateAsync(TaxRateRow row) => RunAsync(async () =>
    {
        var result = await _tax.SetRateActiveAsync(row.Rate.Id, !row.Rate.IsActive);
        Check(result);
        await ReloadAsync();
    });
}
