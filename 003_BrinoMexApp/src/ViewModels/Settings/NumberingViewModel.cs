/*
 * Lists each numbering sequence with its editable prefix and a computed preview of its next
 * number, and writes edited prefixes back through the numbering service. ReloadAsync builds one
 * NumberingRow per sequence key, awaiting a preview for each. SaveAsync writes every row's prefix,
 * collects any failures, then reloads so the previews reflect what was stored. Both paths run
 * inside the base class's RunAsync.
 */
using System.Collections.ObjectModel;
using BrinoMex.Core.Common;
using BrinoMex.Core.Numbering;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Settings;

/// <summary>One row of the numbering editor: a sequence, its prefix and
/// an always-fresh preview of its next number (the preview is
/// computed by <c>INumberingService.PreviewNextAsync</c>,
/// never persisted).</summary>
/// <remarks>MVVM Toolkit's <c>[ObservableProperty]</c> source generator.
/// <see cref="Prefix"/> and <see cref="Next"/> get
/// declared <c>[MemberNotNull]</c> assignments so their string nullability
/// stays accurate.</remarks>
public sealed partial class NumberingRow : ObservableObject
{
    /// <summary>
    /// The grid edits this generated Prefix property, and SaveAsync reads it back unchanged.
    /// </summary>
    [ObservableProperty] private string _prefix;
    [ObservableProperty] private string _next;

    public NumberingRow(string key, string name, string prefix, string next)
    {
        Key = key;
        Name = name;
        // The backing fields are assigned directly, so building a row raises no PropertyChanged.
        _prefix = prefix;
        _next = next;
    }

    /// <summary>Sequence identifier passed back to the service on save.</summary>
    public string Key { get; }

    /// <summary>Localized sequence name shown in the grid's first column.</summary>
    public string Name { get; }
}

public sealed partial class NumberingViewModel(UiContext ui, INumberingService numbering)
    : ViewModelBase(ui), IPageViewModel
{
    public string Title => T("Settings_Numbering");
    public ObservableCollection<NumberingRow> Rows { get; } = [];

    public Task LoadAsync() => RunAsync(ReloadAsync);

    /// <summary>Reloads the list: for every registered sequence, in order,
    /// its prefix and a fresh preview of its next number, fetched one after
    /// another. <c>PreviewNextAsync</c> mutates nothing.</summary>
    private async Task ReloadAsync()
    {
        // Clearing first makes a reload after saving replace the rows instead of appending
        // duplicates.
        Rows.Clear();
        // The set and order of rows come from the default prefix table, not from the stored
        // prefixes. A key with no stored prefix shows an empty prefix.
        foreach (var key in SequenceKeys.DefaultPrefixes.Keys)
            Rows.Add(new NumberingRow(
                key, T("Seq_" + key),
                numbering.Prefixes.GetValueOrDefault(key, ""), await numbering.PreviewNextAsync(key)));
    }

    /// <summary>Saves every row's prefix, then reloads the list.</summary>
    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        var errors = new List<string>();
        // Save prefixes only — a preview is never persisted.
        foreach (var row in Rows)
        {
            // Each row is saved on its own, so one failure does not stop the rest. For example,
            // with three rows and the second failing, the first and third are still saved and the
            // message holds one line.
            var result = await numbering.SetPrefixAsync(row.Key, row.Prefix);
            if (!result.Success) errors.Add(row.Name + ": " + result.ErrorText);
        }

        // A full success sets this back to null, so an earlier error does not linger.
        ErrorMessage = errors.Count > 0 ? string.Join(Environment.NewLine, errors) : null;
        if (errors.Count == 0) SuccessMessage = T("Common_Saved");
        // This also runs after errors, and it rebuilds the rows from the stored prefixes, so an
        // edit that failed to save is discarded from the grid.
        await ReloadAsync();
    });
}
