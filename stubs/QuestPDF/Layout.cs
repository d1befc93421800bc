// Replaces QuestPDF, which is not served here: the layout itself. Every element measures itself for
// a width, draws itself into a box, and the ones that can run over a page (a slot, padding, a column
// and a table) split into what fits and the rest.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

/// <summary>What drawing needs to know about the page it is on.</summary>
internal sealed record PageContext(int PageNumber, int TotalPages, TextStyle Style);

/// <summary>
/// When nothing fits and the page is empty, Split with force places the element anyway, and it may
/// run past the page. QuestPDF instead throws a layout exception for content that can never fit.
/// </summary>
internal abstract class Element
{
    /// <summary>The size this element takes in a space of the given width and height.</summary>
    public abstract SKSize Measure(float width, float height, PageContext page);

    public abstract void Draw(SKCanvas canvas, SKRect box, PageContext page);

    /// <summary>What fits in <paramref name="height"/> and what is left for the next page.</summary>
    /// <param name="force">The page is empty, so something must be placed even if it does not fit.</param>
    public virtual (Element? Now, Element? Later) Split(float width, float height, PageContext page, bool force) =>
        force || Measure(width, height, page).Height <= height ? (this, null) : (null, this);
}

/// <summary>A container: empty until an element is put in it.</summary>
internal sealed class Slot : Element, IContainer
{
    public Element? Child { get; private set; }

    /// <summary>The decorator this slot sits in, for BorderColor to reach its border.</summary>
    public Element? Owner { get; init; }

    public T Put<T>(T element) where T : Element
    {
        if (Child is not null) throw new InvalidOperationException("A container holds one element.");
        Child = element;
        return element;
    }

    public override SKSize Measure(float width, float height, PageContext page) => Child?.Measure(width, height, page) ?? SKSize.Empty;
    public override void Draw(SKCanvas canvas, SKRect box, PageContext page) => Child?.Draw(canvas, box, page);
    public override (Element? Now, Element? Later) Split(float width, float height, PageContext page, bool force) =>
        Child?.Split(width, height, page, force) ?? (this, null);
}

/// <summary>Padding, borders, background, alignment or a fixed height around one child.</summary>
internal sealed class Decorator : Element
{
    public float Left, Top, Right, Bottom, BorderTop, BorderBottom;
    public string BorderColor = "#000000";
    public string? Background;
    public bool? AlignRight;
    public bool MiddleVertically;
    public float? FixedHeight;
    public Element Child;

    public Decorator() => Child = new Slot { Owner = this };

    private Decorator With(Element child) => new()
    {
        Left = Left, Top = Top, Right = Right, Bottom = Bottom, BorderTop = BorderTop, BorderBottom = BorderBottom,
        BorderColor = BorderColor, Background = Background, AlignRight = AlignRight, MiddleVertically = MiddleVertically,
        FixedHeight = FixedHeight, Child = child,
    };

    private float Across => Left + Right;
    private float Down => Top + Bottom + BorderTop + BorderBottom;

    public override SKSize Measure(float width, float height, PageContext page)
    {
        var inner = Child.Measure(Math.Max(0, width - Across), Math.Max(0, (FixedHeight ?? height) - Down), page);
        return new SKSize(inner.Width + Across, FixedHeight ?? inner.Height + Down);
    }

