/*
 * Borderless about box that shows the product name and version, opens a support chat through the
 * shell, copies a phone number when that launch fails, and closes on its button or Escape.
 */
using System.Windows;
using System.Windows.Input;
using BrinoMex.Core.Branding;

namespace BrinoMex.App.Views;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Opened by WhatsApp_Click.
    /// </summary>
    public const string WhatsAppUrl = "https://wa.me/15550100000";
    public AboutWindow()
    {
        InitializeComponent();
        ProductText.Text = "AG LEX";
        VersionText.Text  = "الإصدار " + ProductInfo.Version + " · Version " + ProductInfo.Version;
    }
    private void WhatsApp_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the system's default handler open the URL; any exception falls back
        // to putting the number on the clipboard.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(WhatsAppUrl) { UseShellExecute = true }); }
        catch { Clipboard.SetText("+1 555 0100000"); }
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Lets the user drag the window by its card, since it has no title bar.
    /// </summary>
    private void Card_MouseDown(object sender, MouseButtonEventArgs e) { DragMove(); }
    private void Window_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) Close(); }
}
