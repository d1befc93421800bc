using System.Globalization;
using CalraTor.Core;
using CalraTor.Core.Addresses;
using CalraTor.Core.Model;

namespace CalraTor.Import;

/// <summary>
/// Reads a Property Tree "Bonds and Deposits Account Summary" export: a CSV preceded by a block
/// of "Label:,Value" metadata lines and closed by a totals row. Columns are located from the
/// <see cref="Signature"/> row by name, and the Description field absorbs any fields beyond the header.
/// </summary>
public static class PropertyTreeReader
{
    /// <summary>The header row that follows the metadata block.</summary>
    internal static readonly string[] Signature = ["Tenancy", "Property", "Bond Ref", "Description", "Held By Authority"];

    /// <summary>Parses Property Tree CSV text.</summary>
    /// <exception cref="ImportException">The text is not a Property Tree bonds and deposits account summary.</exception>
    public static AgencyReport Read(Stream stream, string sourceName)
    {
        var lines = CsvRows.Read(stream);
        // The header is the first line holding every signature field, in any order, ignoring case
        // and surrounding spaces.
        var header = lines.FindIndex(l => Signature.All(s =>
            l.Fields.Any(f => f.Trim().Equals(s, StringComparison.OrdinalIgnoreCase))));
        if (header < 0)
            throw new ImportException($"{sourceName} is not a Property Tree bonds and deposits account summary.");

        // Metadata lines keep the first value per label, with a trailing colon dropped, so "Date:"
        // and "Date" collide and the earlier wins.
        var meta = lines.Take(header).Where(l => l.Fields.Length >= 2)
                        .GroupBy(l => l[0].TrimEnd(':'), StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.First()[1], StringComparer.OrdinalIgnoreCase);

        var names = lines[header].Fields.Select(f => f.Trim()).ToArray();
        var cols = new Columns(names);
        var descriptionAt = cols["Description"];

        var rows = new List<AgencyRow>();
        foreach (var line in lines.Skip(header + 1))
        {
            // Totals and blank lines are skipped rather than ending the loop, so rows after a
            // totals line are still read.
            if (line.IsBlank || line[0].StartsWith("Total", StringComparison.OrdinalIgnoreCase))
                continue;

            // Only the Description column can overflow the header; shift later fields by the overflow.
            var extra = Math.Max(0, line.Fields.Length - names.Length);
            string Field(string name)
            {
                var i = cols[name];
                // With one extra field, a column after Description at header index 6 is read from
                // index 7.
                return i <= descriptionAt ? line[i] : line[i + extra];
            }

            // Overflow fields are rejoined with commas, restoring a description that held unquoted
            // commas.
            var description = string.Join(",", line.Fields.Skip(descriptionAt).Take(extra + 1)).Trim();
            var property = Field("Property");
            if (property.Length == 0)
                continue;

            var reference = Field("Bond Ref");
            Rent? rent = cols.Has("Current Rent") && Rent.TryParse(Field("Current Rent"), out var r) ? r : null;
            rows.Add(new AgencyRow(
                line.Line, reference, Parse.Reference(reference), AddressParser.Parse(property), Field("Tenancy"),
                Parse.Amount(Field("Held By Authority"), "Held By Authority", line.Line),
                cols.Has("Required") ? Parse.OptionalAmount(Field("Required")) : null, rent,
                description.Length == 0 ? null : description, null));
        }

        // Day-first formats only; an unparsed or absent date gives null rather than failing the
        // import.
        var date = meta.TryGetValue("Date", out var raw) &&
                   DateOnly.TryParseExact(raw.Trim(), ["dd/MM/yyyy", "d/MM/yyyy", "d/M/yyyy"],
                       CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : (DateOnly?)null;

        var account = meta.TryGetValue("Company Name", out var acc) ? acc.Trim() : null;
        return new AgencyReport(sourceName, AgencySystem.PropertyTree, account, date, rows);
    }
}
