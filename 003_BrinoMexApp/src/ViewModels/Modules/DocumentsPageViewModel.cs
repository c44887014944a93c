/*
 * Hosts the documents module by building a fresh list, detail or form view model on each
 * navigation and passing it to ShowAsync. ActivatorUtilities fills constructor services from the
 * kept provider and takes this host and any ids as extra arguments.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoMex.App.ViewModels.Modules;

/// <summary>المستندات — يستبدل عرض القائمة داخل الغلاف المشترك.</summary>
public sealed class DocumentsPageViewModel : ModuleHostViewModel
{
    /// <summary>نحتفظ بمزود الخدمات لأننا نعمل الصفحات الفرعية حسب الاختيار.</summary>
    private readonly IServiceProvider _services;

    public DocumentsPageViewModel(UiContext ui, IServiceProvider services) : base(ui)
    {
        _services = services;
    }

    public override string Title => T("Nav_Documents");

    public override Task LoadAsync() => ShowListAsync();

    public Task ShowListAsync()
        => ShowAsync(ActivatorUtilities.CreateInstance<DocumentListViewModel>(_services, this));

    public Task ShowDetailAsync(Guid id)
        => ShowAsync(ActivatorUtilities.CreateInstance<DocumentDetailViewModel>(_services, this, id));

    /// <summary>
    /// Null ids become Guid.Empty, so the form always receives three Guid values in the order id,
    /// case, client.
    /// </summary>
    public Task ShowFormAsync(Guid? id, Guid? caseId = null, Guid? clientId = null)
        => ShowAsync(ActivatorUtilities.CreateInstance<DocumentFormViewModel>(
            _services, this, id ?? Guid.Empty, caseId ?? Guid.Empty, clientId ?? Guid.Empty));
}
