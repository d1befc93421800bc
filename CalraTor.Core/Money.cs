using System.Globalization;

namespace CalraTor.Core;

/// <summary>
/// Money in AUD. <see cref="decimal"/> throughout. Never convert to
/// floating point and back.
/// </summary>
public static class Money
{
    /// <summary>Reads an amount out of RMS text. Returns 0 for "-", and false for non-numeric garbage.</summary>
    public static bool TryParse(string? text, out decimal amount)
    {
        amount = 0m;
        // A blank cell succeeds with 0, so callers cannot tell it apart from a written $0.00.
        if (string.IsNullOrWhiteSpace(text)) return true;   // blank cell reads as $0.00

        var s = text.Trim();
        if (s == "-" || s == "–") return true;               // RMS "nothing" marker

        var negative = false;
        // Accounting brackets mark a negative, so "(100.00)" reads as -100.00. Only the outer pair
        // is removed.
        if (s.StartsWith('(') && s.EndsWith(')')) { negative = true; s = s[1..^1]; }

        // Commas are stripped rather than parsed as group separators, so "1,23,4" reads as 1234.
        s = s.Replace("$", "", StringComparison.Ordinal)
             .Replace(",", "", StringComparison.Ordinal)
             .Replace(" ", "", StringComparison.Ordinal);

        // The invariant culture keeps "." as the decimal point whatever the machine's locale.
        if (!decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                              CultureInfo.InvariantCulture, out var v))
            return false;

        // Input with more than two decimals is rounded here, so "1.005" gives 1.01.
        amount = Round(negative ? -v : v);
        return true;
    }

    /// <summary>Reads an amount out of RMS text.</summary>
    public static decimal Parse(string? text) =>
        TryParse(text, out var v) ? v : throw new FormatException($"'{text}' is not an amount.");

    /// <summary>Rounds half away from zero, to whole cents.</summary>
    public static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>Formats as RMS does: <c>$1,234.56</c>, negatives as <c>-$100.00</c>.</summary>
    public static string Format(decimal value) => value.ToString("$#,##0.00;-$#,##0.00", CultureInfo.InvariantCulture);
}
