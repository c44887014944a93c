/*
 * Letterhead control that only loads its markup in code.
 */
using System.Windows.Controls;

namespace BrinoMex.App.Views;

public partial class OfficeLetterhead : UserControl
{
    public OfficeLetterhead()
    {
        InitializeComponent();
    }
}
