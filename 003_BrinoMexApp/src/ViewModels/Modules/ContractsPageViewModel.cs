/*
 * Hosts the contracts section and switches it between list, detail and form view models. Each is
 * built through dependency injection with this host passed in, so it can navigate back.
 */
using Microsoft.Extensions.DependencyInjection;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>قسم العقود — قائمة/تفصيل/نموذج.</summary>
public sealed class ContractsPageViewModel : ModuleHostViewModel
{
    private readonly IServiceProvider _services;

    public ContractsPageViewModel(UiContext ui, IServiceProvider services) : base(ui)
    {
        _services = services;
    }

    public override string Title => T("Nav_Contracts");
    public override Task LoadAsync() => ShowListAsync();

    /// <summary>
    /// ActivatorUtilities fills the remaining constructor parameters from the service provider,
    /// after the explicit arguments.
    /// </summary>
    public Task ShowListAsync() => ShowAsync(ActivatorUtilities.CreateInstance<ContractListViewModel>(_services, this));
    public Task ShowDetailAsync(Guid id) => ShowAsync(ActivatorUtilities.CreateInstance<ContractDetailViewModel>(_services, this, id));

    /// <summary>
    /// A null id becomes Guid.Empty in ContractFormArgs; the client, case and renew-from ids pass
    /// through as given.
    /// </summary>
    public Task ShowFormAsync(Guid? id, Guid? clientId = null, Guid? caseId = null, Guid? renewFromId = null)
        => ShowAsync(ActivatorUtilities.CreateInstance<ContractFormViewModel>(_services, this, new ContractFormArgs(id ?? Guid.Empty, clientId, caseId, renewFromId)));
}

/// <summary>معاملات فتح نموذج العقد (id + clientId + caseId + renewFromId).</summary>
public sealed record ContractFormArgs(Guid Id, Guid? ClientId, Guid? CaseId, Guid? RenewFromId);
