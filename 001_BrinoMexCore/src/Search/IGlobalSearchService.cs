/*
 * Global search over the listed record kinds. SearchAsync takes a text and a per-kind hit count,
 * which defaults to 8. MinLength sets the shortest query at two characters.
 */
namespace BrinoMex.Core.Search;

/** Typy výsledků globálního vyhledávání. */
public enum SearchHitKind
{
    Client,
    Case,
    Session,
    Document,
    Contract,
    Invoice,
    Receipt,
}

public interface IGlobalSearchService
{
    /** Minimální délka dotazu. */
    public const int MinLength = 2;

    IReadOnlyList<SearchHitKind> AvailableKinds { get; }

    Task<IReadOnlyList<SearchHit>> SearchAsync(string text, int perKind = 8);
}
