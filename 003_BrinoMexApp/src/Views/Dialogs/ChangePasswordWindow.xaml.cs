/*
 * Code-behind for the password-change window; it only loads the window's markup.
 */
namespace BrinoMex.App.Views.Dialogs;

/// <summary>View پنجرهٔ تغییر کلمهٔ عبور (الزام «دیالوگ‌ها فقط View در UI»).</summary>
public partial class ChangePasswordWindow : System.Windows.Window
{
    public ChangePasswordWindow() => InitializeComponent();
}
