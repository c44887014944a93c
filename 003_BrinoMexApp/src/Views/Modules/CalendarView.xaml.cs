/*
 * Calendar module control; its expression-bodied constructor only loads the markup, so the view's
 * layout lives there.
 */
using System.Windows;
using System.Windows.Controls;
using BrinoMex.App.Controls;
using Microsoft.Extensions.DependencyInjection;
using BrinoMex.Core.Modules;

namespace BrinoMex.App.Views.Modules;

public partial class CalendarView : UserControl
{
    public CalendarView() => InitializeComponent();
}
