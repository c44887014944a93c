/*
 * Pairs a legal document with a read-only list of unknown placeholder strings.
 */
using BrinoMex.Core.Documents;

namespace BrinoMex.Core.Templates;

public sealed record GeneratedDocument(
    LegalDocument Document,
    IReadOnlyList<string> UnknownPlaceholders);
