/*
 * Appearance settings control whose constructor only loads markup and adds no other code.
 */
using System.Windows.Controls;

namespace BrinoMex.App.Views.Settings;

public partial class AppearanceView : UserControl
{
    public AppearanceView()
    {
        InitializeComponent();
    }
}