    public override void Draw(SKCanvas canvas, SKRect box, PageContext page)
    {
        if (FixedHeight is { } fixedHeight) box = new SKRect(box.Left, box.Top, box.Right, box.Top + fixedHeight);
        if (Background is not null)
        {
            using var fill = new SKPaint { Color = SKColor.Parse(Background) };
            canvas.DrawRect(box, fill);
        }
        using (var line = new SKPaint { Color = SKColor.Parse(BorderColor), IsAntialias = true })
        {
            if (BorderTop > 0) canvas.DrawRect(new SKRect(box.Left, box.Top, box.Right, box.Top + BorderTop), line);
            if (BorderBottom > 0) canvas.DrawRect(new SKRect(box.Left, box.Bottom - BorderBottom, box.Right, box.Bottom), line);
        }
        var inner = new SKRect(box.Left + Left, box.Top + Top + BorderTop, box.Right - Right, box.Bottom - Bottom - BorderBottom);
        if (AlignRight is not null || MiddleVertically)
        {
            var size = Child.Measure(inner.Width, inner.Height, page);
            var x = AlignRight == true ? inner.Right - size.Width : inner.Left;
            var y = MiddleVertically ? inner.Top + (inner.Height - size.Height) / 2 : inner.Top;
            inner = AlignRight is null
                ? new SKRect(inner.Left, y, inner.Right, y + size.Height)
                : new SKRect(x, MiddleVertically ? y : inner.Top, x + size.Width, MiddleVertically ? y + size.Height : inner.Bottom);
        }
        canvas.Save();
        canvas.ClipRect(box);
        Child.Draw(canvas, inner, page);
        canvas.Restore();
    }

    public override (Element? Now, Element? Later) Split(float width, float height, PageContext page, bool force)
    {
        // Only a plain padding or border passes a split on to what it holds.
        if (FixedHeight is not null || AlignRight is not null || MiddleVertically || Background is not null)
            return base.Split(width, height, page, force);
        var (now, rest) = Child.Split(width - Across, height - Down, page, force);
        return (now is null ? null : With(now), rest is null ? null : With(rest));
    }
}

internal sealed class ColumnElement : Element
{
    public List<Element> Items { get; init; } = [];

    public override SKSize Measure(float width, float height, PageContext page) =>
        new(width, Items.Sum(i => i.Measure(width, height, page).Height));

    public override void Draw(SKCanvas canvas, SKRect box, PageContext page)
    {
        var y = box.Top;
        foreach (var item in Items)
        {
            var h = item.Measure(box.Width, box.Bottom - y, page).Height;
            item.Draw(canvas, new SKRect(box.Left, y, box.Right, y + h), page);
            y += h;
        }
    }

    public override (Element? Now, Element? Later) Split(float width, float height, PageContext page, bool force)
    {
        var placed = new List<Element>();
        var used = 0f;
        for (var i = 0; i < Items.Count; i++)
        {
            var h = Items[i].Measure(width, height - used, page).Height;
            if (used + h <= height) { placed.Add(Items[i]); used += h; continue; }
            var (now, rest) = Items[i].Split(width, height - used, page, force && placed.Count == 0);
            if (now is not null) placed.Add(now);
            var left = (rest is null ? [] : new List<Element> { rest }).Concat(Items.Skip(i + 1)).ToList();
            return (placed.Count == 0 ? null : new ColumnElement { Items = placed }, left.Count == 0 ? null : new ColumnElement { Items = left });
        }
        return (this, null);
    }
}

/// <summary>Items side by side: fixed widths first, the rest shared by weight.</summary>
internal sealed class RowElement : Element
{
    public List<(float? Fixed, float Weight, Slot Slot)> Items { get; } = [];

    private float[] Widths(float width) => Share(width, Items.Select(i => (i.Fixed, i.Weight)).ToList());

    /// <summary>Fixed widths first; what is left is shared by weight. Tables size their columns the same way.</summary>
    internal static float[] Share(float width, List<(float? Fixed, float Weight)> parts)
    {
        var free = Math.Max(0, width - parts.Sum(p => p.Fixed ?? 0));
        var weights = parts.Where(p => p.Fixed is null).Sum(p => p.Weight);
        return parts.Select(p => p.Fixed ?? (weights == 0 ? 0 : free * p.Weight / weights)).ToArray();
    }

    public override SKSize Measure(float width, float height, PageContext page)
    {
        var widths = Widths(width);
        return new(width, Items.Select((i, n) => i.Slot.Measure(widths[n], height, page).Height).DefaultIfEmpty(0).Max());
    }

