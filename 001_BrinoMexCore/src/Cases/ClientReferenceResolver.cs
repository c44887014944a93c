/*
 * Backs the "client" audit reference on Case.ClientId. It shows a client as NameAr followed by its
 * number in parentheses, and gives null when the id matches no client.
 */
using System;
using System.Threading.Tasks;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Clients;

namespace BrinoMex.Core.Cases;

public sealed class ClientReferenceResolver : IAuditReferenceResolver
{
    private readonly IRepository<Client> _clients;
    public ClientReferenceResolver(IRepository<Client> clients) { _clients = clients; }
    public string Name => "client";
    public async Task<string?> ResolveAsync(Guid id)
    {
        var c = await _clients.GetByIdAsync(id);
        return c is null ? null : c.NameAr + " (" + c.Number + ")";
    }
}
