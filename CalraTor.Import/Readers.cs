using System.Text;
using CalraTor.Core;
using CalraTor.Core.Model;

namespace CalraTor.Import;

/// <summary>One parsed line: its 1-based line number kept for reporting.</summary>
internal sealed record CsvLine(int Line, string[] Fields)
{
    /// <summary>
    /// Trailing commas alone still count as blank, since every field is empty or whitespace.
    /// </summary>
    public bool IsBlank => Fields.All(String.IsNullOrWhiteSpace);

    /// <summary>Empty when the column is absent rather than an index error.</summary>
    public string this[int i] => i < Fields.Length ? Fields[i].Trim() : "";
}

/// <summary>
/// CSV parsing that holds an address together. A comma inside a quoted field -
/// "3,all waters" - is data, not a column break. utf-8-sig is dropped rather than
/// left dangling on the first header.
/// </summary>
internal static class CsvRows
{
    public static List<CsvLine> Read(Stream stream)
    {
        // leaveOpen leaves disposal to the caller. BOM detection drops utf-8-sig, so the first
        // title matches exactly.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
        return Parse(reader.ReadToEnd());
    }

    public static List<CsvLine> Parse(string text)
    {
        var lines = new List<CsvLine>();
        var fields = new List<string>();
        var field = new StringBuilder();
        var inQuotes = false;
        var fieldStart = true;
        // lineNumber counts physical lines. recordStartLine is the line a record began on, so a
        // quoted field spanning lines reports its first line.
        var lineNumber = 1;
        var recordStartLine = 1;

        void EndField()
        {
            fields.Add(field.ToString());
            field.Clear();
            fieldStart = true;
        }

        void EndRecord()
        {
            EndField();
            lines.Add(new CsvLine(recordStartLine, fields.ToArray()));
            fields.Clear();
            recordStartLine = lineNumber;
        }

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];

            if (inQuotes)
            {
                if (c == '"')
                {
                    // A doubled quote inside quotes is a literal quote, not the end of the field.
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    // A newline inside quotes stays in the field but still advances the line
                    // count.
                    if (c == '\n') lineNumber++;
                    field.Append(c);
                }
                continue;
            }

            switch (c)
            {
                // A carriage return outside quotes is dropped, so CRLF and LF files parse alike.
                // Inside quotes it is kept.
                case '\r':
                    break;
                // A quote opens quoting only at the start of a field. Anywhere else it is kept as
                // plain text.
                case '"' when fieldStart:
                    inQuotes = true;
                    fieldStart = false;
                    break;
                case ',':
                    EndField();
                    break;
                case '\n':
                    lineNumber++;
                    EndRecord();
                    break;
                default:
                    field.Append(c);
                    fieldStart = false;
                    break;
            }
        }

        // A last record with no trailing newline is still emitted, while text ending in a newline
        // adds no empty record.
        if (field.Length > 0 || fields.Count > 0)
            EndRecord();

        return lines;
    }
}

/// <summary>Column lookup by the title the report itself gives each column.</summary>
internal sealed class Columns
{
    private readonly Dictionary<string, int> _index;

    public Columns(IEnumerable<string> headers)
    {
        _index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var position = 0;
        foreach (var header in headers)
        {
            // With duplicate titles, the first column's position is kept.
            _index.TryAdd(header.Trim(), position);
            position++;
        }
    }

    public int Count => _index.Count;

    public bool Has(string name) => _index.ContainsKey(name);

    public int this[string name] => _index.TryGetValue(name, out var i)
        ? i
        : throw new ImportException($"The report has no '{name}' column.");

    public int? Optional(string name) => _index.TryGetValue(name, out var i) ? i : null;
}

/// <summary>Strict field parsing: a figure that will not parse is an error, never a default.</summary>
internal static class Parse
{
    public static decimal Amount(string text, string column, int line) =>
        Money.TryParse(text, out var v) ? v : throw new ImportException($"Line {line}: '{text}' in {column} is not an amount.");

    /// <summary>
    /// Returns null for blank text, a lone "-" or unparseable text instead of throwing.
    /// </summary>
    public static decimal? OptionalAmount(string text) =>
        Money.TryParse(text, out var v) && !String.IsNullOrWhiteSpace(text) && text.Trim() != "-" ? v : null;

    public static BondReference? Reference(string text) =>
        BondReference.TryParse(text, out var r) ? r : null;
}
