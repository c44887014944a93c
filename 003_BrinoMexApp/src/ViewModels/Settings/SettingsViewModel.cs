/*
 * Builds the settings category rail from the login's permissions and module availability, and
 * hosts the page for the selected category. LoadAsync rebuilds Categories on every call and keeps
 * the previous selection by key when that category is still present. Each entry carries a factory,
 * so its page view model is resolved only when the category is selected. Selecting a category
 * replaces Content and starts that page's LoadAsync. Restoring defaults asks first, calls the
 * configuration service, then reloads the open page.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using BrinoMex.App.Services;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Settings;

/// <summary>One entry in the settings category rail.
/// <see cref="Factory"/> defers creation until selection.</summary>
public sealed class SettingsCategory(
    string key, string title, string group, string icon, Func<IPageViewModel> factory)
{
    public string Key { get; } = key;
    public string Title { get; } = title;
    public string Group { get; } = group;
    public string Icon { get; } = icon;
    public Func<IPageViewModel> Factory { get; } = factory;

    /// <summary>
    /// A control that shows the object without a template displays its title.
    /// </summary>
    public override string ToString() => Title;
}

/// <summary>The settings hub: the categories
/// rail and the nested-page host for the selected category.</summary>
public sealed partial class SettingsViewModel(
    UiContext ui, IServiceProvider services,
    IAuthorizationService authz, IModuleService modules,
    IConfigurationService configuration, LocalizationService localization)
    : ViewModelBase(ui), IPageViewModel
{
    public string Title => T("Nav_Settings");

    /// <summary>The rail entries the current login may see.</summary>
    public ObservableCollection<SettingsCategory> Categories { get; } = [];

    /// <summary>
    /// Setting this fires OnSelectedCategoryChanged, which creates and loads the page.
    /// </summary>
    [ObservableProperty] private SettingsCategory? _selectedCategory;
    [ObservableProperty] private IPageViewModel? _content;
    /// <summary>
    /// Set in LoadAsync from the same settings.manage check that gates most of the categories.
    /// </summary>
    [ObservableProperty] private bool _canRestoreDefaults;

    public Task LoadAsync()
    {
        // The key is captured because the rebuilt entries are new objects, so the old selection
        // can only be matched by key.
        var previous = SelectedCategory?.Key;
        Categories.Clear();
        // Lookup entries localize their own names through DisplayName(ar) rather than through T.
        var ar = localization.IsArabic;

        string General = T("Settings_GroupGeneral");
        string Data = T("Settings_GroupLists");
        string Advanced = T("Settings_GroupAdvanced");

        if (authz.Has("settings.manage"))
        {
            Add("office", T("Settings_Office"), General, "\uE80F",
                () => services.GetRequiredService<OfficeProfileViewModel>());
            Add("appearance", T("Settings_Appearance"), General, "\uE790",
                () => services.GetRequiredService<AppearanceViewModel>());
            Add("modules", T("Settings_Modules"), General, "\uE74C",
                () => services.GetRequiredService<ModulesSettingsViewModel>());
            Add("sidebar", T("Settings_Sidebar"), General, "\uE700",
                () => services.GetRequiredService<SidebarSettingsViewModel>());
            Add("dashboard", T("Settings_Dashboard"), General, "\uE80A",
                () => services.GetRequiredService<DashboardSettingsViewModel>());
            Add("numbering", T("Settings_Numbering"), General, "\uE8EF",
                () => services.GetRequiredService<NumberingViewModel>());
            Add("taxes", T("Settings_Taxes"), General, "\uE8EF",
                () => services.GetRequiredService<TaxSettingsViewModel>());

            // Adds one entry per lookup definition. The "lookup:" prefix keeps these keys apart
            // from the fixed ones. ActivatorUtilities passes def as a constructor argument
            // alongside the registered services.
            foreach (var def in LookupCatalog.All)
                Add("lookup:" + def.Key, def.DisplayName(ar), Data, "\uE8FD",
                    () => ActivatorUtilities.CreateInstance<LookupListViewModel>(services, def));

            Add("customfields", T("Settings_CustomFields"), Advanced, "\uE70F",
                () => services.GetRequiredService<CustomFieldsViewModel>());
        }

        if (authz.Has("users.manage"))
            Add("users", T("Settings_Users"), Advanced, "\uE716",
                () => services.GetRequiredService<UsersAndRolesViewModel>());

        // Backup needs both the module to be available and the view permission.
        if (modules.IsAvailable("backup") && authz.Can("backup", "view"))
            Add("backup", T("Nav_Backup"), Advanced, "\uE74E",
                () => services.GetRequiredService<BackupViewModel>());

        // License is added regardless of permissions, so the rail is never empty and the fallback
        // below always finds an entry.
        Add("license", T("License_Title"), Advanced, "\uE72E",
            () => services.GetRequiredService<LicenseViewModel>());

        CanRestoreDefaults = authz.Has("settings.manage");

        // Example: if "numbering" was selected and the login still has settings.manage, it is
        // selected again. Because it is a new object, the change handler fires and the page is
        // recreated and reloaded. If the category is gone, the first entry is chosen.
        SelectedCategory = Categories.FirstOrDefault(c => c.Key == previous)
            ?? Categories.FirstOrDefault();
        return Task.CompletedTask;
    }

    private void Add(string key, string title, string group, string icon, Func<IPageViewModel> factory)
        => Categories.Add(new SettingsCategory(key, title, group, icon, factory));

    /// <summary>Restores the current profile's shipped settings defaults
    /// after a confirmation. Reloads the open page in place on success so
    /// the change shows without a manual refresh.</summary>
    [RelayCommand]
    private Task RestoreDefaultsAsync() => RunAsync(async () =>
    {
        // Cancelling returns before anything is changed.
        if (!Dialogs.Confirm(T("Settings_RestoreTitle"),
            T("Settings_RestoreConfirm"), T("Settings_RestoreButton"), true))
            return;
        var profile = await configuration.RestoreDefaultsAsync();
        Dialogs.Success(T("Settings_RestoreTitle"),
            Text.Format("Settings_RestoreDone", profile));
        // Only the open page is reloaded. Other pages load when next selected, because every
        // selection calls LoadAsync.
        if (Content is not null) await Content.LoadAsync();
    });

    partial void OnSelectedCategoryChanged(SettingsCategory? value)
    {
        // The previous page is simply replaced.
        Content = value is null ? null : value.Factory();
        // The load is not awaited because the partial change hook returns void. The discard drops
        // the task.
        if (Content is not null) _ = RunAsync(Content.LoadAsync);
    }
}
