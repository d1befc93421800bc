/*
 * Turns an Ailo bond report CSV into an AgencyReport. Read splits the stream into lines with
 * CsvRows and takes the first line holding every Signature title as the header. It then maps each
 * later row that has a property into an AgencyRow, looking columns up by title through Columns.
 * The report date comes from the file name through DateFromName, not from the content. ReportFiles
 * uses Signature to recognise this format before calling Read.
 */
using System.Text.RegularExpressions;
using CalraTor.Core;
using CalraTor.Core.Addresses;
using CalraTor.Core.Model;

namespace CalraTor.Import;

/// <summary>
/// Reads an Ailo bond report: a CSV whose name carries a `YYYYMMDD_HHMMSS` stamp.
/// Lines above the column titles are skipped.
/// </summary>
public static partial class AiloReader
{
    internal static readonly string[] Signature = ["Properties", "Renters", "Reference", "Bond held"];

    public static AgencyReport Read(Stream stream, string sourceName)
    {
        var lines = CsvRows.Read(stream);

        // Title matching is trimmed and case-insensitive, and the four titles may sit in any order
        // among other columns.
        int header = lines.FindIndex(l => Signature.All(s =>
            l.Fields.Any(f => f.Trim().Equals(s, StringComparison.OrdinalIgnoreCase))));
        if (header < 0)
            throw new ImportException($"{sourceName} is not an Ailo bond report.");

        var columns = new Columns(lines[header].Fields);
        var rows = new List<AgencyRow>();

        foreach (var line in lines.Skip(header + 1))
        {
            if (line.IsBlank)
                continue;

            // A row without a property, such as a totals row, is skipped.
            var property = line[columns["Properties"]];
            if (property.Length == 0)
                continue;

            Rent? rent = null;
            // Weekly rent wins. A blank, dash, zero or unparsable weekly value falls through to
            // monthly, so weekly 0 with monthly 1300 gives Rent(1300, Monthly); with neither
            // positive, rent stays null.
            if (columns.Optional("Weekly rent") is { } weeklyIndex
                && Parse.OptionalAmount(line[weeklyIndex]) is { } weekly
                && weekly > 0)
            {
                rent = new Rent(weekly, RentPeriod.Weekly);
            }
            else if (columns.Optional("Monthly rent") is { } monthlyIndex
                     && Parse.OptionalAmount(line[monthlyIndex]) is { } monthly
                     && monthly > 0)
            {
                rent = new Rent(monthly, RentPeriod.Monthly);
            }

            var reference = line[columns["Reference"]];
            var status = columns.Optional("Status") is { } statusIndex ? line[statusIndex] : "";

            // Bond held must parse or the whole read fails with the line number, while bond
            // required, rent, status and the parsed reference may all be null.
            rows.Add(new AgencyRow(
                line.Line,
                reference,
                Parse.Reference(reference),
                AddressParser.Parse(property),
                line[columns["Renters"]],
                Parse.Amount(line[columns["Bond held"]], "Bond held", line.Line),
                columns.Optional("Bond required") is { } requiredIndex
                    ? Parse.OptionalAmount(line[requiredIndex])
                    : null,
                rent,
                String.IsNullOrWhiteSpace(status) ? null : status,
                null));
        }

        return new AgencyReport(sourceName, AgencySystem.Ailo, null, DateFromName(sourceName), rows);
    }

    /// <summary>
    /// Reads the report date from the yyyyMMdd_HHmmss stamp in the file name;
    /// null when the name carries no such stamp.
    /// </summary>
    public static DateOnly? DateFromName(string name)
    {
        var match = DatePattern().Match(Path.GetFileName(name));
        // For bonds_20240315_093000.csv the first group is 20240315, giving 15 March 2024; an
        // impossible date such as 20241399 matches the pattern but yields null.
        return match.Success
            && DateOnly.TryParseExact(match.Groups[1].Value, "yyyyMMdd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date)
                ? date
                : null;
    }

    [GeneratedRegex(@"(\d{8})_\d{6}")]
    private static partial Regex DatePattern();
}
