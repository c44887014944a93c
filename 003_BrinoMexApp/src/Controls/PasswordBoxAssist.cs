/*
 * Gives PasswordBox a bindable BoundPassword attached property that mirrors Password in both
 * directions. A value from the binding is written into Password. Edits in the box are written back
 * through SetBoundPassword, with IsUpdating marking that write-back so the change callback does
 * not write the same text back into the box.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrinoMex.App.Controls;

/// <summary>WPF 原生 PasswordBox 没有绑定支持，借一个附加属性补上。</summary>
public static class PasswordBoxAssist
{
    public static readonly DependencyProperty BoundPasswordProperty =
        DependencyProperty.RegisterAttached("BoundPassword", typeof(string), typeof(PasswordBoxAssist),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBoundPasswordChanged, CoerceBoundPassword));

    // Coercion runs even when the bound value equals the default, so the handler is attached
    // whenever a binding supplies a value, not only when the value changes.
    static object CoerceBoundPassword(DependencyObject d, object baseValue)
    {
        if (d is PasswordBox pb)
        {
            pb.PasswordChanged -= OnPasswordChanged;
            pb.PasswordChanged += OnPasswordChanged;
        }
        return baseValue;
    }

    static readonly DependencyProperty IsUpdatingProperty =
        DependencyProperty.RegisterAttached("IsUpdating", typeof(bool), typeof(PasswordBoxAssist));

    public static string? GetBoundPassword(DependencyObject d) => (string?)d.GetValue(BoundPasswordProperty);
    public static void SetBoundPassword(DependencyObject d, string? value) => d.SetValue(BoundPasswordProperty, value);

    static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox pb) return;
        // Detaching before reattaching keeps exactly one PasswordChanged handler, however often
        // the value changes.
        pb.PasswordChanged -= OnPasswordChanged;
        if (!(bool)pb.GetValue(IsUpdatingProperty))
            pb.Password = e.NewValue as string ?? "";
        pb.PasswordChanged += OnPasswordChanged;
    }

    static void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        var pb = (PasswordBox)sender;
        // The flag brackets the write-back, so OnBoundPasswordChanged recognises its own update
        // and leaves Password untouched.
        pb.SetValue(IsUpdatingProperty, true);
        SetBoundPassword(pb, pb.Password);
        pb.SetValue(IsUpdatingProperty, false);
    }
}
