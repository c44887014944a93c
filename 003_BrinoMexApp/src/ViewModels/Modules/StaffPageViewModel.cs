/*
 * Hosts the staff module and moves between its list, detail and form pages. Each navigation method
 * builds a new sub-page through dependency injection, supplying this host plus any id as extra
 * constructor arguments, and passes it to the base ShowAsync. Loading the module always opens the
 * list first.
 */
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Export;
using BrinoMex.Core.Staff;
using BrinoMex.App.Services;
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrinoMex.Core.Security;
using Microsoft.Extensions.DependencyInjection;
namespace BrinoMex.App.ViewModels.Modules;

public sealed class StaffPageViewModel(UiContext ui, IServiceProvider services) : ModuleHostViewModel(ui)
{
    public override string Title => T("Nav_Staff");
    public override Task LoadAsync() => ShowListAsync();
    public Task ShowListAsync() => ShowAsync(ActivatorUtilities.CreateInstance<StaffListViewModel>(services, this));
    public Task ShowDetailAsync(Guid id) => ShowAsync(ActivatorUtilities.CreateInstance<StaffDetailViewModel>(services, this, id));
    /// <summary>
    /// A null id is passed to the form as Guid.Empty, so the form gets a plain Guid either way.
    /// </summary>
    public Task ShowFormAsync(Guid? id) => ShowAsync(ActivatorUtilities.CreateInstance<StaffFormViewModel>(services, this, id ?? Guid.Empty));
}
