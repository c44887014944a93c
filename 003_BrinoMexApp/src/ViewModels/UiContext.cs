/*
 * Bundles the text, dialog and logging services so a view model receives one object instead of
 * three.
 */
using BrinoMex.App.Services;
using BrinoMex.Core.Abstractions;

namespace BrinoMex.App.ViewModels;

/// <summary>أدوات واجهة المستخدم لكل ViewModel.</summary>
public sealed class UiContext
{
    public UiContext(ITextProvider text, IDialogService dialogs, IAppLogger logger)
    {
        Text = text;
        Dialogs = dialogs;
        Logger = logger;
    }

    public ITextProvider Text { get; }
    public IDialogService Dialogs { get; }
    public IAppLogger Logger { get; }
}
