/*
 * Lets any view model open another module's page and act on it, for example show a record's
 * details. MainViewModel attaches its navigation on start and detaches it on sign-out; while
 * nothing is attached, requests do nothing.
 */
using BrinoMex.App.ViewModels;
using BrinoMex.App.ViewModels.Modules;

namespace BrinoMex.App.Services;

/// <summary>Opens module pages and records through the shell's navigation.</summary>
public sealed class AppNavigator
{
    /// <summary>Navigates to a module key and returns its page, or null when the user may not open it.</summary>
    private Func<string, Task<IPageViewModel?>>? _navigate;

    public void Attach(Func<string, Task<IPageViewModel?>>? navigate) => _navigate = navigate;

    /// <summary>Opens the module's page and, when it is a <typeparamref name="TPage"/>, runs the action on it.</summary>
    public async Task OpenAsync<TPage>(string moduleKey, Func<TPage, Task> action) where TPage : class, IPageViewModel
    {
        if (_navigate == null)
            return;
        if (await _navigate(moduleKey) is TPage page)
            await action(page);
    }

    /// <summary>
    /// Opens the record of a search hit or a notification: its module's page, then the record
    /// itself when an id is given.
    /// </summary>
    public Task OpenRecordAsync(string? moduleKey, Guid? id)
    {
        if (moduleKey is null)
            return Task.CompletedTask;
        if (id is not { } recordId)
            return OpenAsync<IPageViewModel>(moduleKey, _ => Task.CompletedTask);
        return moduleKey switch
        {
            "clients" => OpenAsync<ClientsPageViewModel>(moduleKey, p => p.ShowDetailAsync(recordId)),
            "cases" => OpenAsync<CasesPageViewModel>(moduleKey, p => p.ShowDetailAsync(recordId)),
            "sessions" => OpenAsync<SessionsPageViewModel>(moduleKey, p => p.OpenSessionAsync(recordId)),
            "tasks" => OpenAsync<TasksPageViewModel>(moduleKey, p => p.OpenTaskAsync(recordId)),
            "documents" => OpenAsync<DocumentsPageViewModel>(moduleKey, p => p.ShowDetailAsync(recordId)),
            "contracts" => OpenAsync<ContractsPageViewModel>(moduleKey, p => p.ShowDetailAsync(recordId)),
            "invoices" => OpenAsync<InvoicesPageViewModel>(moduleKey, p => p.ShowDetailAsync(recordId)),
            "payments" => OpenAsync<PaymentsPageViewModel>(moduleKey, p => p.ShowDetailAsync(recordId)),
            _ => OpenAsync<IPageViewModel>(moduleKey, _ => Task.CompletedTask),
        };
    }
}
