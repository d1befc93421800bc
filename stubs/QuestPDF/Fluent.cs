// Replaces QuestPDF, which is not served here: the fluent calls CalraTor.Reports makes, building
// the elements of Layout.cs, and the document that paginates and draws them with SkiaSharp.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> _pages = [];

    private Document() { }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _pages.Add(page);
    }

    /// <summary>Every physical page: its descriptor and the part of the content it carries.</summary>
    private List<(PageDescriptor Page, Element Content)> Paginate()
    {
        var pages = new List<(PageDescriptor, Element)>();
        foreach (var page in _pages)
        {
            var context = new PageContext(0, 0, page.Style);
            Element? rest = page.ContentSlot;
            while (rest is not null)
            {
                var (now, left) = rest.Split(page.InnerWidth, page.ContentHeight(context), context, force: true);
                pages.Add((page, now ?? rest));
                rest = left;
            }
        }
        return pages;
    }

    private static void Draw(SKCanvas canvas, PageDescriptor page, Element content, PageContext context)
    {
        var m = page.MarginSize;
        var header = page.HeaderSlot.Measure(page.InnerWidth, page.PageSize.Height, context).Height;
        var footer = page.FooterSlot.Measure(page.InnerWidth, page.PageSize.Height, context).Height;
        page.HeaderSlot.Draw(canvas, new SKRect(m, m, m + page.InnerWidth, m + header), context);
        content.Draw(canvas, new SKRect(m, m + header, m + page.InnerWidth, page.PageSize.Height - m - footer), context);
        page.FooterSlot.Draw(canvas, new SKRect(m, page.PageSize.Height - m - footer, m + page.InnerWidth, page.PageSize.Height - m), context);
    }

    internal byte[] Pdf()
    {
        var pages = Paginate();
        using var stream = new MemoryStream();
        using (var pdf = SKDocument.CreatePdf(stream))
        {
            for (var i = 0; i < pages.Count; i++)
            {
                var (page, content) = pages[i];
                var canvas = pdf.BeginPage(page.PageSize.Width, page.PageSize.Height);
                Draw(canvas, page, content, new PageContext(i + 1, pages.Count, page.Style));
                pdf.EndPage();
            }
            pdf.Close();
        }
        return stream.ToArray();
    }

    internal IEnumerable<byte[]> Images(ImageGenerationSettings settings)
    {
        var pages = Paginate();
        var scale = settings.RasterDpi / 72f;
        for (var i = 0; i < pages.Count; i++)
        {
            var (page, content) = pages[i];
            using var surface = SKSurface.Create(new SKImageInfo((int)Math.Ceiling(page.PageSize.Width * scale), (int)Math.Ceiling(page.PageSize.Height * scale)));
            surface.Canvas.Clear(SKColors.White);
            surface.Canvas.Scale(scale);
            Draw(surface.Canvas, page, content, new PageContext(i + 1, pages.Count, page.Style));
            using var image = surface.Snapshot();
            using var png = image.Encode(SKEncodedImageFormat.Png, 100);
            yield return png.ToArray();
        }
    }
}

public static class GenerateExtensions
{
    public static byte[] GeneratePdf(this Document document) => document.Pdf();

    /// <summary>One PNG per physical page.</summary>
    public static IEnumerable<byte[]> GenerateImages(this Document document, ImageGenerationSettings settings) =>
        document.Images(settings).ToList();
}

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float MarginSize { get; private set; }
    internal TextStyle Style { get; private set; } = new();
    internal Slot HeaderSlot { get; } = new();
    internal Slot ContentSlot { get; } = new();
    internal Slot FooterSlot { get; } = new();

    internal float InnerWidth => PageSize.Width - 2 * MarginSize;

    internal float ContentHeight(PageContext context) => PageSize.Height - 2 * MarginSize
        - HeaderSlot.Measure(InnerWidth, PageSize.Height, context).Height - FooterSlot.Measure(InnerWidth, PageSize.Height, context).Height;

    public void Size(PageSize size) => PageSize = size;
    public void Margin(float value) => MarginSize = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(Style);
    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}

public sealed class ColumnDescriptor
{
    internal ColumnElement Element { get; } = new();

    public IContainer Item()
    {
        var slot = new Slot();
        Element.Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    internal RowElement Element { get; } = new();

    public IContainer ConstantItem(float width) => Add(width, 0);
    public IContainer RelativeItem(float weight = 1) => Add(null, weight);

    private Slot Add(float? width, float weight)
    {
        var slot = new Slot();
        Element.Items.Add((width, weight, slot));
        return slot;
    }
}

public sealed class TableDescriptor
{
    internal TableElement Element { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Element.Columns));
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Element.HeaderCells));
    public IContainer Cell() => new TableCellDescriptor(Element.Cells).Cell();
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly List<(float? Fixed, float Weight)> _columns;

    internal TableColumnsDefinitionDescriptor(List<(float? Fixed, float Weight)> columns) => _columns = columns;

    public void ConstantColumn(float width) => _columns.Add((width, 0));
    public void RelativeColumn(float weight = 1) => _columns.Add((null, weight));
}

