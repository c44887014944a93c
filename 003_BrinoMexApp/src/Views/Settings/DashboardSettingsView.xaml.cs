/*
 * Dashboard settings control whose constructor only loads its markup.
 */
using System.Windows.Controls;

namespace BrinoMex.App.Views.Settings;

public partial class DashboardSettingsView : UserControl
{
    public DashboardSettingsView()
    {
        InitializeComponent();
    }
}
