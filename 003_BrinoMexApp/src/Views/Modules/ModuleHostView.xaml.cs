/*
 * Code-behind for the shared module host view; it only loads its markup.
 */
namespace BrinoMex.App.Views.Modules;

/// <summary>View قالب مشترک برای هر اسلیس: برچسب‌ها، فیلدهای ورودی و ناحیهٔ نتیجه.</summary>
public partial class ModuleHostView : System.Windows.Controls.UserControl
{
    public ModuleHostView() => InitializeComponent();
}
