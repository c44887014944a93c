/*
 * Switches the clients module between its list, detail and form sub-pages, building each one fresh
 * from the service provider with this host and any id as extra constructor arguments. Loading the
 * page always starts on the list.
 */
using Microsoft.Extensions.DependencyInjection;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>Clients index — hosts the list, and swaps in for detail / form.</summary>
public sealed class ClientsPageViewModel : ModuleHostViewModel
{
    private readonly IServiceProvider _services;

    public ClientsPageViewModel(UiContext ui, IServiceProvider services) : base(ui) => _services = services;

    public override string Title => T("Nav_Clients");

    public override Task LoadAsync() => ShowListAsync();

    public Task ShowListAsync() => ShowAsync(ActivatorUtilities.CreateInstance<ClientListViewModel>(_services, this));
    public Task ShowDetailAsync(Guid id) => ShowAsync(ActivatorUtilities.CreateInstance<ClientDetailViewModel>(_services, this, id));
    /// <summary>
    /// Add passes null here, so a form opened for a new client receives Guid.Empty rather than a
    /// client id.
    /// </summary>
    public Task ShowFormAsync(Guid? id) => ShowAsync(ActivatorUtilities.CreateInstance<ClientFormViewModel>(_services, this, id ?? Guid.Empty));
}
