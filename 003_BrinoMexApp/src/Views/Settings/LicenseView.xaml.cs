/*
 * License settings control whose constructor only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;
using BrinoMex.Core.Licensing;

namespace BrinoMex.App.Views.Settings;

public partial class LicenseView : UserControl
{
    public LicenseView()
    {
        InitializeComponent();
    }
}
