/*
 * Declares the dialog and printing contracts that view models call: message boxes, yes/no
 * confirmation, file and folder pickers, multi-field prompts, and print preview of a built
 * document.
 */
using System.Windows;
using BrinoMex.App.Views.Dialogs;
using Microsoft.Win32;

namespace BrinoMex.App.Services;

/// <summary>弹窗分类。</summary>
public enum DialogKind { Info, Success, Warning, Error, Confirm, Danger }

public interface IDialogService
{
    bool Confirm(string title, string message, string? confirmText = null, bool destructive = false);
    void Info(string title, string message);
    void Success(string title, string message);
    void Error(string title, string message);

    /// <summary>打开文件选择。<paramref name="filter"/> 采用 FileDialog 规范，如
    /// <c>"文档|*.pdf;*.zip;*.7z|所有文件|*.*"</c>。</summary>
    string? PickOpenFile(string filter, string? initialDirectory = null);
    /// <summary>
    /// filter uses the same FileDialog format as PickOpenFile.
    /// </summary>
    string? PickSaveFile(string filter, string defaultFileName, string? initialDirectory = null);

    /// <summary>在资源管理器中打开文件夹。</summary>
    void OpenFolder(string path);

    /// <summary>选择文件夹。</summary>
    string? PickFolder(string? initialDirectory = null);

    /// <summary>按 <paramref name="fields"/> 弹出输入表单，返回各字段的值。</summary>
    string[]? Prompt(string title, string message, IReadOnlyList<PromptField> fields,
        string? okText = null, Func<string[], string?>? validate = null);
}

public interface IPrintService
{
    /// <summary>
    /// A builder comes from NewDocument, gets filled, and is then passed to Preview with a window
    /// title.
    /// </summary>
    PrintDocumentBuilder NewDocument();

    void Preview(string title, PrintDocumentBuilder document);
}
