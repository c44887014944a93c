/*
 * Lists every module as a toggle row and persists changes through IModuleService. The page builds
 * one ModuleRowViewModel per status and wires each row's Changed callback to ToggleAsync. A row's
 * property-changed hook queues that callback on the WPF dispatcher. ToggleAsync confirms a disable
 * and then saves. If the user refuses or the save fails, it calls Revert, which sets the value
 * back behind a suppress flag so no new save is triggered.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using BrinoMex.App.Services;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Office;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace BrinoMex.App.ViewModels.Settings;

/// <summary>One module toggle row.</summary>
public sealed partial class ModuleRowViewModel : ObservableObject
{
    public ModuleRowViewModel(ModuleStatus status, bool arabic)
    {
        Key = status.Definition.Key;
        Name = status.Definition.DisplayName(arabic);
        Icon = status.Definition.Icon;
        IsImplemented = status.IsImplemented;
        // Backing fields are set directly, so the change hooks do not fire while the row is being
        // built.
        _isEnabled = status.IsEnabled;
        _showInSidebar = status.ShowInSidebar;
    }

    public string Key { get; }
    public string Name { get; }
    public string Icon { get; }
    public bool IsImplemented { get; }
    public bool IsNotImplemented => !IsImplemented;

    /// <summary>Hooked up by the parent so toggles persist.</summary>
    public Func<ModuleRowViewModel, string, Task>? Changed { get; set; }

    [ObservableProperty] private bool _isEnabled;
    [ObservableProperty] private bool _showInSidebar;

    private bool _suppress;

    /// <summary>
    /// Deferred with BeginInvoke, so the callback runs after the current binding update finishes
    /// rather than inside the setter.
    /// </summary>
    partial void OnIsEnabledChanged(bool value) { if (!_suppress) Defer(() => Changed?.Invoke(this, nameof(IsEnabled))!); }
    partial void OnShowInSidebarChanged(bool value) { if (!_suppress) Defer(() => Changed?.Invoke(this, nameof(ShowInSidebar))!); }

    /// <summary>Revert a toggle without re-triggering persistence.</summary>
    public void Revert(string property, bool value)
    {
        // While the flag is set, the change hooks skip Changed; any property name other than
        // IsEnabled is treated as ShowInSidebar.
        _suppress = true;
        if (property == nameof(IsEnabled)) IsEnabled = value; else ShowInSidebar = value;
        _suppress = false;
    }

    internal static void Defer(Func<Task> action)
        => Application.Current.Dispatcher.BeginInvoke(new Action(() => action()));
}

/// <summary>Module manager: enable/disable and sidebar visibility.</summary>
public sealed class ModulesSettingsViewModel : ViewModelBase, IPageViewModel
{
    private readonly IModuleService _modules;
    private readonly LocalizationService _localization;

    public ModulesSettingsViewModel(UiContext ui, IModuleService modules,
        LocalizationService localization) : base(ui)
    {
        _modules = modules;
        _localization = localization;
        Modules = new ObservableCollection<ModuleRowViewModel>();
    }

    public string Title => T("Settings_Modules");
    public ObservableCollection<ModuleRowViewModel> Modules { get; }

    public Task LoadAsync()
    {
        // Ready modules first, in the default sidebar order.
        Modules.Clear();
        // False sorts before true, so implemented modules come first, each group in DefaultOrder;
        // Clear keeps a reload from duplicating rows.
        var statuses = _modules.GetStatuses()
            .OrderBy(s => !s.IsImplemented).ThenBy(s => s.Definition.DefaultOrder);
        foreach (var status in statuses)
            Modules.Add(new ModuleRowViewModel(status, _localization.IsArabic)
            {
                Changed = ToggleAsync,
            });
        return Task.CompletedTask;
    }

    private Task ToggleAsync(ModuleRowViewModel row, string property) => RunAsync(async () =>
    {
        // Example: unticking a row makes IsEnabled false and shows the confirmation; declining
        // reverts it to true without calling the service. A sidebar tick needs no confirmation.
        var sidebar = property == nameof(ModuleRowViewModel.ShowInSidebar);
        if (!sidebar && !row.IsEnabled && !Dialogs.Confirm(
            T("Modules_DisableTitle"),
            Text.Format("Modules_DisableConfirm", row.Name),
            T("Common_Disable"), destructive: true))
        {
            row.Revert(property, true);
            return;
        }

        var value = sidebar ? row.ShowInSidebar : row.IsEnabled;
        var result = sidebar
            ? await _modules.SetSidebarVisibleAsync(row.Key, value)
            : await _modules.SetEnabledAsync(row.Key, value);
        if (!Check(result))
        {
            // When Check rejects the result, the changed toggle is flipped back; for example, a
            // failed disable restores true.
            row.Revert(property, !value);
        }
        else
        {
            SuccessMessage = T("Common_Saved");
        }
    });
}
