/*
 * Dashboard control whose content comes from markup; its constructor only loads that markup.
 */
using BrinoMex.App.Services;
using System.Windows.Controls;

namespace BrinoMex.App.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
