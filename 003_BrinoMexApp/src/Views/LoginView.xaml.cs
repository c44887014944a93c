/*
 * Sign-in control that moves keyboard focus to the username box once it is loaded and exposes the
 * shared product mark for binding.
 */
using BrinoMex.App.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrinoMex.App.Views;

public partial class LoginView : UserControl
{
    public static ImageSource? ProductMark => BrandingViewModel.ProductMark;
    public LoginView()
    {
        InitializeComponent();
        Loaded += (_, _) => UsernameBox.Focus();
    }
}
