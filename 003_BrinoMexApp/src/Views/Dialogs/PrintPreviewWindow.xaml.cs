/*
 * Shows a paged fixed document in a viewer under the given title and prints it through the
 * viewer's own print command.
 */
using System.Windows;
using System.Windows.Documents;

namespace BrinoMex.App.Views.Dialogs;

/// <summary>نمایش پیش‌نمایش باکیفیتِ سند صفحه‌ای و چاپ.</summary>
public partial class PrintPreviewWindow : Window
{
    public PrintPreviewWindow(string title, FixedDocumentSequence document)
    {
        InitializeComponent();
        Title = "AG LEX — " + title;
        TitleText.Text = title;
        Viewer.Document = document;
    }

    private void OnPrint(object sender, RoutedEventArgs e) => Viewer.Print();
}
