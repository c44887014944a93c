/*
 * One dashboard card shown as a row with an on/off switch. Flipping the switch reports to the
 * owning view model through Changed, while Revert sets the switch back without reporting again.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrinoMex.App.ViewModels.Settings;

public sealed partial class CardRowViewModel : ObservableObject
{
    [ObservableProperty] private bool isEnabled;

    /// <summary>
    /// Set only inside Revert, so that a programmatic change is not mistaken for a user's click.
    /// </summary>
    private bool suppress;

    public CardRowViewModel(Core.Dashboard.DashboardCardStatus status, bool arabic, string moduleName)
    {
        Key = status.Provider.Key;
        Title = arabic ? status.Provider.TitleAr : status.Provider.TitleEn;
        Icon = status.Provider.Icon;
        ModuleName = moduleName;
        ModuleDisabled = !status.ModuleEnabled;
        // Sets the backing field rather than IsEnabled, so building the row raises no change and
        // starts no save.
        isEnabled = status.IsEnabled;
    }

    public string Key { get; }

    public string Title { get; }

    public string Icon { get; }

    /// <summary>The module the counter reads from.</summary>
    public string ModuleName { get; }

    /// <summary>The module is switched off, so the card will not show data regardless.</summary>
    public bool ModuleDisabled { get; }

    public Func<CardRowViewModel, Task>? Changed { get; set; }

    public void Revert(bool value)
    {
        // While suppress is true, OnIsEnabledChanged returns early, so undoing a failed save does
        // not trigger another save.
        suppress = true;
        IsEnabled = value;
        suppress = false;
    }

    partial void OnIsEnabledChanged(bool value)
    {
        if (suppress)
            return;
        ModuleRowViewModel.Defer(() => Changed?.Invoke(this)!);
    }
}
