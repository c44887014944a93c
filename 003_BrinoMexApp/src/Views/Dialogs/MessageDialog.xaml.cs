/*
 * Builds a modal message or confirmation window from a severity kind, a title, the message text
 * and the button labels. The kind selects an icon glyph, a foreground brush and a light background
 * brush. Error-like kinds also recolor the accent bar. The two buttons set DialogResult, which the
 * caller reads after showing the window modally.
 */
using System.Windows;
using BrinoMex.App.Services;

namespace BrinoMex.App.Views.Dialogs;

/// <summary>
/// View پیام/تأیید (الزام «دیالوگ‌ها فقط View در UI»)؛ به‌جای MessageBox استفاده می‌شود.
/// </summary>
public partial class MessageDialog : Window
{
    public MessageDialog(DialogKind kind, string title, string message, string okText, string? cancelText)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        OkButton.Content = okText;
        // A null cancel label gives a one-button message; any string, even an empty one, keeps the
        // Cancel button visible.
        if (cancelText == null)
        {
            CancelButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            CancelButton.Content = cancelText;
        }

        // Each kind maps to a glyph, a brush key and a light brush key; any kind not listed here
        // falls back to the navy pair.
        var (icon, brush, light) = kind switch
        {
            DialogKind.Success => ("\uE73E", "SuccessBrush", "SuccessLightBrush"),
            DialogKind.Warning => ("\uE7BA", "WarningBrush", "WarningLightBrush"),
            DialogKind.Error => ("\uEA39", "DangerBrush", "DangerLightBrush"),
            DialogKind.Danger => ("\uE7BA", "DangerBrush", "DangerLightBrush"),
            DialogKind.Confirm => ("\uE9CE", "Navy900Brush", "Navy50Brush"),
            _ => ("\uE946", "Navy900Brush", "Navy50Brush"),
        };
        IconText.Text = icon;
        IconText.Foreground = (System.Windows.Media.Brush)FindResource(brush);
        IconCircle.Background = (System.Windows.Media.Brush)FindResource(light);

        // Error and Danger share the danger accent bar, but only Danger also paints the OK
        // button's background and border with the danger brush.
        if (kind is DialogKind.Error or DialogKind.Danger)
        {
            AccentBar.Background = (System.Windows.Media.Brush)FindResource("DangerBrush");
            if (kind == DialogKind.Danger)
            {
                OkButton.Background = (System.Windows.Media.Brush)FindResource("DangerBrush");
                OkButton.BorderBrush = (System.Windows.Media.Brush)FindResource("DangerBrush");
            }
        }
    }

    /// <summary>
    /// When the window is shown with ShowDialog, setting DialogResult closes it and returns this
    /// value to the caller.
    /// </summary>
    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
