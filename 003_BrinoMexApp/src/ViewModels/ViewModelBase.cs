/*
 * Base for screen view models that centralises busy state and error text. Derived screens wrap
 * their commands in RunAsync, which turns known failure kinds into readable messages instead of
 * letting them escape. Before saving they call HasInvalidInput, and after an operation that
 * returns a result they call Check; both leave the reason in ErrorMessage.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Common;
using BrinoMex.Core.Licensing;
using BrinoMex.App.Controls;
using BrinoMex.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrinoMex.App.ViewModels;

public abstract partial class ViewModelBase : ObservableObject
{
    /// <summary>
    /// True only while RunAsync is awaiting an action; the finally block resets it even when the
    /// action throws.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _successMessage;

    protected ViewModelBase(UiContext ui)
    {
        Ui = ui;
    }

    protected UiContext Ui { get; }
    protected ITextProvider Text => Ui.Text;
    protected IDialogService Dialogs => Ui.Dialogs;

    public string T(string key) => Text.Get(key);

    /// <summary>Counted up by BeginReload.</summary>
    private int _reloadVersion;

    /// <summary>
    /// Marks the start of a reload. The returned check stays true until a newer reload starts, so
    /// a search that ends after a newer one can leave the rows alone.
    /// </summary>
    protected Func<bool> BeginReload()
    {
        var version = ++_reloadVersion;
        return () => version == _reloadVersion;
    }

    protected async Task RunAsync(Func<Task> action)
    {
        try
        {
            IsBusy = true;
            // Clears the previous error first, so a successful retry leaves no stale message
            // behind.
            ErrorMessage = null;
            // No exception from the action reaches the caller; callers learn of failure only
            // through ErrorMessage.
            await action();
        }
        catch (PermissionDeniedException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (ReadOnlyModeException)
        {
            ErrorMessage = Text.Get("License_ReadOnlyError");
        }
        catch (StorageException ex)
        {
            // Storage and unexpected errors are logged, while permission and read-only failures
            // are only shown.
            Ui.Logger.Error("Storage error", ex);
            ErrorMessage = Text.Format("Err_Storage", ex.Message);
        }
        catch (Exception ex)
        {
            // Reached only by exceptions the earlier, more specific catches did not match.
            Ui.Logger.Error($"Unexpected error in {GetType().Name}", ex);
            ErrorMessage = Text.Format("Err_Unexpected", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // إدخال تاريخ غير صالح في أي حقل يمنع الحفظ ويُعلَن صراحة، لا يُقبَل بصمت.
    protected bool HasInvalidInput(IEnumerable<object>? children = null)
    {
        // Checks this view model through InvalidInputs, and also the children when they are given.
        if (!InvalidInputs.Any((object)this)
            && (children is null || !InvalidInputs.Any(children)))
        {
            return false;
        }

        // The message is set only on failure; when input is valid, any existing ErrorMessage is
        // left as it was.
        ErrorMessage = T("Err_InvalidDate");
        return true;
    }

    // ترجع false وتُعلن سبب الرفض بدلاً من النجاح الصامت.
    protected bool Check(OperationResult result)
    {
        // A success clears any earlier error, so the screen shows no old rejection.
        ErrorMessage = result.Success ? null : result.ErrorText;
        return result.Success;
    }
}
