/*
 * Settings-screen row types for module activation, custom-field type choice and custom-field
 * listing, plus an editor for one list option of a custom field. The two records override ToString
 * to return Name, so a control with no template shows the display name. A field row reads its
 * definition once in the constructor. Its properties are get-only.
 */
using BrinoMex.Core.CustomFields;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrinoMex.App.ViewModels.Settings;

/// <summary>
/// صف وحدة في شاشة تفعيل الوحدات.
/// </summary>
public sealed record ModuleOption(string Key, string Name, bool IsImplemented)
{
    public override string ToString() => Name;
}

/// <summary>
/// نوع حقل مخصّص قابل للاختيار.
/// </summary>
public sealed record FieldTypeOption(CustomFieldType Type, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// صفّ حقل مخصّص معروض.
/// </summary>
public sealed class CustomFieldRowViewModel
{
    public CustomFieldRowViewModel(CustomFieldDefinition def, string typeName, bool arabic)
    {
        Definition = def;
        // Label follows the chosen language, while LabelEn is always the English label.
        Label = def.Label(arabic);
        LabelEn = def.LabelEn;
        TypeName = typeName;
        IsRequired = def.IsRequired;
        IsActive = def.IsActive;
        // Inactive options are skipped and the rest are joined with the Arabic comma: for active A
        // and C and inactive B this gives "A، C". With no active options it gives an empty string.
        Options = string.Join("، ", def.Options.Where(o => o.IsActive).Select(o => o.DisplayText(arabic)));
    }

    public CustomFieldDefinition Definition { get; }
    public string Label { get; }
    public string LabelEn { get; }
    public string TypeName { get; }
    public bool IsRequired { get; }
    public bool IsActive { get; }
    public string Options { get; }
}

/// <summary>
/// محرّر خيار قائمة حقل مخصّص (نصا عربي وإنجليزي مستقلان).
/// </summary>
public sealed partial class OptionEditViewModel : ObservableObject
{
    /// <summary>
    /// Each editor gets a new Guid unless an initializer sets one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public bool IsNew { get; init; }
    [ObservableProperty] private string _textAr = "";
    [ObservableProperty] private string _textEn = "";
    /// <summary>
    /// New options start active.
    /// </summary>
    [ObservableProperty] private bool _isActive = true;
}
