/*
 * Supplies tax-rate choices to a picker, which shows each by Name.
 */
namespace BrinoMex.App.ViewModels.Modules;

/// <summary>A tax-rate picker entry; a <c>null</c> id is the exempt entry.</summary>
public sealed record TaxRateOption(Guid? Id, string Name)
{
    public override string ToString() => Name;
}
