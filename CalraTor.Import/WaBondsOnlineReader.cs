namespace CalraTor.Import;

using System.Globalization;
using System.Text.RegularExpressions;
using CalraTor.Core;
using CalraTor.Core.Addresses;
using CalraTor.Core.Model;

/// <summary>
/// WA BondsOnline — the monthly CSV report of bonds held for an administrator.
/// </summary>
public static partial class WaBondsOnlineReader
{
    /// <summary>
    /// The columns every WA report carries. Read by name, not position.
    /// </summary>
    internal static readonly string[] Signature =
    [
        "FULL Bond Ref",
        "Bond Address",
        "CURRENT balance",
    ];

    /// <param name="stream">The CSV, as downloaded.</param>
    /// <param name="sourceName">The file name, for messages and for the reconciliation's header.</param>
    public static AdministratorReport Read(Stream stream, string sourceName)
    {
        var lines = CsvRows.Read(stream);

        // Locate the header by its signature rather than by position, so rows ahead of the
        // bond table do not shift the columns.
        var header = lines.FindIndex(l =>
            Signature.All(s => l.Fields.Any(f => f.Trim().Equals(s, StringComparison.OrdinalIgnoreCase))));
        if (header < 0)
            throw new ImportException(sourceName +
                " is not a WA BondsOnline monthly bonds report.");

        // Columns are resolved by header name. A required column that is absent fails when the
        // first bond row is read, not here.
        var columns = new Columns(lines[header].Fields);

        var bonds = new List<AdministratorBond>();
        int? reportedCount = null;
        decimal? reportedTotal = null;
        string? administratorName = null;

        foreach (var line in lines.Skip(header + 1))
        {
            // Blank lines are skipped wherever they fall, so they never count towards the total
            // compared with the trailer.
            if (line.IsBlank) continue;

            // The trailer row: the administrator's own statement of the totals. Keep them —
            // if our count disagrees with the administrator's, the report is damaged.
            if (line[0].StartsWith("COUNT", StringComparison.OrdinalIgnoreCase))
            {
                // The count is read from the second field by position, not from a named column.
                if (int.TryParse(line[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var c))
                    reportedCount = c;

                // WA prints it as 'SUM:$1234.56' in the balance column.
                if (Money.TryParse(line[columns["CURRENT balance"]].Replace("SUM:", "", StringComparison.OrdinalIgnoreCase), out var t))
                    reportedTotal = t;
                // The trailer ends the bonds; anything after it is not read.
                break;
            }

            // The administrator's name is carried on every row; we take it once. WA's column
            // header is 'Agent'.
            administratorName ??= line[columns["Agent"]];

            // The raw reference is kept next to its parsed form, so the report can still show
            // exactly what WA printed.
            var referenceText = line[columns["FULL Bond Ref"]];
            bonds.Add(new AdministratorBond(
                bonds.Count + 1,
                referenceText,
                Parse.Reference(referenceText),
                AddressParser.Parse(line[columns["Bond Address"]]),
                line[columns["Owners"]],
                line[columns["Tenants"]],
                Parse.Amount(line[columns["Bond Amount"]], "Bond Amount", line.Line),
                Parse.Amount(line[columns["Pet Bond"]], "Pet Bond", line.Line),
                // 'Bon Lodgement Date' is how the legacy-format column is spelled.
                ParseDate(line[columns.Optional("Bon Lodgement Date") ?? columns["Bond Lodgement Date"]]),
                line[columns.Optional("Bon Status") ?? columns["Bond Status"]],
                Parse.Amount(line[columns["CURRENT balance"]], "CURRENT balance", line.Line)));
        }

        // The check runs only when a count was parsed from the trailer. A report with no trailer,
        // or an unreadable one, is accepted without it, and the total is stored but never
        // compared.
        if (reportedCount is { } n && n != bonds.Count)
            throw new ImportException(
                $"{sourceName} says it holds {n} bonds but {bonds.Count} were read. " +
                "The file may be damaged.");

        return new AdministratorReport(
            sourceName,
            "WA",
            administratorName?.Trim(),
            PeriodFromName(sourceName),
            bonds,
            reportedCount,
            reportedTotal);
    }

    /// <summary>
    /// The period from the file name:
    /// 'MonthlyBondsReport 9-2025_20251024.csv' is September 2025. Null when the name does
    /// not carry one (a file may be named 'bonds.csv').
    /// </summary>
    public static DateOnly? PeriodFromName(string name)
    {
        // Only the file name part is matched, so digits in a directory path cannot be taken for a
        // period.
        var m = PeriodPattern().Match(Path.GetFileName(name));
        if (!m.Success) return null;

        // int.Parse cannot fail here because the regex groups match only digits.
        var month = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        var year = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);

        // A month outside 1–12, such as "13-2025", yields null rather than an exception. The year
        // needs four digits to match, so it is always in DateOnly's range.
        return month is >= 1 and <= 12 ? new DateOnly(year, month, 1) : null;
    }

    private static DateOnly? ParseDate(string text)
    {
        // WA writes 'dd-MMM-yy' ('11-Sep-25').
        return DateOnly.TryParseExact(
            text.Trim(),
            ["dd-MMM-yy", "d-MMM-yy", "dd-MMM-yyyy", "dd/MM/yyyy", "d/MM/yyyy"],
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var d)
            ? d
            : null;
    }

    // 'MonthlyBondsReport  9-2025_20251024.csv' — any spacing, month, year.
    [GeneratedRegex(@"MonthlyBondsReport\s*(\d{1,2})-(\d{4})", RegexOptions.IgnoreCase)]
    private static partial Regex PeriodPattern();
}
