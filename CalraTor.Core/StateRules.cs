/*
 * Holds each supported state's bond and trust-account rules as one record and looks them up by
 * state code. Callers get a row from For, then call ReconcileBy on it to find the reconciliation
 * deadline, which counts business days against that row's holiday table unless the caller supplies
 * its own calendar. The only row so far is Western Australia, built from a static field that the
 * lookup dictionary reads when the type initialises.
 */
using CalraTor.Core.Calendar;

namespace CalraTor.Core;

/// <summary>
/// Everything jurisdiction-specific. Adding a state is adding a row here and a holiday
/// table, not writing a new engine.
/// </summary>
public sealed record StateRules(
    string State,
    string AdministratorName,
    int BondWeeksOfRent,
    decimal RentTolerance,
    int ReconcileWithinBusinessDays,
    string ComplianceReference,
    IHolidayCalendar BuiltInHolidays)
{
    /// <summary>
    /// The lookup ignores case, so "wa" and "WA" return the same row; any code with no row throws
    /// rather than falling back to a default state.
    /// </summary>
    public static StateRules For(string state) =>
        ByState.TryGetValue(state, out var rules)
            ? rules
            : throw new NotSupportedException($"CalraTor does not support {state} yet.");

    /// <summary>
    /// These are the keys exactly as stored in ByState, so "WA" rather than whatever casing a
    /// caller passed to For.
    /// </summary>
    public static IEnumerable<string> SupportedStates => ByState.Keys;

    /// <summary>The date agency reports are reconciled by: N business days from the first of the report's month.</summary>
    public DateOnly ReconcileBy(DateOnly agencyReportDate, IHolidayCalendar? calendar = null)
    {
        // The day within the month is dropped: a report dated 17 June 2025 counts from 1 June
        // 2025, as does one dated 30 June.
        var monthStart = new DateOnly(agencyReportDate.Year, agencyReportDate.Month, 1);
        // A calendar passed in replaces the built-in holidays rather than adding to them.
        return BusinessDays.NthBusinessDayFrom(monthStart, ReconcileWithinBusinessDays, calendar ?? BuiltInHolidays);
    }

    /// <summary>
    /// Keeps each holiday row in the table below to one short call.
    /// </summary>
    private static PublicHoliday H(int y, int m, int d, string name) => new(new DateOnly(y, m, d), name);

    // Western Australia: a bond of four weeks' rent, and the trust account reconciled
    // within 10 business days (REBA s.68(6)(d)).
    public static readonly StateRules WesternAustralia = new(
        State: "WA",
        AdministratorName: "Bond Administrator (WA BondsOnline)",
        BondWeeksOfRent: 4,
        RentTolerance: 1.00m,
        ReconcileWithinBusinessDays: 10,
        ComplianceReference: "REBA s.68(6)(d): reconcile the trust account within 10 business days",
        BuiltInHolidays: new HolidayCalendar("WA", [
            H(2025,  1, 1, "New Year's Day"),
            H(2025,  1,27, "Australia Day"),
            H(2025,  3, 3, "Labour Day"),
            H(2025,  4,18, "Good Friday"),
            H(2025,  4,21, "Easter Monday"),
            H(2025,  4,25, "Anzac Day"),
            H(2025,  6, 2, "WA Day"),
            H(2025,  9,29, "King's Birthday"),
            H(2025, 12,25, "Christmas Day"),
            H(2025, 12,26, "Boxing Day"),

            H(2026,  1, 1, "New Year's Day"),
            H(2026,  1,26, "Australia Day"),
            H(2026,  3, 2, "Labour Day"),
            H(2026,  4, 3, "Good Friday"),
            H(2026,  4, 6, "Easter Monday"),
            H(2026,  4,27, "Anzac Day (observed)"),
            H(2026,  6, 1, "WA Day"),
            H(2026,  9,28, "King's Birthday"),
            H(2026, 12,25, "Christmas Day"),
            H(2026, 12,28, "Boxing Day (observed)"),

            H(2027,  1, 1, "New Year's Day"),
            H(2027,  1,26, "Australia Day"),
            H(2027,  3, 1, "Labour Day"),
            H(2027,  3,26, "Good Friday"),
            H(2027,  3,29, "Easter Monday"),
            H(2027,  4,26, "Anzac Day (observed)"),
            H(2027,  6, 7, "WA Day"),
            H(2027,  9,27, "King's Birthday"),
            H(2027, 12,27, "Christmas Day (observed)"),
            H(2027, 12,28, "Boxing Day (observed)"),
        ]));

    /// <summary>
    /// Static fields initialise in textual order, so this must stay below WesternAustralia; placed
    /// above it, the "WA" entry would hold null.
    /// </summary>
    private static readonly Dictionary<string, StateRules> ByState = new(StringComparer.OrdinalIgnoreCase)
    {
        ["WA"] = WesternAustralia,
    };
}