    public override void Draw(SKCanvas canvas, SKRect box, PageContext page)
    {
        var widths = Widths(box.Width);
        var x = box.Left;
        for (var n = 0; n < Items.Count; n++)
        {
            Items[n].Slot.Draw(canvas, new SKRect(x, box.Top, x + widths[n], box.Bottom), page);
            x += widths[n];
        }
    }
}

/// <summary>Cells filled row by row; rows break over pages, with the header row repeated.</summary>
internal sealed class TableElement : Element
{
    public List<(float? Fixed, float Weight)> Columns { get; init; } = [];
    public List<Slot> HeaderCells { get; init; } = [];
    public List<Slot> Cells { get; init; } = [];

    private float[] Widths(float width) => RowElement.Share(width, Columns);

    private List<List<Slot>> Rows(List<Slot> cells) => cells.Chunk(Math.Max(1, Columns.Count)).Select(r => r.ToList()).ToList();

    private static float Height(List<Slot> row, float[] widths, PageContext page) =>
        row.Select((c, n) => c.Measure(widths[n], float.PositiveInfinity, page).Height).DefaultIfEmpty(0).Max();

    public override SKSize Measure(float width, float height, PageContext page)
    {
        var widths = Widths(width);
        return new(width, Rows(HeaderCells).Concat(Rows(Cells)).Sum(r => Height(r, widths, page)));
    }

    public override void Draw(SKCanvas canvas, SKRect box, PageContext page)
    {
        var widths = Widths(box.Width);
        var y = box.Top;
        foreach (var row in Rows(HeaderCells).Concat(Rows(Cells)))
        {
            var h = Height(row, widths, page);
            var x = box.Left;
            for (var n = 0; n < row.Count; n++)
            {
                row[n].Draw(canvas, new SKRect(x, y, x + widths[n], y + h), page);
                x += widths[n];
            }
            y += h;
        }
    }

    public override (Element? Now, Element? Later) Split(float width, float height, PageContext page, bool force)
    {
        var widths = Widths(width);
        var used = Rows(HeaderCells).Sum(r => Height(r, widths, page));
        var rows = Rows(Cells);
        var fit = 0;
        while (fit < rows.Count && used + Height(rows[fit], widths, page) <= height) used += Height(rows[fit++], widths, page);
        if (fit == 0 && rows.Count > 0 && force) fit = 1;
        if (fit == rows.Count) return (this, null);
        if (fit == 0) return (null, this);
        TableElement Part(IEnumerable<List<Slot>> part) => new() { Columns = Columns, HeaderCells = HeaderCells, Cells = part.SelectMany(r => r).ToList() };
        return (Part(rows.Take(fit)), Part(rows.Skip(fit)));
    }
}

internal sealed class ImageElement(byte[] bytes) : Element
{
    private readonly SKImage? _image = SKImage.FromEncodedData(bytes);

    private SKSize Fitted(float width, float height)
    {
        if (_image is null || _image.Width == 0 || _image.Height == 0) return SKSize.Empty;
        var scale = Math.Min(width / _image.Width, float.IsInfinity(height) ? float.MaxValue : height / _image.Height);
        return new SKSize(_image.Width * scale, _image.Height * scale);
    }

    public override SKSize Measure(float width, float height, PageContext page) => Fitted(width, height);

    public override void Draw(SKCanvas canvas, SKRect box, PageContext page)
    {
        if (_image is null) return;
        var size = Fitted(box.Width, box.Height);
        canvas.DrawImage(_image, new SKRect(box.Left, box.Top, box.Left + size.Width, box.Top + size.Height), new SKSamplingOptions(SKFilterMode.Linear));
    }
}

/// <summary>A run of text of one style, or the page number or page count filled in when drawn.</summary>
internal sealed class Span
{
    public string Text = "";
    public Func<PageContext, string>? Fill;
    public TextStyle Style = new();
}

