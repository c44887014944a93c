/*
 * Starts printable documents headed with the office letterhead (logo, name in the active language
 * and contact details from the office profile) and shows them in the print preview window, from
 * which the user prints.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrinoMex.App.Views.Dialogs;
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Office;

namespace BrinoMex.App.Services;

/// <summary>The WPF implementation of <see cref="IPrintService"/>.</summary>
public sealed class PrintService : IPrintService
{
    private readonly BrandingViewModel _branding;
    private readonly IOfficeProfileService _office;
    private readonly ITextProvider _text;

    public PrintService(BrandingViewModel branding, IOfficeProfileService office, ITextProvider text)
    {
        _branding = branding;
        _office = office;
        _text = text;
    }

    public PrintDocumentBuilder NewDocument()
        => new(Letterhead, _text.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight);

    public void Preview(string title, PrintDocumentBuilder document)
    {
        var window = new PrintPreviewWindow(title, document.Build());
        if (Application.Current?.MainWindow is { IsVisible: true } owner)
            window.Owner = owner;
        window.ShowDialog();
    }

    private FrameworkElement Letterhead()
    {
        var profile = _office.Current;
        var contact = string.Join("  ·  ", new[] { profile.Address, profile.Phone, profile.Mobile, profile.Email, profile.Website }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = _branding.OfficeName, FontSize = 18, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        if (contact.Length > 0)
            text.Children.Add(new TextBlock { Text = contact, FontSize = 10, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap });

        var head = new DockPanel();
        if (_branding.Logo is { } logo)
        {
            // Left-to-right, so a right-to-left page does not mirror the logo.
            var image = new Image { Source = logo, Height = 56, Margin = new Thickness(0, 0, 12, 0), FlowDirection = FlowDirection.LeftToRight };
            DockPanel.SetDock(image, Dock.Left);
            head.Children.Add(image);
        }
        head.Children.Add(text);
        return new Border
        {
            Child = head,
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 0, 0, 8),
            Margin = new Thickness(0, 0, 0, 8),
        };
    }
}
