/*
 * Builds an audit PDF for a reconciliation session with QuestPDF. Build wraps the session in one
 * ReportContent and defines two page layouts, the first holding the summary and the second the
 * detail tables, both through the shared Page helper that adds the header and footer. Create
 * renders that document to PDF bytes, and CreatePageImages renders the same layout to one image
 * per page at 110 DPI. Summary, MatchedTable, OneSidedTable and DecisionsTable each fill one
 * container, using Heading for section titles and the HeaderCell and BodyCell styles for cells.
 */
using CalraTor.Core;
using CalraTor.Core.Model;
using CalraTor.Core.Workspace;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace CalraTor.Reports;

/// <summary>
/// The audit report: a summary page, then the detail behind the reconciliation.
/// Page size A4 landscape.
/// </summary>
public static class AuditPdf
{
    /// <summary>
    /// Colour strings shared by the header, headings, footer and table borders, so changing one
    /// restyles every page that uses it.
    /// </summary>
    private const string Navy = "#1E2A44";
    private const string Teal = "#17A077";
    private const string Line = "#DDE2EA";
    private const string Muted = "#5F6B7E";

    /// <summary>
    /// A static constructor runs once before the first use of any member of the class, so the
    /// QuestPDF license setting is in place before Create or CreatePageImages builds a document.
    /// </summary>
    static AuditPdf()
    {
        QuestPDF.Settings.License = LicenseType.Professional;
    }

    /// <summary>
    /// Each call builds a fresh document from the session, so calling both Create and
    /// CreatePageImages lays the report out twice.
    /// </summary>
    public static byte[] Create(ReconciliationSession session, ReportBranding branding)
        => Build(session, branding).GeneratePdf();

    /// <summary>Page-by-page images of the report.</summary>
    public static IEnumerable<byte[]> CreatePageImages(ReconciliationSession session, ReportBranding branding)
        => Build(session, branding).GenerateImages(new ImageGenerationSettings { RasterDpi = 110 });

