/*
 * Settings host control that only loads its markup in code.
 */
using System.Windows.Controls;

namespace BrinoMex.App.Views.Settings;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
