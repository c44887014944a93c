/*
 * Audit log control that only loads its markup in code.
 */
using System.Windows.Controls;

namespace BrinoMex.App.Views;

public partial class AuditLogView : UserControl
{
    public AuditLogView()
    {
        InitializeComponent();
    }
}
