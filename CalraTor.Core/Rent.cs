namespace CalraTor.Core;

/// <summary>
/// A rent figure as RMS holds it: a number with a pay interval, e.g. "793.00 PW".
/// </summary>
public readonly record struct Rent(decimal Amount, RentPeriod Period)
{
    /// <summary>
    /// The rent normalised to weekly. RMS stores rent per pay interval; every amount
    /// that enters a bond total is weekly-equivalent, so parsing
    /// normalises at the boundary and nothing downstream needs to know the period.
    /// </summary>
    public decimal? Weekly => Period switch
    {
        RentPeriod.Weekly      => Amount,
        RentPeriod.Fortnightly => Money.Round(Amount / 2m),
        RentPeriod.Monthly     => Money.Round(Amount * 12m * 7m / 365m),   // calendar monthly
        RentPeriod.Quarterly   => Money.Round(Amount *  4m * 7m / 365m),
        RentPeriod.Yearly      => Money.Round(Amount       * 7m / 365m),
        _                      => null,
    };

    /// <summary>Maps RMS's interval codes (<c>pw</c>, <c>pf</c>, <c>pm</c>) to <see cref="RentPeriod"/>.</summary>
    public static RentPeriod ParsePeriod(string? text) =>
        (text?.Trim().ToUpperInvariant()) switch
        {
            "WEEKLY" or "WEEK" or "PW" or "PER WEEK" or "W"                       => RentPeriod.Weekly,
            "PF" or "FORTNIGHTLY" or "FORTNIGHT" or "PER FORTNIGHT" or "F"        => RentPeriod.Fortnightly,
            "PM" or "PER MONTH" or "MONTHLY" or "MONTH" or "PCM"
                 or "CALENDAR MONTHLY" or "M"                                     => RentPeriod.Monthly,
            "QUARTERLY" or "QUARTER"                                              => RentPeriod.Quarterly,
            "YEARLY" or "ANNUAL" or "YEAR" or "PA" or "ANNUALLY"                  => RentPeriod.Yearly,
            _                                                                    => RentPeriod.Unknown,
        };

    public static bool TryParse(string? text, out Rent rent)
    {
        rent = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var s = text.Trim();
        // The period code is the text after the last space, or the last two words where they
        // make one code ("per week"), and everything before it is the amount.
        var space = s.LastIndexOf(' ');
        if (space < 0) return false;
        var before = s.LastIndexOf(' ', space - 1);
        if (before >= 0 && ParsePeriod(s[(before + 1)..]) != RentPeriod.Unknown) space = before;

        var period = ParsePeriod(s[(space + 1)..]);
        // Rejecting Unknown here means a Rent built by TryParse always has a non-null Weekly.
        if (period == RentPeriod.Unknown) return false;
        // A failing amount leaves rent at default, not at a half-filled value.
        if (!Money.TryParse(s[..space], out var amount)) return false;

        rent = new Rent(amount, period);
        return true;
    }
}

/// <summary>The interval a rent is paid over.</summary>
public enum RentPeriod { Unknown, Weekly, Fortnightly, Monthly, Quarterly, Yearly }
