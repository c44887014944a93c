/*
 * Shows a report result in a grid whose columns are rebuilt each time the view model's Result
 * changes. The view follows whichever ReportsViewModel is its DataContext and listens for Result
 * changes on it. Each rebuild makes one text column per table column, styles it by its export
 * kind, and binds it by position into the row cells.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BrinoMex.App.ViewModels.Modules;
using BrinoMex.Core.Export;

namespace BrinoMex.App.Views.Modules;

/// <summary>View گزارش: به‌جای جدول فیلددار عمومی، ستون‌های ReportView به‌صورت پویا ساخته می‌شوند.</summary>
public partial class ReportsView : UserControl
{
    private ReportsViewModel? _vm;

    public ReportsView()
    {
        InitializeComponent();
        // The old view model is unsubscribed first, so one that has been replaced no longer
        // triggers rebuilds of this grid.
        DataContextChanged += (_, _) =>
        {
            if (_vm != null) _vm.PropertyChanged -= OnVmChanged;
            _vm = DataContext as ReportsViewModel;
            if (_vm != null) _vm.PropertyChanged += OnVmChanged;
            Rebuild();
        };
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ReportsViewModel.Result)) Rebuild();
    }

    private void Rebuild()
    {
        // Columns and rows are cleared before the null check, so a null Result leaves an empty
        // grid instead of stale data.
        ResultGrid.Columns.Clear();
        ResultGrid.ItemsSource = null;
        var res = _vm?.Result;
        if (res == null) return;

        var cellStyle = (Style)FindResource("CellText");
        for (var i = 0; i < res.Table.Columns.Count; i++)
        {
            var col = res.Table.Columns[i];
            // Money and Number columns get left-to-right flow and right alignment; Date and DateTime
            // columns get left-to-right flow only.
            var isMoney = col.Kind == ExportKind.Money || col.Kind == ExportKind.Number;
            var isFixed = col.Kind is ExportKind.DateTime or ExportKind.Date;
            // Each column gets its own style based on CellText, so one column's setters never
            // reach another column.
            var style = new Style(typeof(TextBlock), cellStyle);
            if (isMoney || isFixed)
                style.Setters.Add(new Setter(FlowDirectionProperty, FlowDirection.LeftToRight));
            if (isMoney)
                style.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Right));
            ResultGrid.Columns.Add(new DataGridTextColumn
            {
                Header = col.Header,
                Binding = new Binding($"[{i}]"),
                Width = new DataGridLength(col.Width, DataGridLengthUnitType.Star),
                MinWidth = isFixed ? 92 : isMoney ? 80 : 60,
                ElementStyle = style,
            });
        }
        // Rows are attached only after every column exists.
        ResultGrid.ItemsSource = res.Cells;
    }
}
