using System.Globalization;
using System.Text.RegularExpressions;

namespace CalraTor.Core;

/// <summary>A bond number, which RMS calls a reference.</summary>
/// <remarks>
/// RMS prints <c>38563/25</c> where someone has typed a space in <c>38563 / 25</c>, and
/// <c>02/45394</c> where the year leads. The same reference turns up typed around the
/// other way, and under a hyphen or backslash, so the written number and the year
/// separator are matched loosely while the reference itself is kept exact.
///
/// <para>What this never does is take part of a date for a reference.
/// <c>11/04/2024</c> is a date, <c>15/02/2024</c> is a date, and reading either as a
/// bond number would run the match against the wrong record. Requiring exactly two parts,
/// and refusing a match that touches another digit or separator, is what rules that out.</para>
/// </remarks>
public readonly partial record struct BondReference(int Number, int Year)
{
    /// <summary>The reference as RMS writes it: <c>38563/25</c>.</summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Number}/{Year:00}");

    /// <summary>
    /// Reads a bond reference out of text. Returns false rather than guessing where the
    /// text is not itself a reference and does not contain one exactly once.
    /// </summary>
    public static bool TryParse(string? text, out BondReference reference)
    {
        // Every false return leaves the default reference (0/00), which no successful parse
        // produces, because a zero number is refused.
        reference = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // The split trims each part, so "38563 / 25" parses here without reaching the regex.
        if (TryParseExact(text.Trim(), out reference)) return true;

        // A line from Tasks or Ledger rather than the bare reference. Accepted only while
        // exactly one candidate is found: a statement listing two references cannot say
        // which bond the cheque refers to, and no amount of guessing will settle that.
        var matches = EmbeddedReference().Matches(text);
        // Two matches fail just as zero matches do. The matched text can still hold spaces around
        // the separator, which the exact parse trims away.
        return matches.Count == 1 && TryParseExact(matches[0].Value, out reference);
    }

    // Exact form only: the left side is the number, unless it is the short or full-year
    // side and the right side is the longer one.
    private static bool TryParseExact(string text, out BondReference reference)
    {
        reference = default;
        // Any third part, as in 11/04/2024, makes this fail, so a full date is never read as a
        // reference.
        var parts = text.Split(['/', '-', '\\'], StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || !IsDigits(parts[0]) || !IsDigits(parts[1])) return false;

        string number, year;
        // "02/45394" gives year 02 and number 45394, and "2025/38563" gives year 25 and number
        // 38563. Where both sides are short, as in "12/34", the left side stays the number.
        if ((parts[0].Length <= 2 && parts[1].Length > 2) || (IsFullYear(parts[0]) && !IsFullYear(parts[1]) && parts[1].Length > 2))
        { year = parts[0]; number = parts[1]; }
        else
        { number = parts[0]; year = parts[1]; }

        // A full year is cut to two digits, so 2025 becomes 25. A four-digit year such as 1999 is
        // left whole and refused below.
        if (IsFullYear(year)) year = year[2..];
        // Seven digits at most keeps the int.Parse below inside int range.
        if (year.Length > 2 || number.Length > 7) return false;

        // Cannot throw, because both sides are known ASCII digits of bounded length.
        var n = int.Parse(number, CultureInfo.InvariantCulture);
        var y = int.Parse(year, CultureInfo.InvariantCulture);
        // Year 00 is allowed, but number 0 is not.
        if (n == 0) return false;
        reference = new BondReference(n, y);
        return true;
    }

    private static bool IsDigits(string s) => s.Length > 0 && s.All(char.IsAsciiDigit);
    private static bool IsFullYear(string s) => s is { Length: 4 } && s.StartsWith("20", StringComparison.Ordinal);

    // A number-slash-number surrounded by digits or another slash is part of something
    // else: a date, a sum, an address. Better to say nothing than to say the wrong bond.
    // A full stop after it ends a sentence unless a digit follows.
    [GeneratedRegex(@"(?<![\d./\\-])(\d{3,7}\s*[/\\]\s*\d{2,4}|\d{2}\s*[/\\]\s*\d{3,7})(?![\d/\\-]|\.\d)")]
    private static partial Regex EmbeddedReference();
}
