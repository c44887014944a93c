/*
 * First-run setup control that only loads its markup and adds no code-behind.
 */
using System.Windows;
using System.Windows.Controls;
using BrinoMex.App.Services;

namespace BrinoMex.App.Views;

public partial class SetupView : UserControl
{
    public SetupView()
    {
        InitializeComponent();
    }
}
