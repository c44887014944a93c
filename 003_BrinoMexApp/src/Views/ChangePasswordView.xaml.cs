/*
 * Password change control whose behaviour lives in markup; its code only loads that markup.
 */
using System.Windows.Controls;
using BrinoMex.App.ViewModels;

namespace BrinoMex.App.Views;

public partial class ChangePasswordView : UserControl
{
    public ChangePasswordView()
    {
        InitializeComponent();
    }
}
