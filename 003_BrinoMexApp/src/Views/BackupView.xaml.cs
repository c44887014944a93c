/*
 * Backup screen control that only loads its markup in code.
 */
using System.Windows.Controls;

namespace BrinoMex.App.Views;

public partial class BackupView : UserControl
{
    public BackupView()
    {
        InitializeComponent();
    }
}
