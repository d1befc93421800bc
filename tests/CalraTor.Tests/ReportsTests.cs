/*
 * Checks the audit outputs for a session in which one link and one explanation have already been
 * made. The PDF test adds 60 bonds to the administrator sample so that the detail tables must run
 * over several pages, then checks that there are as many page images as the PDF has pages. The
 * workbook test reads the produced bytes back with ClosedXML and checks the summary cells, the row
 * count of each sheet and the formatted decision text.
 */
using System.Text;
using CalraTor.Core.Workspace;
using CalraTor.Import;
using CalraTor.Reports;
using ClosedXML.Excel;

namespace CalraTor.Tests;

public sealed class ReportsTests : IDisposable
{
    private readonly TestFolder _files = new();

    public void Dispose() => _files.Dispose();

    /// <summary>
    /// extraBonds is handed to TestFolder to enlarge the administrator sample; the link and the
    /// explanation give both outputs decisions to show.
    /// </summary>
    private ReconciliationSession Session(int extraBonds = 0)
    {
        var session = new ReconciliationSession(ReportFiles.ReadAdministrator(_files.Administrator(extraBonds)), ReportFiles.ReadAgency(_files.PropertyTree()));
        session.Link(3, "L7", "Same house; the agency holds $100 less.");
        session.Explain("A:4", "Tenancy ended; refund pending.", "sam");
        return session;
    }

    [Fact]
    public void The_PDF_runs_its_detail_tables_over_as_many_pages_as_they_need()
    {
        var session = Session(extraBonds: 60);
        var branding = new ReportBranding(null, null);

        var pdf = AuditPdf.Create(session, branding);
        var pages = AuditPdf.CreatePageImages(session, branding).ToList();

        // Latin-1 maps every byte to one character, so the binary PDF can be searched as text
        // without decoding errors.
        var text = Encoding.Latin1.GetString(pdf);
        Assert.StartsWith("%PDF", text);
        // Counts page objects; the \b stops /Type /Pages, the page-tree node, from being counted
        // as well.
        var count = System.Text.RegularExpressions.Regex.Count(text, @"/Type\s*/Page\b");
        Assert.True(count > 2, $"{count} pages");
        Assert.Equal(count, pages.Count);
        // Every rendered page has to start with the same four-byte header.
        Assert.All(pages, p => Assert.Equal([0x89, 0x50, 0x4E, 0x47], p[..4]));
    }

    [Fact]
    public void The_workbook_holds_the_totals_and_one_row_per_bond()
    {
        var session = Session();
        session.Exclude(session.Current.AgencyNothingHeld[0], CalraTor.Core.Model.AgencyExclusionKind.NoBond, "sam", "Application only");
        using var wb = new XLWorkbook(new MemoryStream(AuditWorkbook.Create(session)));

        var summary = wb.Worksheet("Summary");
        // Summary row 5 is line A with 4 bonds and 6400; row 9 is line E with 1 bond and 900.
        Assert.Equal(("A", 4, 6400m), (summary.Cell(5, 1).GetString(), summary.Cell(5, 3).GetValue<int>(), summary.Cell(5, 4).GetValue<decimal>()));
        Assert.Equal(("E", 1, 900m), (summary.Cell(9, 1).GetString(), summary.Cell(9, 3).GetValue<int>(), summary.Cell(9, 4).GetValue<decimal>()));
        // The linked pair's amounts differ by 100 between the two sides, so the summary's balance
        // check fails and states the difference.
        Assert.StartsWith("A − D + E does not equal B: matched bonds differ by $100.00.", summary.Cell(11, 1).GetString());
        // Counts the used rows less the header row.
        int Rows(string sheet) => wb.Worksheet(sheet).RowsUsed().Count() - 1;
        // The link gives a third match, and the exclusion moves one agency row onto Needing no
        // bond.
        Assert.Equal((2, 3, 1, 1, 1), (Rows("Matched with issues"), Rows("All matched"), Rows("Administrator only"), Rows("Agency only"), Rows("Needing no bond")));
        Assert.Equal(1, Rows("Link decisions"));
        // Explanation cells add the author and today's date in Australian short form, so the
        // expected text is built from the real clock.
        Assert.Equal("Tenancy ended; refund pending. (sam, " + DateTime.Now.ToString("d/MM/yyyy", System.Globalization.CultureInfo.GetCultureInfo("en-AU")) + ")",
            wb.Worksheet("Administrator only").Cell(2, 7).GetString());
        Assert.Equal(["Linked", "Same house; the agency holds $100 less."], [wb.Worksheet("Link decisions").Cell(2, 1).GetString(), wb.Worksheet("Link decisions").Cell(2, 4).GetString()]);
        // Columns 7 to 11 of row 4 hold the check outcomes written as enum names.
        Assert.Equal(["Fail", "Pass", "Fail", "NotChecked", "Pass"], Enumerable.Range(7, 5).Select(c => wb.Worksheet("All matched").Cell(4, c).GetString()));
    }
}
