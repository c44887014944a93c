/*
 * Appearance settings control whose constructor only loads markup and adds no other code.
 */
using System.Windows.Controls;
using BrinoMex.App.Services.Settings;
using BrinoMex.Core.Localization;
using BrinoMex.Core.Themes;

namespace BrinoMex.App.Views.Settings;

public partial class AppearanceView : UserControl
{
    public AppearanceView()
    {
        InitializeComponent();
    }
}
