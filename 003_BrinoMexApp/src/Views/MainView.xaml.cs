/*
 * Main screen control that attaches a LiquidNavIndicator to the sidebar, glass layer and nav
 * scroller, then has it focus the current item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BrinoMex.App.Controls;
using BrinoMex.App.Services;
using BrinoMex.App.ViewModels;

namespace BrinoMex.App.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();

        var glass = new LiquidNavIndicator(SidebarRoot, GlassLayer, Glass, NavScroll);

        // Waits for Loaded so the named elements exist in the visual tree first.
        Loaded += (_, _) => glass.FocusCurrent();
    }
}