public sealed class TableCellDescriptor
{
    private readonly List<Slot> _cells;

    internal TableCellDescriptor(List<Slot> cells) => _cells = cells;

    public IContainer Cell()
    {
        var slot = new Slot();
        _cells.Add(slot);
        return slot;
    }
}

public sealed class TextDescriptor
{
    internal TextElement Element { get; } = new();

    public TextSpanDescriptor Span(string text) => Add(new Span { Text = text });
    public TextSpanDescriptor CurrentPageNumber() => Add(new Span { Fill = p => p.PageNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) });
    public TextSpanDescriptor TotalPages() => Add(new Span { Fill = p => p.TotalPages.ToString(System.Globalization.CultureInfo.InvariantCulture) });
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Element.Style = style(Element.Style);

    private TextSpanDescriptor Add(Span span)
    {
        Element.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

public sealed class TextSpanDescriptor
{
    private readonly Span _span;

    internal TextSpanDescriptor(Span span) => _span = span;

    private TextSpanDescriptor Set(TextStyle style)
    {
        _span.Style = style;
        return this;
    }

    public TextSpanDescriptor Bold() => Set(_span.Style with { Weight = SKFontStyleWeight.Bold });
    public TextSpanDescriptor SemiBold() => Set(_span.Style with { Weight = SKFontStyleWeight.SemiBold });
    public TextSpanDescriptor Italic() => Set(_span.Style with { IsItalic = true });
    public TextSpanDescriptor FontSize(float size) => Set(_span.Style.FontSize(size));
    public TextSpanDescriptor FontColor(string color) => Set(_span.Style.FontColor(color));
}

/// <summary>
/// FitArea returns the descriptor unchanged and sets no scaling in this stub, unlike QuestPDF,
/// where it switches an image from fitting its width to fitting the whole available area.
/// </summary>
public sealed class ImageDescriptor
{
    /// <summary>The image always keeps its proportions and fits the space it is given.</summary>
    public ImageDescriptor FitArea() => this;
}

public static class ContainerExtensions
{
    private static Slot Slot(IContainer container) => (Slot)container;

    private static IContainer Decorate(IContainer container, Action<Decorator> set)
    {
        var decorator = Slot(container).Put(new Decorator());
        set(decorator);
        return (Slot)decorator.Child;
    }

    public static IContainer Padding(this IContainer c, float value) =>
        Decorate(c, d => d.Left = d.Top = d.Right = d.Bottom = value);
    public static IContainer PaddingTop(this IContainer c, float value) => Decorate(c, d => d.Top = value);
    public static IContainer PaddingBottom(this IContainer c, float value) => Decorate(c, d => d.Bottom = value);
    public static IContainer PaddingLeft(this IContainer c, float value) => Decorate(c, d => d.Left = value);
    public static IContainer PaddingVertical(this IContainer c, float value) => Decorate(c, d => d.Top = d.Bottom = value);
    public static IContainer BorderTop(this IContainer c, float width) => Decorate(c, d => d.BorderTop = width);
    public static IContainer BorderBottom(this IContainer c, float width) => Decorate(c, d => d.BorderBottom = width);
    public static IContainer Background(this IContainer c, string color) => Decorate(c, d => d.Background = color);
    public static IContainer AlignLeft(this IContainer c) => Decorate(c, d => d.AlignRight = false);
    public static IContainer AlignRight(this IContainer c) => Decorate(c, d => d.AlignRight = true);
    public static IContainer AlignMiddle(this IContainer c) => Decorate(c, d => d.MiddleVertically = true);
    public static IContainer Height(this IContainer c, float value) => Decorate(c, d => d.FixedHeight = value);

    /// <summary>Colours the border this container sits inside.</summary>
    public static IContainer BorderColor(this IContainer c, string color)
    {
        if (Slot(c).Owner is Decorator border) border.BorderColor = color;
        return c;
    }

    public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);
    public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c);

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        Slot(c).Put(column.Element);
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        Slot(c).Put(row.Element);
    }

    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        handler(table);
        Slot(c).Put(table.Element);
    }

    public static TextSpanDescriptor Text(this IContainer c, string text)
    {
        var descriptor = new TextDescriptor();
        Slot(c).Put(descriptor.Element);
        return descriptor.Span(text);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        Slot(c).Put(descriptor.Element);
    }

    public static ImageDescriptor Image(this IContainer c, byte[] image)
    {
        Slot(c).Put(new ImageElement(image));
        return new ImageDescriptor();
    }
}
