/*
 * Wraps a power of attorney with caller-computed type, status and expiry flags, and reads
 * everything else straight from Poa.
 */
using BrinoMex.App.Services;
using BrinoMex.Core.Clients;
using BrinoMex.Core.Common;
using BrinoMex.Core.Security;
using CommunityToolkit.Mvvm.Input;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>
/// Nothing here derives TypeName, Status or either expiry flag from Poa, so they only stay
/// consistent with it if the caller builds them together.
/// </summary>
public sealed record PoaRow(
    PowerOfAttorney Poa,
    string TypeName,
    string Status,
    bool IsExpired,
    bool IsExpiringSoon)
{
    public string Number => Poa.Number;
    public string IssueDate => DetailFields.Date(Poa.IssueDate);
    /// <summary>
    /// A null expiry date shows a dash and is never passed to DetailFields.Date.
    /// </summary>
    public string ExpiryDate => Poa.ExpiryDate.HasValue ? DetailFields.Date(Poa.ExpiryDate) : "—";
    public bool HasAttachment => Poa.Attachment is not null;
    public bool IsArchived => Poa.IsArchived;
}
