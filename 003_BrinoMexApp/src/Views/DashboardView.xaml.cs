/*
 * Dashboard control whose content comes from markup; its constructor only loads that markup.
 */
using BrinoMex.App.Services;
using BrinoMex.Core.Agents;
using BrinoMex.Core.HubConsulting;
using System.Windows.Controls;

namespace BrinoMex.App.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
