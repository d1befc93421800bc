using System.IO;
using CalraTor.Core.Workspace;
using CalraTor.Reports;

namespace CalraTor.App.Contracts;

/// <summary>The logos an audit report carries: the licensee's agency logo and the product's own.</summary>
public static class AppBranding
{
    // The product art is missing; a blank placeholder PNG ships in its place.
    private static readonly Lazy<byte[]> ProductLogo = new(() =>
    {
        using var stream = typeof(AppBranding).Assembly.GetManifestResourceStream("CalraTor.App.ProductLogo.png")!;
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    });

    public static ReportBranding For(LicenseeStore licensee) => new(ProductLogo.Value, licensee.AgencyLogo);
}
