/*
 * Users and roles settings control whose expression-bodied constructor only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;
using BrinoMex.App.Services;

namespace BrinoMex.App.Views.Settings;

public partial class UsersAndRolesView : UserControl
{
    public UsersAndRolesView() => InitializeComponent();
}
