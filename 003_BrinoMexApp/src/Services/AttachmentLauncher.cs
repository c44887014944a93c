/*
 * Opens stored files for the user. OpenAsync checks the file against its recorded size and hash,
 * makes a view copy (so the stored original is never edited in place) and opens it with the
 * system's handler for its type; SaveCopyAsync writes a copy where the user picks.
 */
using System.Diagnostics;
using System.IO;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Files;

namespace BrinoMex.App.Services;

/// <summary>Opens and saves copies of files kept in the attachment store.</summary>
public sealed class AttachmentLauncher
{
    private readonly IAttachmentStore _store;
    private readonly IDialogService _dialogs;
    private readonly ITextProvider _text;

    public AttachmentLauncher(IAttachmentStore store, IDialogService dialogs, ITextProvider text)
    {
        _store = store;
        _dialogs = dialogs;
        _text = text;
    }

    public async Task OpenAsync(StoredFile file)
    {
        if (!await CheckAsync(file))
            return;
        var copy = await _store.CreateViewCopyAsync(file);
        Process.Start(new ProcessStartInfo(copy) { UseShellExecute = true });
    }

    /// <summary>True when the stored file is there and intact; otherwise tells the user.</summary>
    private async Task<bool> CheckAsync(StoredFile file)
    {
        if (await _store.VerifyAsync(file))
            return true;
        _dialogs.Error(file.OriginalName, _text.Get("Err_FileNotFound"));
        return false;
    }

    public async Task SaveCopyAsync(StoredFile file)
    {
        if (!await CheckAsync(file))
            return;
        var extension = Path.GetExtension(file.OriginalName);
        var destination = _dialogs.PickSaveFile($"*{extension}|*{extension}", file.OriginalName);
        if (destination is null)
            return;
        await _store.ExportAsync(file, destination);
        _dialogs.Success(file.OriginalName, _text.Get("Documents_CopySaved"));
    }
}
