using System.Globalization;
using System.Text.RegularExpressions;
using CalraTor.Core;
using CalraTor.Core.Addresses;
using CalraTor.Core.Model;
using ClosedXML.Excel;

namespace CalraTor.Import;

/// <summary>
/// Reads a PropertyMe tenant bonds report: an xlsx with title and parameter rows above the table.
/// It carries no account name, and the report date is taken from the filename.
/// </summary>
public static partial class PropertyMeReader
{
    /// <summary>Column signature that uniquely identifies the PropertyMe tenant bonds report.</summary>
    internal static readonly string[] Signature = ["Property", "Tenant", "Bond Held", "Bond Reference"];

    /// <summary>
    /// Reads the PropertyMe tenant bonds report from an Excel workbook stream. Locates the table by
    /// its <see cref="Signature"/> columns so the title junk and parameter rows above it are skipped.
    /// </summary>
    /// <exception cref="ImportException">The file is not a readable workbook, or not a PropertyMe tenant bonds report.</exception>
    public static AgencyReport Read(Stream stream, string sourceName)
    {
        XLWorkbook workbook;
        try
        {
            workbook = new XLWorkbook(stream);
        }
        catch (Exception e) when (e is not ImportException)
        {
            throw new ImportException($"{sourceName} could not be opened as an Excel workbook.", e);
        }

        using (workbook)
            foreach (var sheet in workbook.Worksheets)
            {
                var rows = sheet.RangeUsed()?.RowsUsed().ToList() ?? [];
                // The header is the first used row holding all signature columns; sheets without
                // one are skipped, so a workbook may carry other sheets before the report.
                var header = rows.FindIndex(r => HasSignature(r.Cells().Select(c => c.GetString())));
                if (header < 0)
                    continue;

                // Column positions come from the header row's full cell span, so they are
                // zero-based offsets from column A and each lookup adds one.
                var cols = new Columns(rows[header].Cells(1, rows[header].CellCount()).Select(c => c.GetString()));
                // Band text is read from the first column only when Property sits there; otherwise
                // bands are ignored and every row keeps a null band.
                int? bandAt = cols["Property"] > 0 ? 0 : null;
                string? manager = null;

                var data = new List<AgencyRow>();
                foreach (var r in rows.Skip(header + 1))
                {
                    string Cell(string name) => r.Cell(cols[name] + 1).GetFormattedString().Trim();
                    string? Opt(string name) =>
                        cols.Optional(name) is { } i ? r.Cell(i + 1).GetFormattedString().Trim() : null;

                    var property = Cell("Property");
                    // A row with no property is never a tenancy: it is either a band label or
                    // filler, and is skipped either way.
                    if (property.Length == 0)
                    {
                        // A band row without a property tags the rows below it, with the text in
                        // its first column, until the next one.
                        if (bandAt is { } first &&
                            r.Cell(first + 1).GetFormattedString().Trim() is { Length: > 0 } band)
                            manager = band;
                        continue;
                    }

                    var row = r.RowNumber();
                    var reference = Cell("Bond Reference");
                    Rent? rent = null;
                    // A rent of zero or one that does not parse is treated as no rent, so the row
                    // carries null rather than a zero amount.
                    if (Opt("Rent") is { } rawRent && Money.TryParse(rawRent, out var amount) && amount > 0)
                        rent = new Rent(amount, Rent.ParsePeriod(Opt("Rent Period")));

                    data.Add(new AgencyRow(
                        row, reference, Parse.Reference(reference), AddressParser.Parse(property), Cell("Tenant"),
                        Parse.Amount(Cell("Bond Held"), "Bond Held", row),
                        Opt("Bond Required") is { } req ? Parse.OptionalAmount(req) : null, rent, null, manager));
                }

                // Only the first sheet with the signature is read; any later matching sheets are
                // ignored.
                return new AgencyReport(sourceName, AgencySystem.PropertyMe, null, DateFromName(sourceName), data);
            }

        // Reached when no sheet holds the signature, including a workbook whose sheets are all
        // empty.
        throw new ImportException($"{sourceName} is not a PropertyMe tenant bonds report.");
    }

    /// <summary>Case-insensitive check that a worksheet's header row carries the PropertyMe signature columns.</summary>
    internal static bool HasSignature(IEnumerable<string> headers)
    {
        // Headers are trimmed and compared ignoring case, so " bond held" still matches; extra
        // columns do not matter.
        var set = headers.Select(h => h.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Signature.All(set.Contains);
    }

    /// <summary>
    /// Takes the first yyyy-MM-dd run in the file name, e.g. "bonds 2024-03-31.xlsx"; an invalid
    /// date such as 2024-13-01 gives null.
    /// </summary>
    [GeneratedRegex(@"\d{4}-\d{2}-\d{2}")]
    private static partial Regex DatePattern();

    /// <summary>The report date embedded in the filename, as the app names exports.</summary>
    public static DateOnly? DateFromName(string name) =>
        DatePattern().Match(Path.GetFileName(name)) is { Success: true } m &&
        DateOnly.TryParseExact(m.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : null;
}
