/*
 * One opponent as the case form edits it: name, party role, the opponent's lawyer and notes. A new
 * row gets a fresh id, as a new CaseParty does.
 */
using BrinoMex.App.ViewModels.Settings;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>An editable opponent row of the case form.</summary>
public sealed partial class OpponentEditViewModel : ObservableObject
{
    public Guid Id { get; set; } = Guid.NewGuid();
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private LookupOption? _role;
    [ObservableProperty] private string? _lawyer;
    [ObservableProperty] private string? _notes;
}
