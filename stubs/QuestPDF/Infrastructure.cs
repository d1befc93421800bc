// Replaces QuestPDF, which is not served here: only the members CalraTor.Reports calls, in the
// namespaces it imports, laid out and drawn by this project's own code on SkiaSharp.
using SkiaSharp;

namespace QuestPDF
{
    /// <summary>Global settings; the licence type is only kept, as nothing here is licensed.</summary>
    public static class Settings
    {
        public static QuestPDF.Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    public sealed class ImageGenerationSettings
    {
        /// <summary>Pixels per inch of the page images; a page is measured in points, 72 to the inch.</summary>
        public int RasterDpi { get; set; } = 144;
    }

    /// <summary>A place in the layout that takes one element.</summary>
    public interface IContainer
    {
    }

    public interface IDocumentContainer
    {
        void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
    }

    /// <summary>A text style; unset parts come from the style around it.</summary>
    public sealed record TextStyle(float? Size = null, string? Color = null, SKFontStyleWeight? Weight = null, bool? IsItalic = null)
    {
        public TextStyle FontSize(float size) => this with { Size = size };
        public TextStyle FontColor(string color) => this with { Color = color };

        /// <summary>This style over <paramref name="under"/>: what this one sets wins.</summary>
        internal TextStyle Over(TextStyle under) => new(Size ?? under.Size, Color ?? under.Color, Weight ?? under.Weight, IsItalic ?? under.IsItalic);
    }
}

namespace QuestPDF.Helpers
{
    /// <summary>A page size in points.</summary>
    public sealed record PageSize(float Width, float Height)
    {
        public PageSize Landscape() => Width > Height ? this : new(Height, Width);
    }

    public static class PageSizes
    {
        public static PageSize A4 { get; } = new(595.28f, 841.89f);
    }
}
