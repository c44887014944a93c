/*
 * Control that only loads its markup and adds no behaviour in code.
 */
using System.Windows.Controls;

namespace BrinoMex.App.Views;

public partial class BrandPanel : UserControl
{
    public BrandPanel()
    {
        InitializeComponent();
    }
}
