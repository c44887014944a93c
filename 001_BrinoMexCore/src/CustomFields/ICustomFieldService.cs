/*
 * Contract for user-defined fields per module. Definitions are kept per module key, carry a
 * CustomFieldType, and can be inactive or required. Values live on records as raw strings keyed by
 * field key; ValidateValues checks them and FormatValue shows them. Writes and ordering return
 * OperationResult, and Changed signals updates with a string argument.
 */
using BrinoMex.Core.Common;
using BrinoMex.Core.Modules;

namespace BrinoMex.Core.CustomFields;

/// <summary>
/// Value kinds that drive checking in ValidateValues and display in FormatValue: numbers and dates
/// must parse, and Dropdown values must match an option.
/// </summary>
public enum CustomFieldType
{
    Text,
    Number,
    Date,
    Boolean,
    Dropdown,
    MultilineText
}

/// <summary>
/// Stores custom-field definitions one JSON file per module and manages
/// them. A module is supported only when its key is currently installed.
/// Renumbers dense sort order under the same guard.
/// </summary>
public interface ICustomFieldService
{
    /// <summary>Modules that may carry custom fields, in display order.</summary>
    IReadOnlyList<ModuleDefinition> SupportedModules { get; }

    /// <summary>Definitions of a module; loads/migrates its file on first use.
    /// Inactive definitions included when <paramref name="includeInactive"/> is set.</summary>
    Task<IReadOnlyList<CustomFieldDefinition>> GetDefinitionsAsync(string moduleKey, bool includeInactive = false);

    Task<OperationResult<CustomFieldDefinition>> AddAsync(CustomFieldDefinition definition);
    /// <summary>
    /// Update, toggle and move address a definition by its Guid id, not by module key.
    /// </summary>
    Task<OperationResult> UpdateAsync(CustomFieldDefinition definition);
    Task<OperationResult> SetActiveAsync(Guid id, bool active);
    Task<OperationResult> MoveAsync(Guid id, int delta);

    /// <summary>Validates a raw values dictionary (values keyed by field Key) against
    /// the definitions: required presence, numeric/date parsing, dropdown membership
    /// (an inactive option stays valid when already selected — the lookup convention),
    /// unknown value keys. Returns error messages; empty when valid.</summary>
    IReadOnlyList<string> ValidateValues(IEnumerable<CustomFieldDefinition> definitions,
        IReadOnlyDictionary<string, string> values);

    /// <summary>Formats a stored raw value for display (culture-invariant).</summary>
    string FormatValue(CustomFieldDefinition definition, string raw);

    /// <summary>Disables and un-requires every custom-field definition in every module, keeping
    /// entered values. Called only from the full configuration reset (referential rule).</summary>
    Task DisableAllAsync();

    event EventHandler<string>? Changed;
}
