/*
 * Provides one search across clients, cases, sessions, documents, contracts, invoices and
 * receipts, limited to the kinds the current user may see. GlobalSearchService decides which kinds
 * are visible by checking each kind's gating module for availability and "view" permission. It
 * then queries each visible service in turn, keeps at most perKind hits per kind, and builds a
 * title and subtitle for each. Client names are loaded once and shared by kinds that hold only a
 * client id. Cases are searched before sessions because the full case result feeds the session
 * filter.
 */
using BrinoMex.Core.Documents;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Sessions;

namespace BrinoMex.Core.Search;

/// <summary>What a search hit points at.</summary>
public enum SearchHitKind { Client, Case, Session, Document, Contract, Invoice, Receipt }

/// <summary>One global-search result.</summary>
public sealed record SearchHit(SearchHitKind Kind, Guid Id, string Title, string Subtitle);

public interface IGlobalSearchService
{
    /// <summary>Searches across the modules each user is actually allowed to see — never leaks a hit
    /// the user's module/department scope should not reveal. Under two characters returns nothing.</summary>
    Task<IReadOnlyList<SearchHit>> SearchAsync(string text, int perKind = 8);

    /// <summary>The search kinds this user may see, used to label groups in the UI.</summary>
    IReadOnlyList<SearchHitKind> AvailableKinds { get; }
}

public sealed class GlobalSearchService : IGlobalSearchService
{
    private readonly Clients.IClientService clients;
    private readonly Cases.ICaseService cases;
    private readonly ISessionService sessions;
    private readonly IDocumentService documents;
    private readonly IContractService contracts;
    private readonly IInvoiceService invoices;
    private readonly IPaymentService payments;
    private readonly Modules.IModuleService modules;
    private readonly Security.IAuthorizationService authz;

    public GlobalSearchService(
        Clients.IClientService clients, Cases.ICaseService cases, ISessionService sessions,
        IDocumentService documents, IContractService contracts, IInvoiceService invoices,
        IPaymentService payments, Modules.IModuleService modules, Security.IAuthorizationService authz)
    {
        this.clients = clients; this.cases = cases; this.sessions = sessions;
        this.documents = documents; this.contracts = contracts; this.invoices = invoices;
        this.payments = payments; this.modules = modules; this.authz = authz;
    }

    /// <summary>
    /// Re-evaluated on every read; a kind is listed only when its module is both available and
    /// viewable, in Map order.
    /// </summary>
    public IReadOnlyList<SearchHitKind> AvailableKinds =>
        Map.Where(m => modules.IsAvailable(m.module) && authz.Can(m.module, "view"))
           .Select(m => m.kind).ToList();

    /// <summary>Each kind maps to the module whose visibility gates it.</summary>
    private static readonly (SearchHitKind kind, string module)[] Map =
    {
        (SearchHitKind.Client,   "clients"),
        (SearchHitKind.Case,     "cases"),
        (SearchHitKind.Session,  "sessions"),
        (SearchHitKind.Document, "documents"),
        (SearchHitKind.Contract, "contracts"),
        (SearchHitKind.Invoice,  "invoices"),
        (SearchHitKind.Receipt,  "payments")
    };

