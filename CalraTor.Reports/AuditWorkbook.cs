/*
 * Builds an Excel audit workbook from a reconciliation session and returns it as bytes. A
 * ReportContent wrapped around the session supplies every text, total and explanation, so the
 * workbook states the same facts as the other report format. Create writes the summary sheet cell
 * by cell, then passes each outcome list to Sheet as header names, rows of boxed cell values and
 * the one-based columns to show as money. Sheets appear in the order they are added, and the saved
 * bytes are copied out of the memory stream before the workbook and the stream are disposed at the
 * end of Create.
 */
using CalraTor.Core;
using CalraTor.Core.Workspace;
using ClosedXML.Excel;

namespace CalraTor.Reports;

/// <summary>The audit trail as a workbook: a summary sheet, one sheet per matching outcome, every bond.</summary>
public static class AuditWorkbook
{
    /// <summary>
    /// The second section formats negatives, putting the minus ahead of the dollar sign, so -1234.5
    /// shows as -$1,234.50.
    /// </summary>
    private const string MoneyFormat = "$#,##0.00;-$#,##0.00";

    public static byte[] Create(ReconciliationSession session)
    {
        var c = new ReportContent(session);
        using var wb = new XLWorkbook();

        var summary = wb.AddWorksheet("Summary");
        summary.Cell(1, 1).Value = "Bond audit report · " + c.Period;
        summary.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(14);
        summary.Cell(2, 1).Value = c.Agency;
        summary.Cell(3, 1).Value = $"{session.AdministratorReport.SourceName} and {session.AgencyReport.SourceName} ({c.SystemName})";

        // Row 4 stays blank under the three heading lines; with the five totals, rows 5 to 9 are
        // filled and row ends at 10.
        int row = 5;
        foreach (var (id, label, total) in c.Totals)
        {
            summary.Cell(row, 1).Value = id;
            summary.Cell(row, 2).Value = label;
            summary.Cell(row, 3).Value = total.Count;
            summary.Cell(row, 4).Value = total.Amount;
            // Formatted per cell because the summary sheet does not go through Sheet, which
            // formats whole columns.
            summary.Cell(row, 4).Style.NumberFormat.Format = MoneyFormat;
            row++;
        }
        // The +1 leaves one blank row after the totals, so with five totals these three lines land
        // on rows 11, 12 and 13.
        summary.Cell(row + 1, 1).Value = c.ReconcileStatement;
        summary.Cell(row + 2, 1).Value = c.Compliance;
        summary.Cell(row + 3, 1).Value = "Sign-off: " + c.SignOffLine;
        summary.Column(2).Width = 26;
        summary.Column(4).Width = 16;

        // Columns 7 and 8 hold the decimal balance and held amounts, which Sheet keeps numeric so
        // the money format applies to them.
        Sheet(
            wb,
            "Matched with issues",
            ["Reference", "Administrator address", "Administrator tenants", "Agency reference", "Agency address",
                "Agency tenants", "Administrator balance", "Agency held", "Linked by", "Issues", "Explanation"],
            c.MatchedWithIssues.Select(m => new object[]
            {
                m.Administrator.ReferenceText, ReportContent.Address(m.Administrator.Address), m.Administrator.Tenants,
                m.Agency.ReferenceText, ReportContent.Address(m.Agency.Address), m.Agency.Tenants, m.Administrator.Balance,
                m.Agency.Held, m.Evidence, ReportContent.Issues(m), c.Explanation(ReconciliationSession.KeyOf(m)),
            }),
            [7, 8]);

        // The lodged date is written as en-AU text, or an empty string when absent, so Excel sees
        // text rather than a date in that column.
        Sheet(
            wb,
            "Administrator only",
            ["Reference", "Address", "Tenants", "Owners", "Lodged", "Balance", "Explanation"],
            c.Current.AdministratorOnly.Select(a => new object[]
            {
                a.ReferenceText, ReportContent.Address(a.Address), a.Tenants, a.Owners,
                a.LodgedOn?.ToString("dd/MM/yyyy", ReportContent.Au) ?? "", a.Balance,
                c.Explanation(ReconciliationSession.KeyOf(a)),
            }),
            [6]);

        Sheet(
            wb,
            "Agency only",
            ["Reference", "Address", "Tenants", "Property manager", "Report lines", "Held", "Explanation"],
            c.Current.AgencyOnly.Select(g => new object[]
            {
                g.ReferenceText, ReportContent.Address(g.Address), g.Tenants, g.First.Manager ?? "",
                string.Join(", ", g.Rows.Select(x => x.Line)), g.Held, c.Explanation(ReconciliationSession.KeyOf(g)),
            }),
            [6]);

        Sheet(
            wb,
            "Needing no bond",
            ["Reference", "Address", "Tenants", "Held", "Marked as"],
            c.Current.AgencyExcluded.Select(x => new object[]
            {
                x.Bond.ReferenceText, ReportContent.Address(x.Bond.Address), x.Bond.Tenants, x.Bond.Held, ReportContent.ExclusionReason(x),
            }),
            [4]);

        // After the six fixed values, each check outcome is written as its enum name, filling
        // column 7 onward in the order m.Checks yields the checks.
        Sheet(
            wb,
            "All matched",
            ["Reference", "Administrator address", "Agency address", "Administrator balance", "Agency held", "Linked by",
                "Reference check", "Address check", "Value check", "Rent check", "Tenants check"],
            c.Current.Matched.Select(m => new object[]
                    {
                        m.Administrator.ReferenceText, ReportContent.Address(m.Administrator.Address), ReportContent.Address(m.Agency.Address),
                        m.Administrator.Balance, m.Agency.Held, m.Evidence,
                    }.Concat(m.Checks.Select(x => x.Outcome.ToString()))
                    .ToArray()),
            [4, 5]);

        // An empty array means no column here gets the money format.
        Sheet(
            wb,
            "Link decisions",
            ["Decision", "Administrator bond", "Agency bond", "Reason"],
            c.Decisions().Select(d => new object[] { d.Decision, d.Administrator, d.Agency, d.Reason }),
            []);

        using var stream = new MemoryStream();
        wb.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Writes one worksheet: bold header row, then each row of values from row 2, then formatting,
    /// freeze, filter and widths sized from the rows written.
    /// </summary>
    private static void Sheet(XLWorkbook wb, string name, string[] headers, IEnumerable<object[]> rows, int[] moneyColumns)
    {
        IXLWorksheet sheet = wb.AddWorksheet(name);
        for (int i = 0; i < headers.Length; i++)
        {
            sheet.Cell(1, i + 1).Value = headers[i];
        }
        sheet.Row(1).Style.Font.SetBold();

        int r = 2;
        foreach (object[] values in rows)
        {
            for (int i = 0; i < values.Length; i++)
            {
                var cell = sheet.Cell(r, i + 1);
                // Decimals and ints stay numeric so Excel can format and sum them; anything else,
                // enums included, becomes its text, and null becomes an empty string.
                cell.Value = values[i] switch
                {
                    decimal amount => (XLCellValue)amount,
                    int number => number,
                    var other => other?.ToString() ?? "",
                };
            }
            r++;
        }

        // The numbers are one-based like Cell columns; the format covers the whole column, and the
        // header text is unaffected by it.
        foreach (int c in moneyColumns)
        {
            sheet.Column(c).Style.NumberFormat.Format = MoneyFormat;
        }
        // Keeps the header row visible while scrolling.
        sheet.SheetView.FreezeRows(1);
        // r passes 2 only when at least one data row was written; an empty sheet keeps its headers
        // but gets no filter.
        if (r > 2)
        {
            sheet.Range(1, 1, r - 1, headers.Length).SetAutoFilter();
        }
        // Widen to the longest value, but not so wide the column is useless.
        sheet.Columns().AdjustToContents(1, Math.Min(r, 200), 8, 60);
    }
}
