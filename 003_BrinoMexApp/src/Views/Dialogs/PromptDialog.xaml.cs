/*
 * Builds an input dialog from a list of field descriptions and collects their values when OK
 * passes its checks. The constructor adds a label and an input control for each field in order and
 * keeps each field paired with its control. OK reads every control, rejects missing required
 * values, then runs the caller's optional validator. Only if both checks pass does it publish
 * Values and close with true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace BrinoMex.App.Views.Dialogs;

/// <summary>نوع یک فیلد دیالوگ ورودی (PromptDialog).</summary>
public enum PromptFieldKind
{
    /// <summary>خط واحد.</summary>
    Text,

    /// <summary>چند خط (مثلاً علت بازگشت).</summary>
    Multiline,

    /// <summary>رمزعبور.</summary>
    Password,
}

/// <summary>یک فیلد ورودی دیالوگ. <paramref name="Required"/>: پر بودن الزامی است.</summary>
public sealed record PromptField(string Label, PromptFieldKind Kind, bool Required = true, string? Initial = null);

/// <summary>
/// View دیالوگ ورودی (الزام «دیالوگ‌ها فقط View در UI»)؛ به‌جای InputBox استفاده می‌شود.
/// فیلدها بر اساس <see cref="PromptField"/> ساخته می‌شوند و <see cref="Values"/> مقادیر را نگه می‌دارد.
/// </summary>
public partial class PromptDialog : Window
{
    /// <summary>
    /// Optional caller check over all values in field order; it returns null to accept or a message
    /// to show.
    /// </summary>
    private readonly Func<string[], string?>? _validate;
    private readonly string _requiredMessage;
    /// <summary>
    /// Pairs of field and control in the given order, so index i here matches index i in Values.
    /// </summary>
    private readonly System.Collections.Generic.List<(PromptField Field, Control Input)> _inputs = [];

    /// <summary>مقادیر فیلدها (همسو با ترتیب <paramref name="fields"/>) پس از OK.</summary>
    public string[] Values { get; private set; } = System.Array.Empty<string>();

    public PromptDialog(string title, string? message, System.Collections.Generic.IReadOnlyList<PromptField> fields,
        string okText, string cancelText, string requiredMessage, Func<string[], string?>? validate)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        MessageText.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        OkButton.Content = okText;
        CancelButton.Content = cancelText;
        _validate = validate;
        _requiredMessage = requiredMessage;

        foreach (var field in fields)
        {
            FieldsPanel.Children.Add(new TextBlock { Text = field.Label, Style = (Style)FindResource("FieldLabel") });
            // Password fields always start empty, because Initial is applied only to text boxes.
            Control input = field.Kind switch
            {
                PromptFieldKind.Multiline => new TextBox
                {
                    Style = (Style)FindResource("MultilineTextBox"),
                    Text = field.Initial ?? "",
                },
                PromptFieldKind.Password => new PasswordBox { FlowDirection = FlowDirection.LeftToRight },
                _ => new TextBox { Text = field.Initial ?? "" },
            };
            input.Margin = new Thickness(0, 0, 0, 12);
            AutomationPropertiesHelper.SetName(input, field.Label);
            FieldsPanel.Children.Add(input);
            _inputs.Add((field, input));
        }

        // With no fields, the default tuple has a null Input, so nothing receives focus.
        Loaded += (_, _) => _inputs.FirstOrDefault().Input?.Focus();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Text values are trimmed and password values are kept as typed; every control that is not
        // a PasswordBox is a TextBox, so the cast holds.
        var values = _inputs.Select(i => i.Input is PasswordBox pb ? pb.Password : ((TextBox)i.Input).Text.Trim()).ToArray();
        // After trimming, a required text field that holds only spaces counts as empty, and the
        // dialog stays open with the required message shown.
        if (_inputs.Where((i, idx) => i.Field.Required && string.IsNullOrEmpty(values[idx])).Any())
        {
            ShowError(_requiredMessage);
            return;
        }
        var error = _validate?.Invoke(values);
        if (error != null)
        {
            ShowError(error);
            return;
        }
        // Values is set only here, so after Cancel it stays an empty array.
        Values = values;
        DialogResult = true;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