    public async Task<IReadOnlyList<SearchHit>> SearchAsync(string text, int perKind = 8)
    {
        // Null becomes empty and surrounding spaces are trimmed, so " a " counts as one character
        // and returns no hits.
        var s = text?.Trim() ?? "";
        if (s.Length < 2) return Array.Empty<SearchHit>();

        // Taken once so every branch below sees the same permission snapshot for this call.
        var kinds = AvailableKinds.ToHashSet();
        var hits = new List<SearchHit>();

        // Names are resolved once and reused by every module that only carries an id.
        var clientNames = kinds.Contains(SearchHitKind.Client) || kinds.Contains(SearchHitKind.Case) ||
                          kinds.Contains(SearchHitKind.Invoice) || kinds.Contains(SearchHitKind.Contract) ||
                          kinds.Contains(SearchHitKind.Receipt)
            ? await clients.GetNamesAsync()
            : new Dictionary<Guid, string>();

        // Subtitle joins the client number with mobile, or email when mobile is null, dropping
        // empty parts; a client with neither shows only the number.
        if (kinds.Contains(SearchHitKind.Client))
            hits.AddRange((await clients.SearchAsync(s, null, false)).Take(perKind).Select(c => new SearchHit(
                SearchHitKind.Client, c.Id, c.NameAr,
                string.Join(" · ", new[] { c.Number, c.Mobile ?? c.Email ?? "" }.Where(x => x.Length > 0)))));

        // Stays empty when cases are hidden, so sessions then match only on outcome or notes text.
        var caseHits = new List<Cases.Case>();
        if (kinds.Contains(SearchHitKind.Case))
        {
            // The whole result is kept, not just perKind, so sessions of any matching case can be
            // found.
            caseHits = (await cases.SearchAsync(new Cases.CaseQuery { Search = s })).ToList();
            hits.AddRange(caseHits.Take(perKind).Select(c => new SearchHit(
                SearchHitKind.Case, c.Id, $"{c.Number} — {c.Subject}",
                string.Join(" · ", new[] { clientNames.GetValueOrDefault(c.ClientId, ""), c.CurrentStage?.AutomatedNumber ?? "" }.Where(x => x.Length > 0)))));
        }

        if (kinds.Contains(SearchHitKind.Session))
        {
            // The session query carries no text filter, so sessions are matched by case and text here.
            var caseIds = caseHits.Select(c => c.Id).ToHashSet();
            // All non-cancelled sessions are loaded and filtered in memory, then the newest
            // perKind are kept; the subtitle falls back to the case subject when there is no
            // outcome.
            var all = await sessions.SearchAsync(new SessionQuery { IncludeCancelled = false });
            hits.AddRange(all
                .Where(e => caseIds.Contains(e.Case.Id) || (e.Session.Outcome?.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false)
                            || (e.Session.Notes?.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false))
                .OrderByDescending(e => e.Session.Date)
                .Take(perKind)
                .Select(e => new SearchHit(
                    SearchHitKind.Session, e.Session.Id,
                    $"{e.Session.Date:dd/MM/yyyy HH:mm} — {e.Case.Number}",
                    e.Session.Outcome ?? e.Case.Subject)));
        }

        if (kinds.Contains(SearchHitKind.Document))
        {
            // Subtitle combines the current version's file name and the case number, each dropped
            // when absent.
            var all = await documents.SearchAsync(new DocumentQuery { Search = s });
            hits.AddRange(all.Take(perKind).Select(e => new SearchHit(
                SearchHitKind.Document, e.Document.Id, e.Document.Title,
                string.Join(" · ", new[] { e.Document.Current?.File.OriginalName ?? "", e.Case?.Number ?? "" }.Where(x => x.Length > 0)))));
        }

        if (kinds.Contains(SearchHitKind.Contract))
        {
            // Subtitle is the client name, or empty when the id is not in the name dictionary.
            var all = await contracts.SearchAsync(new ContractQuery { Search = s });
            hits.AddRange(all.Take(perKind).Select(e => new SearchHit(
                SearchHitKind.Contract, e.Contract.Id, $"{e.Contract.Number} — {e.Contract.Title}",
                clientNames.GetValueOrDefault(e.Contract.ClientId, ""))));
        }

        if (kinds.Contains(SearchHitKind.Invoice))
        {
            var all = await invoices.SearchAsync(new InvoiceQuery { Search = s });
            // Invoices with an empty number are skipped before Take, so they never use up a slot;
            // the separator is always present, giving " · 150.00" style text when the client name
            // is missing.
            hits.AddRange(all.Where(e => e.Invoice.Number.Length > 0).Take(perKind).Select(e => new SearchHit(
                SearchHitKind.Invoice, e.Invoice.Id, e.Invoice.Number,
                clientNames.GetValueOrDefault(e.Invoice.ClientId, "") + " · " + Money.Format(e.Totals.Total))));
        }

        if (kinds.Contains(SearchHitKind.Receipt))
        {
            // Same subtitle shape as invoices: client name, separator, formatted amount.
            var all = await payments.SearchAsync(new PaymentQuery { Search = s });
            hits.AddRange(all.Take(perKind).Select(r => new SearchHit(
                SearchHitKind.Receipt, r.Id, r.Number,
                clientNames.GetValueOrDefault(r.ClientId, "") + " · " + Money.Format(r.Amount))));
        }

        // Results are grouped by kind in branch order, at most seven times perKind in total, 56
        // with the default.
        return hits;
    }
}
