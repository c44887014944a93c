/*
 * Pairs a search hit with its kind label and icon, passing through its title and subtitle.
 */
using BrinoMex.Core.Search;

namespace BrinoMex.App.ViewModels;

/// <summary>One row of the global-search results list.</summary>
public sealed record SearchResultRow(SearchHit Hit, string KindName, string Icon)
{
    public string Title => Hit.Title;
    public string Subtitle => Hit.Subtitle;
}
