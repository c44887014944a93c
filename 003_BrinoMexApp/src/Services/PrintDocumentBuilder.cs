/*
 * Builds a printable A4 document from blocks added in order: a title, label/value fields, section
 * headings, paragraphs and grids. Every page starts with the office letterhead. Build lays the
 * blocks out page by page, moving a block that does not fit to the next page; a grid that runs
 * over a page break repeats its header row there.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace BrinoMex.App.Services;

/// <summary>Fluent builder of a paged document for <see cref="IPrintService.Preview"/>.</summary>
public sealed class PrintDocumentBuilder
{
    // A4 at 96 units per inch.
    private const double PageWidth = 793.7;
    private const double PageHeight = 1122.5;
    private const double Margin = 48;

    private readonly Func<FrameworkElement> _letterhead;
    private readonly FlowDirection _direction;

    /// <summary>Blocks in order; a grid row carries the factory of its grid's header row.</summary>
    private readonly List<(FrameworkElement Element, Func<FrameworkElement>? Header)> _blocks = [];

    internal PrintDocumentBuilder(Func<FrameworkElement> letterhead, FlowDirection direction)
    {
        _letterhead = letterhead;
        _direction = direction;
    }

    public PrintDocumentBuilder Title(string title, string? subtitle = null)
    {
        Add(Line(title, 18, FontWeights.Bold, new Thickness(0, 4, 0, string.IsNullOrWhiteSpace(subtitle) ? 10 : 2)));
        if (!string.IsNullOrWhiteSpace(subtitle))
            Add(Line(subtitle, 12, FontWeights.Normal, new Thickness(0, 0, 0, 10), Brushes.DimGray));
        return this;
    }

    public PrintDocumentBuilder Fields(params (string Label, string? Value)[] fields)
        => Fields((IEnumerable<(string Label, string? Value)>)fields);

    public PrintDocumentBuilder Fields(IEnumerable<(string Label, string? Value)> fields)
    {
        foreach (var (label, value) in fields)
        {
            var row = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.5, GridUnitType.Star) });
            row.Children.Add(Cell(label, 0, 11, FontWeights.SemiBold));
            row.Children.Add(Cell(value ?? "", 1, 11, FontWeights.Normal));
            Add(row);
        }
        return this;
    }

    public PrintDocumentBuilder Section(string title)
    {
        Add(new Border
        {
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(0, 14, 0, 6),
            Child = Line(title, 14, FontWeights.Bold, new Thickness(0, 0, 0, 2)),
        });
        return this;
    }

    public PrintDocumentBuilder Text(string text)
    {
        Add(Line(text, 11, FontWeights.Normal, new Thickness(0, 4, 0, 4)));
        return this;
    }

    /// <summary>
    /// A table with a header row; <paramref name="widths"/> are relative column widths (equal when
    /// null).
    /// </summary>
    public PrintDocumentBuilder Grid(IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string?>> rows,
        IReadOnlyList<double>? widths = null, double fontSize = 10.5)
    {
        FrameworkElement Header() => Row(headers, widths, fontSize, true);
        _blocks.Add((Header(), null));
        foreach (var row in rows)
            _blocks.Add((Row(row, widths, fontSize, false), Header));
        return this;
    }

    private void Add(FrameworkElement element) => _blocks.Add((element, null));

    private static TextBlock Line(string text, double size, FontWeight weight, Thickness margin, Brush? brush = null)
        => new()
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            Margin = margin,
            Foreground = brush ?? Brushes.Black,
            TextWrapping = TextWrapping.Wrap,
        };

    private static TextBlock Cell(string text, int column, double size, FontWeight weight)
    {
        var cell = Line(text, size, weight, new Thickness(3, 2, 3, 2));
        System.Windows.Controls.Grid.SetColumn(cell, column);
        return cell;
    }

    private static Border Row(IReadOnlyList<string?> cells, IReadOnlyList<double>? widths, double fontSize, bool header)
    {
        var grid = new Grid();
        for (var i = 0; i < cells.Count; i++)
        {
            var weight = widths != null && i < widths.Count ? widths[i] : 1;
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weight, GridUnitType.Star) });
            grid.Children.Add(Cell(cells[i] ?? "", i, fontSize, header ? FontWeights.Bold : FontWeights.Normal));
        }
        return new Border
        {
            Child = grid,
            Background = header ? Brushes.Gainsboro : null,
            BorderBrush = Brushes.Silver,
            BorderThickness = new Thickness(0, 0, 0, 0.5),
        };
    }

    /// <summary>Lays the blocks out on A4 pages.</summary>
    internal FixedDocumentSequence Build()
    {
        var document = new FixedDocument();
        document.DocumentPaginator.PageSize = new Size(PageWidth, PageHeight);
        var body = NewPage(document);
        foreach (var (element, header) in _blocks)
        {
            body.Children.Add(element);
            // A block that overflows a page holding more than the letterhead moves to a new page.
            if (body.Children.Count > 2 && HeightOf(body) > PageHeight - 2 * Margin)
            {
                body.Children.Remove(element);
                body = NewPage(document);
                if (header != null)
                    body.Children.Add(header());
                body.Children.Add(element);
            }
        }

        var reference = new DocumentReference();
        reference.SetDocument(document);
        var sequence = new FixedDocumentSequence();
        sequence.References.Add(reference);
        return sequence;
    }

    private StackPanel NewPage(FixedDocument document)
    {
        var page = new FixedPage { Width = PageWidth, Height = PageHeight, FlowDirection = _direction };
        TextElement.SetFontFamily(page, new FontFamily("Segoe UI"));
        var body = new StackPanel { Width = PageWidth - 2 * Margin };
        FixedPage.SetLeft(body, Margin);
        FixedPage.SetTop(body, Margin);
        body.Children.Add(_letterhead());
        page.Children.Add(body);
        var content = new PageContent();
        ((IAddChild)content).AddChild(page);
        document.Pages.Add(content);
        return body;
    }

    private static double HeightOf(StackPanel body)
    {
        body.Measure(new Size(body.Width, double.PositiveInfinity));
        return body.DesiredSize.Height;
    }
}
