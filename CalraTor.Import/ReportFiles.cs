/*
 * Works out which report format a file holds and hands it to the matching reader. Detect decides
 * .xlsx files by extension and CSVs by the column titles near the top. ReadAdministrator and
 * ReadAgency call Detect and then open the file again for the reader.
 */
using CalraTor.Core.Model;

namespace CalraTor.Import;

/// <summary>Sniffs a file's content and hands it the right reader.</summary>
public static class ReportFiles
{
    public static ReportKind Detect(string path)
    {
        // xlsx is zipped XML and cannot be read as text without inflating it, so the
        // file's own extension already says what it is.
        if (Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
            return ReportKind.PropertyMe;

        using var stream = File.OpenRead(path);
        // Only the first 40 records are searched, so a header further down leaves the file
        // Unknown.
        var lines = CsvRows.Read(stream).Take(40).ToList();

        bool Has(string[] signature) => lines.Any(l => signature.All(s =>
            l.Fields.Any(f => f.Trim().Equals(s, StringComparison.OrdinalIgnoreCase))));

        // The first signature whose titles all appear on one line wins, so this order decides
        // files that would match more than one.
        if (Has(WaBondsOnlineReader.Signature)) return ReportKind.WaBondsOnline;
        if (Has(PropertyTreeReader.Signature)) return ReportKind.PropertyTree;
        if (Has(AiloReader.Signature)) return ReportKind.Ailo;
        return ReportKind.Unknown;
    }

    public static AdministratorReport ReadAdministrator(string path)
    {
        if (Detect(path) != ReportKind.WaBondsOnline)
            throw new ImportException($"{Path.GetFileName(path)} is not a bond administrator report.");

        using var stream = File.OpenRead(path);
        return WaBondsOnlineReader.Read(stream, Path.GetFileName(path));
    }

    public static AgencyReport ReadAgency(string path)
    {
        var kind = Detect(path);
        var name = Path.GetFileName(path);

        using var stream = File.OpenRead(path);
        // The administrator report and unrecognised files raise ImportException instead of
        // returning a report.
        return kind switch
        {
            ReportKind.PropertyMe => PropertyMeReader.Read(stream, name),
            ReportKind.PropertyTree => PropertyTreeReader.Read(stream, name),
            ReportKind.Ailo => AiloReader.Read(stream, name),
            ReportKind.WaBondsOnline => throw new ImportException($"{name} is the administrator report, not an agency report."),
            _ => throw new ImportException($"{name} is not a report CalraTor recognises (PropertyMe, Property Tree or Ailo)."),
        };
    }
}
