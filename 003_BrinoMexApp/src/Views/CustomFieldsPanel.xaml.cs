/*
 * Custom fields panel whose expression-bodied constructor only loads the markup below.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrinoMex.App.Views;

public partial class CustomFieldsPanel : UserControl
{
    public CustomFieldsPanel() => InitializeComponent();
}
