/*
 * Holds the editable state of one custom field and converts between the stored raw string and the
 * typed value the form shows. The constructor decodes the stored value once into Text, Date, Flag
 * or SelectedOption, chosen by the field type, and RawValue encodes it back through
 * CustomFieldValueCodec when saving. Options is filled before the switch, because the dropdown
 * case looks up the current selection by id in that list.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using BrinoMex.Core.CustomFields;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrinoMex.App.ViewModels;

/// <summary>
/// One dynamic custom field's editable state. Only the property that matches the field
/// type is used; <see cref="RawValue"/> returns the ready-to-save string (or null when
/// left empty). Option labels are pre-resolved for the active UI language.
/// </summary>
public sealed partial class CustomFieldValueViewModel : ObservableObject
{
    public CustomFieldDefinition Definition { get; }

    /// <summary>The field label in the active UI language.</summary>
    public string Label { get; }

    public bool IsRequired => Definition.IsRequired;

    /// <summary>
    /// Each flag compares the same FieldType, so at most one is true, and the view uses it to pick
    /// which input to show.
    /// </summary>
    public bool IsText => Definition.FieldType == CustomFieldType.Text;
    public bool IsMultiline => Definition.FieldType == CustomFieldType.MultilineText;
    public bool IsNumber => Definition.FieldType == CustomFieldType.Number;
    public bool IsDate => Definition.FieldType == CustomFieldType.Date;
    public bool IsBoolean => Definition.FieldType == CustomFieldType.Boolean;
    public bool IsDropdown => Definition.FieldType == CustomFieldType.Dropdown;

    [ObservableProperty] private string? _text;
    [ObservableProperty] private DateTime? _date;
    [ObservableProperty] private bool _flag;
    [ObservableProperty] private FieldOption? _selectedOption;

    /// <summary>
    /// Filled only in the constructor and never changed afterwards.
    /// </summary>
    public ObservableCollection<FieldOption> Options { get; } = new();

    /// <param name="definition">Field definition.</param>
    /// <param name="raw">Currently stored raw value, or null.</param>
    /// <param name="arabic">True when the active UI language is Arabic.</param>
    /// <param name="disabledSuffix">Localized suffix appended to a de-activated option's label.</param>
    public CustomFieldValueViewModel(CustomFieldDefinition definition, string? raw, bool arabic, string disabledSuffix)
    {
        Definition = definition;
        Label = definition.Label(arabic);

        // The select shows all active options; a value whose option was since de-activated
        // is still offered (flagged) so the existing binding is never silently dropped.
        System.Guid.TryParse(raw, out var currentOption);
        // This runs for every field type, not only dropdowns, so non-dropdown fields get an option
        // list too. A de-activated option is kept only when its id equals the parsed stored value.
        foreach (var o in definition.Options.Where(o => o.IsActive || o.Id == currentOption))
        {
            Options.Add(new FieldOption(
                o.Id,
                o.IsActive ? o.DisplayText(arabic) : $"{o.DisplayText(arabic)} ({disabledSuffix})"));
        }

        switch (definition.FieldType)
        {
            case CustomFieldType.Number:
                // When decoding succeeds, the number is shown with invariant formatting, so a
                // decoded 12.5 appears as "12.5". When decoding returns null, the stored raw text
                // is shown unchanged, so a non-numeric value stays visible and can be edited.
                Text = CustomFieldValueCodec.DecodeNumber(raw)?.ToString(CultureInfo.InvariantCulture) ?? raw;
                break;
            case CustomFieldType.Date:
                Date = CustomFieldValueCodec.DecodeDate(raw);
                break;
            case CustomFieldType.Boolean:
                Flag = CustomFieldValueCodec.DecodeBool(raw);
                break;
            case CustomFieldType.Dropdown:
                // Picks the instance from Options, so the selection is the same object the list
                // holds. The result is null when no option's id matches the stored value.
                SelectedOption = Options.FirstOrDefault(o => o.Id == currentOption);
                break;
            default:
                // Text, Multiline and any other type show the stored string as-is.
                Text = raw;
                break;
        }
    }

    /// <summary>
    /// The raw value to persist, or null when the field is left empty.
    /// </summary>
    public string? RawValue => Definition.FieldType switch
    {
        CustomFieldType.Number => string.IsNullOrWhiteSpace(Text) ? null
            : decimal.TryParse(Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var n)
                ? CustomFieldValueCodec.EncodeNumber(n)
                : Text.Trim(), // not numeric — keep the text

        CustomFieldType.Date => CustomFieldValueCodec.EncodeDate(Date),

        CustomFieldType.Boolean => CustomFieldValueCodec.EncodeBool(Flag),

        CustomFieldType.Dropdown => SelectedOption?.Id.ToString(),

        _ => string.IsNullOrWhiteSpace(Text) ? null : Text.Trim(),
    };
}
