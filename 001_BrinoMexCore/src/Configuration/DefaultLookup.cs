/*
 * Default lookup entry that refers to its parents by code, not by id.
 */
namespace BrinoMex.Core.Configuration;

public sealed record DefaultLookup(
    string Code, string NameAr, string NameEn,
    string? ParentCode = null, string? SecondaryParentCode = null,
    bool IsFinal = false, string? Color = null);