    /// <summary>
    /// Both pages read one ReportContent, so headers, totals and explanations come from the same
    /// view of the session. Each doc.Page call defines a page layout rather than one sheet, so long
    /// detail tables on the second layout flow onto as many physical pages as they need.
    /// </summary>
    private static Document Build(ReconciliationSession session, ReportBranding branding)
    {
        var c = new ReportContent(session);

        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                Page(page, c, branding, p =>
                {
                    p.Item().Element(x => Summary(x, c));
                });
            });

            doc.Page(page =>
            {
                Page(page, c, branding, p =>
                {
                    p.Item().Element(x => Heading(x, "1. Matched bonds with issues",
                        "Bonds found in both reports where one or more checks need explaining."));
                    p.Item().Element(x => MatchedTable(x, c));

                    p.Item().PaddingTop(18).Element(x => Heading(x, "2. Bonds in the administrator report only",
                        "Held by the bond administrator but not in the agency report."));
                    // Administrator-only bonds are shaped into the five-part tuple OneSidedTable
                    // expects; the amount is the administrator balance and the explanation is
                    // looked up by the session's key for that bond.
                    p.Item().Element(x => OneSidedTable(x, c,
                        c.Current.AdministratorOnly.Select(a => (a.ReferenceText, ReportContent.Address(a.Address), a.Tenants,
                            Money.Format(a.Balance), c.Explanation(ReconciliationSession.KeyOf(a))))));

                    p.Item().PaddingTop(18).Element(x => Heading(x, "3. Bonds in the agency report only",
                        "Recorded by the agency as lodged but not held by the bond administrator."));
                    // Agency-only entries show the Held amount rather than a balance, so the
                    // Amount column draws on different fields in sections 2 and 3.
                    p.Item().Element(x => OneSidedTable(x, c,
                        c.Current.AgencyOnly.Select(g => (g.ReferenceText, ReportContent.Address(g.Address), g.Tenants,
                            Money.Format(g.Held), c.Explanation(ReconciliationSession.KeyOf(g))))));

                    // Listed once so the count check and the table read the same items; unlike
                    // sections 1 to 3, which print "None.", this section and its heading are left
                    // out entirely when empty.
                    var excluded = c.Excluded.ToList();
                    if (excluded.Count > 0)
                    {
                        p.Item().PaddingTop(18).Element(x => Heading(x, "Agency entries needing no bond",
                            "Marked by the user as commercial bonds or as needing no bond, so left out of the totals."));
                        p.Item().Element(x => OneSidedTable(x, c, excluded));
                    }

                    // Same pattern as the exclusions: built once, and the section appears only
                    // when at least one decision exists.
                    var decisions = c.Decisions().ToList();
                    if (decisions.Count > 0)
                    {
                        p.Item().PaddingTop(18).Element(x => Heading(x, "Link decisions",
                            "Pairs the user linked, or marked as not the same bond, with their reasons."));
                        p.Item().Element(x => DecisionsTable(x, decisions));
                    }
                });
            });
        });
    }

    /// <summary>
    /// Applies the common page setup (A4 landscape, 28-point margin, 8.5-point default text), draws
    /// the header and footer, then hands the content column to body.
    /// </summary>
    private static void Page(PageDescriptor page, ReportContent c, ReportBranding b,
        Action<ColumnDescriptor> body)
    {
        page.Size(PageSizes.A4.Landscape());
        page.Margin(28);
        page.DefaultTextStyle(t => t.FontSize(8.5f).FontColor("#1B2333"));

        page.Header().PaddingBottom(10).BorderBottom(1).BorderColor(Line).Row(row =>
        {
            // Without an agency logo the slot is omitted and the title's left padding drops to 0,
            // so the text starts at the margin.
            if (b.AgencyLogo != null)
            {
                row.ConstantItem(120).Height(42).AlignLeft().AlignMiddle()
                    .Image(b.AgencyLogo).FitArea();
            }
            row.RelativeItem().PaddingLeft(b.AgencyLogo != null ? 12 : 0).AlignMiddle().Column(col =>
            {
                col.Item().Text(text => text.Span($"Bond audit report · {c.Period}").SemiBold().FontSize(15)
                    .FontColor(Navy));
                col.Item().Text(text => text.Span(
                    $"{c.Agency} · {c.Session.AdministratorReport.SourceName} and {c.Session.AgencyReport.SourceName} ({c.SystemName})")
                    .FontColor(Muted));
            });
            // The header repeats on every page, so an unsigned session carries the DRAFT mark on
            // each page of the report.
            if (!c.Session.IsSignedOff)
            {
                row.ConstantItem(90).AlignRight().AlignMiddle().Text(text =>
                    text.Span("DRAFT").Bold().FontSize(16).FontColor("#C62828"));
            }
            if (b.ProductLogo != null)
            {
                row.ConstantItem(46).Height(46).AlignRight().AlignMiddle().Image(b.ProductLogo).FitArea();
            }
        });

        // The body callback from Build adds its items to this column; anything it adds beyond one
        // page continues under the same header and footer.
        page.Content().PaddingTop(10).Column(body);

        page.Footer().PaddingTop(4).BorderTop(1).BorderColor(Line).Row(row =>
        {
            row.RelativeItem().Text(text => text.Span("Prepared with CalraTor · Fictive Works Ltd")
                .FontColor(Muted).FontSize(7.5f));
            row.RelativeItem().AlignRight().Text(text =>
            {
                text.DefaultTextStyle(s => s.FontColor(Muted).FontSize(7.5f));
                text.Span("Page ");
                // QuestPDF fills in the current page number and total pages at render time, so the
                // footer stays right even when detail tables span several pages.
                text.CurrentPageNumber();
                text.Span(" of ");
                text.TotalPages();
            });
        });
    }

    /// <summary>
    /// Lays out two side-by-side columns: totals and check counts on the left, compliance,
    /// explanations and sign-off on the right.
    /// </summary>
    private static void Summary(IContainer container, ReportContent c)
    {
        container.Row(row =>
        {
            row.RelativeItem().Column(col =>
            {
                col.Item().Element(x => Heading(x, "Totals", null));
                col.Item().Table(t =>
                {
                    t.ColumnsDefinition(d =>
                    {
                        d.ConstantColumn(20);
                        d.RelativeColumn();
                        d.ConstantColumn(50);
                        d.ConstantColumn(90);
                    });
                    // Each total yields exactly four cells, matching the four column definitions
                    // above; the table fills cells left to right, so adding or dropping a cell
                    // would shift every later row.
                    foreach (var (letter, description, total) in c.Totals)
                    {
                        t.Cell().PaddingVertical(3).Text(letter).Bold().FontColor(Teal);
                        t.Cell().PaddingVertical(3).Text(description);
                        t.Cell().PaddingVertical(3).AlignRight().Text(total.Count.ToString(ReportContent.Au));
                        t.Cell().PaddingVertical(3).AlignRight().Text(Money.Format(total.Amount));
                    }
                });

                // The statement colour follows Reconciles: teal when the totals reconcile, the
                // other colour otherwise.
                col.Item().PaddingTop(6).Text(c.ReconcileStatement).SemiBold()
                    .FontColor(c.Current.Totals.Reconciles ? Teal : "#C62828");

                col.Item().PaddingTop(16).Element(x => Heading(x, "Checks on matched bonds", null));
                col.Item().Table(t =>
                {
                    t.ColumnsDefinition(d => { d.RelativeColumn(); d.ConstantColumn(60); d.ConstantColumn(60); d.ConstantColumn(60); });
                    foreach (var h in new[] { "Check", "Pass", "Flagged", "Not checked" })
                        t.Cell().BorderBottom(1).BorderColor(Line).PaddingBottom(2).Text(h).SemiBold();
                    // One row per CheckKind enum value, so a new kind gets a row automatically.
                    // Example: with 10 matched bonds giving 7 Pass, 2 Warning and 1 Fail for a
                    // check, its row reads 7, 3 and 0.
                    foreach (var kind in Enum.GetValues<CheckKind>())
                    {
                        // Outcomes are counted over every matched bond, not only those with
                        // issues. Warning and Fail are counted together under "Flagged".
                        var outcomes = c.Current.Matched.Select(m => m.Check(kind).Outcome).ToList();
                        t.Cell().PaddingVertical(2).Text(ReportContent.CheckName(kind));
                        t.Cell().PaddingVertical(2).Text(outcomes.Count(o => o == CheckOutcome.Pass).ToString(ReportContent.Au));
                        t.Cell().PaddingVertical(2).Text(outcomes.Count(o => o is CheckOutcome.Warning or CheckOutcome.Fail).ToString(ReportContent.Au));
                        t.Cell().PaddingVertical(2).Text(outcomes.Count(o => o == CheckOutcome.NotChecked).ToString(ReportContent.Au));
                    }
                });
            });

            // Empty fixed-width item that acts as a 30-point gap between the two columns.
            row.ConstantItem(30);

            row.RelativeItem().Column(col =>
            {
                col.Item().Element(x => Heading(x, "Compliance", null));
                col.Item().Text(c.Compliance);
                col.Item().PaddingTop(16).Element(x => Heading(x, "Explanations", null));
                // Only the count of outstanding items is used; zero selects the sentence saying
                // everything is explained.
                var outstanding = c.Session.Outstanding().Count;
                col.Item().Text(outstanding == 0
                    ? "Every issue and one-sided bond has an explanation."
                    : $"{outstanding} items have no explanation yet.");
                col.Item().PaddingTop(16).Element(x => Heading(x, "Sign-off", null));
                // The signature image is drawn only when a sign-off exists and carries a
                // signature; the sign-off line below is printed either way.
                if (c.Session.SignedOff?.Signature is { } sig)
                    col.Item().Height(50).AlignLeft().Image(sig).FitArea();
                col.Item().Text(c.SignOffLine);
            });
        });
    }

    /// <summary>
    /// Passing null as the caption, as Summary does, leaves just the title with 6 points of space
    /// below it.
    /// </summary>
    private static void Heading(IContainer container, string title, string? caption)
    {
        container.PaddingBottom(6).Column(col =>
        {
            col.Item().Text(title).FontSize(12).SemiBold().FontColor(Navy);
            if (caption != null)
                col.Item().Text(caption).FontColor(Muted);
        });
    }

    /// <summary>
    /// Style helpers passed to Element so every table shares one cell look; header cells get a
    /// shaded background and a heavier bottom border than body cells.
    /// </summary>
    private static IContainer HeaderCell(IContainer c) =>
        c.Background("#F4F6F9").BorderBottom(1).BorderColor(Line).Padding(3);

    private static IContainer BodyCell(IContainer c) => c.BorderBottom(0.5f).BorderColor(Line).Padding(3);

    /// <summary>
    /// Prints an italic "None." in place of the table when no matched bond has issues, so the
    /// section heading is never left without content.
    /// </summary>
    private static void MatchedTable(IContainer container, ReportContent c)
    {
        var rows = c.MatchedWithIssues.ToList();
        if (rows.Count == 0)
        {
            container.Text("None.").Italic().FontColor(Muted);
            return;
        }
        container.Table(t =>
        {
            t.ColumnsDefinition(d =>
            {
                // Fixed widths for the reference and the two amounts; the remaining width is split
                // 2:2:3:3 among the two address columns, issues and explanation.
                d.ConstantColumn(52);
                d.RelativeColumn(2); d.RelativeColumn(2);
                d.ConstantColumn(58); d.ConstantColumn(58);
                d.RelativeColumn(3); d.RelativeColumn(3);
            });
            t.Header(h =>
            {
                foreach (var head in new[] { "Reference", "Administrator", "Agency", "Admin $", "Agency $", "Issues", "Explanation" })
                    h.Cell().Element(HeaderCell).Text(head).SemiBold();
            });
            foreach (var m in rows)
            {
                t.Cell().Element(BodyCell).Text(m.Administrator.ReferenceText);
                // Address and tenants share one cell, split by a newline, so each side of the
                // match takes at least two lines.
                t.Cell().Element(BodyCell).Text(ReportContent.Address(m.Administrator.Address) + "\n" + m.Administrator.Tenants);
                t.Cell().Element(BodyCell).Text(ReportContent.Address(m.Agency.Address) + "\n" + m.Agency.Tenants);
                t.Cell().Element(BodyCell).AlignRight().Text(Money.Format(m.Administrator.Balance));
                t.Cell().Element(BodyCell).AlignRight().Text(Money.Format(m.Agency.Held));
                t.Cell().Element(BodyCell).Text(ReportContent.Issues(m));
                // The explanation is looked up with the same KeyOf key used for one-sided bonds,
                // so each matched pair has its own note.
                t.Cell().Element(BodyCell).Text(c.Explanation(ReconciliationSession.KeyOf(m)));
            }
        });
    }

    /// <summary>
    /// Serves the administrator-only, agency-only and excluded sections; callers shape their items
    /// into this tuple so one layout fits all three. The items are enumerated once, into a list.
    /// </summary>
    private static void OneSidedTable(IContainer container, ReportContent c,
        IEnumerable<(string Ref, string Address, string Tenants, string Money, string Note)> items)
    {
        var rows = items.ToList();
        if (rows.Count == 0)
        {
            container.Text("None.").Italic().FontColor(Muted);
            return;
        }
        container.Table(t =>
        {
            t.ColumnsDefinition(d =>
            {
                d.ConstantColumn(70); d.RelativeColumn(2); d.RelativeColumn(2);
                d.ConstantColumn(62); d.RelativeColumn(3);
            });
            t.Header(h =>
            {
                foreach (var head in new[] { "Reference", "Address", "Tenants", "Amount", "Explanation" })
                    h.Cell().Element(HeaderCell).Text(head).SemiBold();
            });
            foreach (var r in rows)
            {
                t.Cell().Element(BodyCell).Text(r.Ref);
                t.Cell().Element(BodyCell).Text(r.Address);
                t.Cell().Element(BodyCell).Text(r.Tenants);
                t.Cell().Element(BodyCell).AlignRight().Text(r.Money);
                t.Cell().Element(BodyCell).Text(r.Note);
            }
        });
    }

    /// <summary>
    /// Unlike the other tables this one has no empty-list branch; Build calls it only after
    /// checking that decisions is not empty.
    /// </summary>
    private static void DecisionsTable(IContainer container, List<(string Type, string Admin, string Agency, string Reason)> rows)
    {
        container.Table(t =>
        {
            t.ColumnsDefinition(d =>
            {
                d.ConstantColumn(90);
                d.RelativeColumn(2); d.RelativeColumn(2);
                d.RelativeColumn(3);
            });
            t.Header(h =>
            {
                foreach (var head in new[] { "Decision", "Administrator bond", "Agency bond", "Reason" })
                    h.Cell().Element(HeaderCell).Text(head).SemiBold();
            });
            foreach (var r in rows)
            {
                t.Cell().Element(BodyCell).Text(r.Type);
                t.Cell().Element(BodyCell).Text(r.Admin);
                t.Cell().Element(BodyCell).Text(r.Agency);
                t.Cell().Element(BodyCell).Text(r.Reason);
            }
        });
    }
}