/// <summary>Spans wrapped into lines at word breaks, a word too long for a line broken where it must.</summary>
internal sealed class TextElement : Element
{
    public List<Span> Spans { get; } = [];
    public TextStyle Style = new();

    private sealed record Piece(string Text, SKFont Font, SKColor Color, float Width);

    private static readonly Dictionary<(SKFontStyleWeight, bool), SKTypeface> Faces = [];

    private static SKFont Font(TextStyle style)
    {
        var key = (style.Weight ?? SKFontStyleWeight.Normal, style.IsItalic ?? false);
        SKTypeface? face;
        lock (Faces)
            if (!Faces.TryGetValue(key, out face))
                Faces[key] = face = SKTypeface.FromFamilyName("Arial", new SKFontStyle(key.Item1, SKFontStyleWidth.Normal,
                    key.Item2 ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright)) ?? SKTypeface.Default;
        return new SKFont(face, style.Size ?? 12);
    }

    private List<List<Piece>> Lines(float width, PageContext page)
    {
        var lines = new List<List<Piece>> { new() };
        var x = 0f;
        foreach (var span in Spans)
        {
            var style = span.Style.Over(Style.Over(page.Style));
            var font = Font(style);
            var color = SKColor.Parse(style.Color ?? "#000000");
            var text = span.Fill?.Invoke(page) ?? span.Text;
            foreach (var word in System.Text.RegularExpressions.Regex.Split(text, @"(\n| +)"))
            {
                if (word.Length == 0) continue;
                if (word == "\n") { lines.Add([]); x = 0; continue; }
                var w = font.MeasureText(word);
                if (x + w > width && lines[^1].Count > 0)
                {
                    lines.Add([]);
                    x = 0;
                    if (word.Trim().Length == 0) continue;
                }
                var rest = word;
                // A word wider than the whole line is cut wherever the line ends.
                while (font.MeasureText(rest) > width && rest.Length > 1)
                {
                    var take = rest.Length - 1;
                    while (take > 1 && font.MeasureText(rest[..take]) > width - x) take--;
                    lines[^1].Add(new Piece(rest[..take], font, color, font.MeasureText(rest[..take])));
                    lines.Add([]);
                    x = 0;
                    rest = rest[take..];
                }
                w = font.MeasureText(rest);
                lines[^1].Add(new Piece(rest, font, color, w));
                x += w;
            }
        }
        return lines;
    }

    private static float LineHeight(List<Piece> line, SKFont fallback) =>
        line.Count == 0 ? fallback.Spacing : line.Max(p => p.Font.Spacing);

    /// <summary>
    /// TextElement has no Split of its own, so a paragraph that does not fit moves whole to the
    /// next page, or is forced onto an empty one and overruns it. QuestPDF breaks text between
    /// lines across pages.
    /// </summary>
    public override SKSize Measure(float width, float height, PageContext page)
    {
        var lines = Lines(width, page);
        var fallback = Font(Style.Over(page.Style));
        return new(lines.Max(l => l.Sum(p => p.Width)), lines.Sum(l => LineHeight(l, fallback)));
    }

    public override void Draw(SKCanvas canvas, SKRect box, PageContext page)
    {
        var fallback = Font(Style.Over(page.Style));
        var y = box.Top;
        foreach (var line in Lines(box.Width, page))
        {
            var ascent = line.Count == 0 ? -fallback.Metrics.Ascent : line.Max(p => -p.Font.Metrics.Ascent);
            var x = box.Left;
            foreach (var piece in line)
            {
                using var paint = new SKPaint { Color = piece.Color, IsAntialias = true };
                canvas.DrawText(piece.Text, x, y + ascent, SKTextAlign.Left, piece.Font, paint);
                x += piece.Width;
            }
            y += LineHeight(line, fallback);
        }
    }
}
