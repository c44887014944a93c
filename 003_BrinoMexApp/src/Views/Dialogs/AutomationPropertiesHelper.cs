/*
 * Sets the accessibility name of a dialog input by forwarding the call to WPF's
 * AutomationProperties.SetName.
 */
using System.Windows;
using System.Windows.Automation;

namespace BrinoMex.App.Views.Dialogs;

// کوچک و داخلی برای تنظیم AutomationProperties.Name روی فیلدهای دیالوگ (خوانا برای ابزارهای دسترسی‌پذیری).
internal static class AutomationPropertiesHelper
{
    public static void SetName(DependencyObject d, string name) => AutomationProperties.SetName(d, name);
}
