/*
 * Shows the program's dialogs: messages and confirmations through MessageDialog, multi-field input
 * through PromptDialog, and the framework's file and folder pickers. Each dialog is modal and owned
 * by the window the user is working in; button labels come from the active language.
 */
using System.Diagnostics;
using System.Windows;
using BrinoMex.App.Views.Dialogs;
using BrinoMex.Core.Abstractions;
using Microsoft.Win32;

namespace BrinoMex.App.Services;

/// <summary>The WPF implementation of <see cref="IDialogService"/>.</summary>
public sealed class DialogService : IDialogService
{
    private readonly ITextProvider _text;

    public DialogService(ITextProvider text)
    {
        _text = text;
    }

    /// <summary>The active window, else the main window; null before the shell is shown.</summary>
    private static Window? Owner =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        ?? Application.Current?.MainWindow;

    private static bool ShowModal(Window dialog)
    {
        var owner = Owner;
        if (owner != null && owner != dialog && owner.IsVisible)
            dialog.Owner = owner;
        return dialog.ShowDialog() == true;
    }

    private static bool Pick(CommonDialog dialog)
        => (Owner is { } owner ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true;

    public bool Confirm(string title, string message, string? confirmText = null, bool destructive = false)
        => ShowModal(new MessageDialog(destructive ? DialogKind.Danger : DialogKind.Confirm, title, message,
            confirmText ?? _text.Get("Common_Yes"), _text.Get("Common_No")));

    public void Info(string title, string message) => Show(DialogKind.Info, title, message);
    public void Success(string title, string message) => Show(DialogKind.Success, title, message);
    public void Error(string title, string message) => Show(DialogKind.Error, title, message);

    private void Show(DialogKind kind, string title, string message)
        => ShowModal(new MessageDialog(kind, title, message, _text.Get("Common_Ok"), null));

    public string? PickOpenFile(string filter, string? initialDirectory = null)
    {
        var dialog = new OpenFileDialog { Filter = filter, CheckFileExists = true };
        if (!string.IsNullOrEmpty(initialDirectory))
            dialog.InitialDirectory = initialDirectory;
        return Pick(dialog) ? dialog.FileName : null;
    }

    public string? PickSaveFile(string filter, string defaultFileName, string? initialDirectory = null)
    {
        var dialog = new SaveFileDialog { Filter = filter, FileName = defaultFileName, OverwritePrompt = true };
        if (!string.IsNullOrEmpty(initialDirectory))
            dialog.InitialDirectory = initialDirectory;
        return Pick(dialog) ? dialog.FileName : null;
    }

    public void OpenFolder(string path)
        => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    public string? PickFolder(string? initialDirectory = null)
    {
        var dialog = new OpenFolderDialog();
        if (!string.IsNullOrEmpty(initialDirectory))
            dialog.InitialDirectory = initialDirectory;
        return Pick(dialog) ? dialog.FolderName : null;
    }

    public string[]? Prompt(string title, string message, IReadOnlyList<PromptField> fields,
        string? okText = null, Func<string[], string?>? validate = null)
    {
        // The required message names the fields that must be filled.
        var required = string.Join(_text.IsArabic ? "، " : ", ", fields.Where(f => f.Required).Select(f => f.Label));
        var dialog = new PromptDialog(title, message, fields, okText ?? _text.Get("Common_Ok"),
            _text.Get("Common_Cancel"), _text.Format("Err_FieldRequired", required), validate);
        return ShowModal(dialog) ? dialog.Values : null;
    }
}
