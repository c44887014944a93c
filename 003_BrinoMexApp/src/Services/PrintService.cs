/*
 * Starts printable documents headed with the office letterhead (the OfficeLetterhead view over the
 * office name and logo) in the direction of the active language, and shows them in the print
 * preview window, from which the user prints.
 */
using System.Windows;
using BrinoMex.App.Views;
using BrinoMex.App.Views.Dialogs;
using BrinoMex.Core.Abstractions;

namespace BrinoMex.App.Services;

/// <summary>The WPF implementation of <see cref="IPrintService"/>.</summary>
public sealed class PrintService : IPrintService
{
    private readonly BrandingViewModel _branding;
    private readonly ITextProvider _text;

    public PrintService(BrandingViewModel branding, ITextProvider text)
    {
        _branding = branding;
        _text = text;
    }

    public PrintDocumentBuilder NewDocument()
        => new(() => new OfficeLetterhead { DataContext = _branding },
            _text.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight);

    public void Preview(string title, PrintDocumentBuilder document)
    {
        var window = new PrintPreviewWindow(title, document.Build());
        if (Application.Current?.MainWindow is { IsVisible: true } owner)
            window.Owner = owner;
        window.ShowDialog();
    }
}
