/*
 * Custom fields settings control; its expression-bodied constructor only loads the markup and adds
 * nothing else.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoMex.App.Views.Settings;

public partial class CustomFieldsView : UserControl
{
    public CustomFieldsView() => InitializeComponent();
}
