/*
 * Builds one custom-field input per field definition for an entity form and merges the edited
 * values back into the entity's key/value map. Load must run before Collect, because Collect reads
 * only the view models that Load created. Both methods key the map by the definition's Id as a
 * string.
 */
using System.Collections.ObjectModel;
using BrinoMex.Core.CustomFields;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrinoMex.App.ViewModels;

/// <summary>
/// A reusable group of dynamic custom-field inputs for an entity form. Load the active
/// field definitions + existing values, bind <see cref="Fields"/> in XAML, and call
/// <see cref="Collect"/> when saving.
/// </summary>
public sealed class CustomFieldsFormViewModel : ObservableObject
{
    /// <summary>Whether this form has any custom fields to show (hide the group if not).</summary>
    public bool HasFields => Fields.Count > 0;

    /// <summary>
    /// Replaced in place by Load rather than reassigned, so XAML bound to this collection keeps
    /// working.
    /// </summary>
    public ObservableCollection<CustomFieldValueViewModel> Fields { get; } = new();

    /// <summary>
    /// Build the inputs from the active field definitions and the entity's stored values.
    /// </summary>
    /// <param name="arabic">True when the active UI language is Arabic (selects which label/option text shows).</param>
    /// <param name="disabledSuffix">Localized suffix appended to a de-activated option's label.</param>
    public void Load(IEnumerable<CustomFieldDefinition> activeDefinitions,
                     IReadOnlyDictionary<string, string?>? values,
                     bool arabic,
                     string disabledSuffix)
    {
        // Calling Load again discards the previous inputs instead of appending to them.
        Fields.Clear();
        foreach (var def in activeDefinitions.OrderBy(d => d.SortOrder))
        {
            string? raw = null;
            // When values is null or has no entry for this key, raw stays null and the field
            // starts empty.
            values?.TryGetValue(def.Id.ToString(), out raw);
            Fields.Add(new CustomFieldValueViewModel(def, raw, arabic, disabledSuffix));
        }
        // HasFields is computed from the collection, so nothing raises its change on its own, and
        // it is raised by hand after the rebuild.
        OnPropertyChanged(nameof(HasFields));
    }

    /// <summary>
    /// The current values as the map to persist on the entity. <paramref name="existing"/> is
    /// the entity's existing map; empty fields are removed, others set.
    /// </summary>
    public Dictionary<string, string> Collect(IReadOnlyDictionary<string, string>? existing = null)
    {
        // Works on a copy, so the caller's map is never changed. Keys for fields not shown on this
        // form carry over untouched.
        var map = existing is null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>(existing);

        foreach (var vm in Fields)
        {
            var raw = vm.RawValue;
            // A null RawValue means the field is empty, and its key is dropped instead of stored
            // as empty. Any other value overwrites the existing entry.
            if (raw is null)
                map.Remove(vm.Definition.Id.ToString());
            else
                map[vm.Definition.Id.ToString()] = raw;
        }
        return map;
    }
}
