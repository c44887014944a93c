/*
 * Office profile settings control; its code-behind only loads the markup, which defines the page's
 * layout and behaviour.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BrinoMex.App.Services;

namespace BrinoMex.App.Views.Settings;

public partial class OfficeProfileView : UserControl
{
    public OfficeProfileView()
    {
        InitializeComponent();
    }
}
