/*
 * Module settings control whose constructor only loads its markup.
 */
using System.Windows.Controls;

namespace BrinoMex.App.Views.Settings;

public partial class ModulesSettingsView : UserControl
{
    public ModulesSettingsView()
    {
        InitializeComponent();
    }
}
