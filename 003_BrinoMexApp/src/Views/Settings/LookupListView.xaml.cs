/*
 * Lookup list settings control whose constructor only loads its markup, adding no code-behind.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrinoMex.App.Views.Settings;

public partial class LookupListView : UserControl
{
    public LookupListView()
    {
        InitializeComponent();
    }
}
