/*
 * Client service contract covering clients and their powers of attorney. Archived clients are
 * treated differently by each read: search takes an includeArchived flag, options keep only active
 * clients plus the current selection, and GetNamesAsync covers all of them. CheckDuplicatesAsync
 * can run before create or update. Archiving follows the blockers check.
 */
using BrinoMex.Core.Common;

namespace BrinoMex.Core.Clients;

/// <summary>
/// Kind of client, also usable as a search filter.
/// </summary>
public enum ClientType
{
    Individual,
    Company
}

public interface IClientService
{
    /// <summary>
    /// search and type are optional filters; includeArchived widens the result to archived clients.
    /// </summary>
    Task<IReadOnlyList<Client>> SearchAsync(string? search, ClientType? type, bool includeArchived);
    Task<Client?> GetAsync(Guid id);

    /// <summary>Active (unarchived) clients as selection options, plus the
    /// current one even when archived so edits can keep it.</summary>
    Task<IReadOnlyList<ClientOption>> GetOptionsAsync(Guid? currentId = null);

    /// <summary>Display name per client id, active and archived — for lists
    /// that show a client on a fact recorded before the client got archived.</summary>
    Task<IReadOnlyDictionary<Guid, string>> GetNamesAsync();

    Task<DuplicateCheck> CheckDuplicatesAsync(Client client);
    Task<OperationResult<Client>> CreateAsync(Client client);
    Task<OperationResult> UpdateAsync(Client client);
    Task<IReadOnlyList<string>> GetArchiveBlockersAsync(Guid id);
    Task<OperationResult> ArchiveAsync(Guid id, string? reason);
    Task<OperationResult> RestoreAsync(Guid id);

    Task<IReadOnlyList<PowerOfAttorney>> GetPowersOfAttorneyAsync(Guid clientId, bool includeArchived);
    /// <summary>
    /// newAttachmentPath is optional, so a power can be saved without a new file.
    /// </summary>
    Task<OperationResult<PowerOfAttorney>> SavePowerOfAttorneyAsync(PowerOfAttorney poa, string? newAttachmentPath);

    /// <summary>
    /// Archives the power (preserving its file in the living archive layer);
    /// a new power is recorded normally — nothing expires.
    /// </summary>
    Task<OperationResult> ArchivePowerOfAttorneyAsync(Guid poaId, string? reason);

    /// <summary>Powers expiring within the given number of days (Dashboard).</summary>
    Task<IReadOnlyList<(PowerOfAttorney Poa, Client Client)>> GetExpiringPowersOfAttorneyAsync(int days);

    /// <summary>Powers with ExpiryDate between the given dates (inclusive), for
    /// the calendar event panel.</summary>
    Task<IReadOnlyList<(PowerOfAttorney Poa, Client Client)>> GetPowersOfAttorneyExpiringBetweenAsync(DateTime from, DateTime to);
}
