/*
 * Combines a borderless text box, a placeholder, a calendar button and a pop-up calendar inside
 * one border that the control measures and arranges itself, since it has no template. Typed text
 * is parsed on every change and reformatted on Tab or when focus leaves. A valid date goes into
 * SelectedDate, and empty text clears it. Any other text only sets IsInvalid and reports the field
 * to InvalidInputs under the current DataContext. When SelectedDate changes from a binding or from
 * the calendar, the new value is written back to the text and the calendar, and the two flags stop
 * those writes from looping back into parsing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using BrinoMex.App.Services;

namespace BrinoMex.App.Controls;

/// <summary>
/// Date input: free text in dd/mm/aaaa with an optional drop-down calendar.
/// The text is read as it is typed and reformatted on Tab or on leaving the
/// field. A partial or nonsense entry is never taken for a date.
/// </summary>
public sealed class DateField : Control
{
    private readonly TextBox _text;
    private readonly TextBlock _placeholder;
    private readonly Popup _popup;
    private readonly System.Windows.Controls.Calendar _calendar;
    private readonly Border _border;
    /// <summary>
    /// Set while code writes into the text box or calendar, so their change handlers do not parse
    /// again or select again.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// True while Evaluate assigns SelectedDate, so OnSelectedDateChanged leaves the user's text as
    /// typed instead of rewriting it mid-entry.
    /// </summary>
    private bool _fromText;

    public const string Format = "dd/MM/yyyy";

    /// <summary>The formats typed text is accepted in.</summary>
    private static readonly string[] ParseFormats =
        ["dd/MM/yyyy", "d/M/yyyy", "dd/MM/yy", "d/M/yy", "yyyy-MM-dd", "ddMMyyyy"];

    public static readonly DependencyProperty SelectedDateProperty =
        DependencyProperty.Register(
            nameof(SelectedDate),
            typeof(DateTime?),
            typeof(DateField),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedDateChanged));

    public DateTime? SelectedDate
    {
        get => (DateTime?)GetValue(SelectedDateProperty);
        set => SetValue(SelectedDateProperty, value);
    }

    public static readonly DependencyProperty IsInvalidProperty =
        DependencyProperty.Register(nameof(IsInvalid), typeof(bool), typeof(DateField), new PropertyMetadata(false));

    /// <summary>What the user typed is not a date.</summary>
    public bool IsInvalid
    {
        get => (bool)GetValue(IsInvalidProperty);
        private set => SetValue(IsInvalidProperty, value);
    }

    public DateField()
    {
        Focusable = false;
        MinHeight = 34;

        _text = new TextBox
        {
            FlowDirection = FlowDirection.LeftToRight,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            MaxLength = 10,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(8, 0, 4, 0),
            MinHeight = 0,
        };
        _text.SetResourceReference(StyleProperty, "BareTextBox");
        // Leaving the field reformats the text, so "5/3/24" becomes "05/03/2024".
        _text.LostKeyboardFocus += (_, _) => Evaluate(formatText: true);
        _text.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Tab) Evaluate(formatText: true);
        };
        _text.TextChanged += (_, _) =>
        {
            UpdatePlaceholder();
            // Each keystroke parses without reformatting, so the invalid border shows at once but
            // the text is not rewritten under the caret.
            Evaluate(formatText: false);
        };
        _text.GotKeyboardFocus += (_, _) => UpdatePlaceholder();

        _placeholder = new TextBlock
        {
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            FlowDirection = FlowDirection.LeftToRight,
        };
        _placeholder.SetResourceReference(TextBlock.TextProperty, "Date_Placeholder");
        _placeholder.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");

        var button = new Button
        {
            Content = "\uE787",
            Focusable = false,
            Width = 30,
            MinHeight = 0,
            Margin = new Thickness(0, 2, 2, 2),
            FlowDirection = FlowDirection.LeftToRight,
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, "IconButton");
        button.SetResourceReference(AutomationProperties.NameProperty, "Date_OpenCalendar");
        button.Click += (_, _) => OpenCalendar();

        _calendar = new System.Windows.Controls.Calendar();
        _calendar.SelectedDatesChanged += (_, _) =>
        {
            // Only a pick made by the user gets past this check, because programmatic selection
            // happens with _updating set.
            if (_updating || _calendar.SelectedDate is not { } date) return;
            // Since _fromText is false here, the change handler writes the formatted date into the
            // text box.
            SelectedDate = date.Date;
            _popup.IsOpen = false;
            _text.Focus();
        };
        _popup = new Popup
        {
            Child = new Border { Child = _calendar, Background = Brushes.White },
            StaysOpen = false,
            Placement = PlacementMode.Bottom,
            PlacementTarget = this,
            AllowsTransparency = true,
        };

        var panel = new Grid();
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.Children.Add(_text);
        panel.Children.Add(_placeholder);
        Grid.SetColumn(button, 1);
        panel.Children.Add(button);
        panel.Children.Add(_popup);

        _border = new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Child = panel,
            SnapsToDevicePixels = true,
        };
        _border.SetResourceReference(Border.BackgroundProperty, "WhiteBrush");
        _border.SetResourceReference(Border.BorderBrushProperty, "BorderStrongBrush");
        // The border is the only visual and logical child, which matches VisualChildrenCount and
        // GetVisualChild.
        AddVisualChild(_border);
        AddLogicalChild(_border);
        AutomationProperties.SetName(_text, "date");
        UpdatePlaceholder();

        // Moves this field's invalid entry from the old form to the new one, so the flag follows
        // the DataContext.
        DataContextChanged += (_, e) =>
        {
            InvalidInputs.Set(e.OldValue, this, false);
            InvalidInputs.Set(e.NewValue, this, IsInvalid);
        };
        // Clears the entry when the field is unloaded, so a field that has been removed cannot
        // keep its form marked as invalid.
        Unloaded += (_, _) => InvalidInputs.Set(DataContext, this, false);
        // Restores the entry when the field is loaded again, so text that is still invalid keeps
        // its form marked as invalid.
        Loaded += (_, _) => InvalidInputs.Set(DataContext, this, IsInvalid);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _border;

    protected override Size MeasureOverride(Size constraint)
    {
        _border.Measure(constraint);
        return _border.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _border.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    /// <summary>
    /// Sets the automation name of the inner text box. A null value restores "date".
    /// </summary>
    public static readonly DependencyProperty AccessibleNameProperty =
        DependencyProperty.Register(nameof(AccessibleName), typeof(string), typeof(DateField),
            new PropertyMetadata(null, (d, e) => AutomationProperties.SetName(((DateField)d)._text,
                e.NewValue as string ?? "date")));

    public string AccessibleName
    {
        get => (string)GetValue(AccessibleNameProperty);
        set => SetValue(AccessibleNameProperty, value);
    }

    private static void OnSelectedDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (DateField)d;
        self._updating = true;
        // A change that came from typing keeps the text as typed, for example "5/3/2024", until
        // Tab or focus loss formats it.
        if (!self._fromText)
            self._text.Text = e.NewValue is DateTime date ? date.ToString(Format, CultureInfo.InvariantCulture) : "";
        self._calendar.SelectedDate = e.NewValue as DateTime?;
        // A cleared date makes the calendar open on today's month.
        self._calendar.DisplayDate = (DateTime?)e.NewValue ?? DateTime.Today;
        self._updating = false;
        // Any new SelectedDate, including one from a binding, clears the invalid state.
        self.SetInvalid(false);
        self.UpdatePlaceholder();
    }

    private void Evaluate(bool formatText)
    {
        // Ignores text that this control wrote itself.
        if (_updating) return;
        // Trimming lets " 05/03/2024 " parse.
        var text = _text.Text.Trim();
        _fromText = true;
        try
        {
            // Empty text means no date. It is not an error.
            if (text.Length == 0)
            {
                SelectedDate = null;
                SetInvalid(false);
                return;
            }
            // Tries each format in turn, so "05032024" matches ddMMyyyy and gives 5 March 2024.
            // The year check rejects 1900, 2200 and anything outside them. "31/02/2024" fails
            // every format.
            if (DateTime.TryParseExact(text, ParseFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                && date.Year > 1900 && date.Year < 2200)
            {
                SelectedDate = date.Date;
                SetInvalid(false);
                if (formatText)
                {
                    _updating = true;
                    _text.Text = date.ToString(Format, CultureInfo.InvariantCulture);
                    _updating = false;
                }
            }
            else
            {
                // SelectedDate keeps its previous value. Only the flag and the border change.
                SetInvalid(true);
            }
        }
        finally
        {
            // Reset in finally, so that a throw from a property setter cannot leave later binding
            // updates unable to reformat the text.
            _fromText = false;
        }
    }

    private void SetInvalid(bool invalid)
    {
        IsInvalid = invalid;
        // Registered under the current DataContext, the same key the DataContext and Unloaded
        // handlers use.
        InvalidInputs.Set(DataContext, this, invalid);
        _border.SetResourceReference(Border.BorderBrushProperty, invalid ? "DangerBrush" : "BorderStrongBrush");
    }

    private void OpenCalendar()
    {
        // Parses any pending text first, so the calendar opens on the date that was typed.
        Evaluate(true);
        // Guarded, because otherwise the selection handler would set SelectedDate and close the
        // popup that is about to open.
        _updating = true;
        _calendar.SelectedDate = SelectedDate;
        _calendar.DisplayDate = SelectedDate ?? DateTime.Today;
        _updating = false;
        // Month and day names follow LocalizationService.Culture, and the layout direction follows
        // this control.
        _calendar.Language = XmlLanguage.GetLanguage(LocalizationService.Culture.IetfLanguageTag);
        _calendar.FlowDirection = FlowDirection;
        _popup.IsOpen = true;
    }

    private void UpdatePlaceholder()
    {
        // The placeholder shows only when the text is empty and the field is not focused.
        _placeholder.Visibility = _text.Text.Length == 0 && !_text.IsKeyboardFocused
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
}
