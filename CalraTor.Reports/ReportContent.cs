/*
 * Turns a reconciliation session into the strings and rows both report formats print. Instance
 * members are recomputed from Session and Session.Current on every read, so nothing is cached and
 * each read reflects the session at that moment. Static helpers such as Address, Issues and
 * ExclusionReason format a single item and are also called directly by the workbook. Dates and
 * month names use the en-AU culture held in Au. Decisions builds id lookups on each call to turn
 * manual link and unlink overrides into readable rows.
 */
using System.Globalization;
using CalraTor.Core;
using CalraTor.Core.Addresses;
using CalraTor.Core.Matching;
using CalraTor.Core.Model;
using CalraTor.Core.Workspace;

namespace CalraTor.Reports;

/// <summary>
/// The facts both report formats carry, held in one place so the PDF and the Excel file can't drift
/// apart: totals, explanations, the reconciles line, the audit trail.
/// </summary>
internal sealed class ReportContent(ReconciliationSession session)
{
    public ReconciliationSession Session { get; } = session;
    public Reconciliation Current => Session.Current;
    /// <summary>
    /// Every date and month name in the reports goes through this culture.
    /// </summary>
    public static readonly CultureInfo Au = CultureInfo.GetCultureInfo("en-AU");

    /// <summary>
    /// Falls back from the agency report's name to the administrator report's agent name, then to
    /// the literal "Agency".
    /// </summary>
    public string Agency => Session.AgencyReport.AgencyName ?? Session.AdministratorReport.AgentName ?? "Agency";

    public string Period => Session.AdministratorReport.Period?.ToString("MMMM yyyy", Au) ?? "Period unknown";

    /// <summary>
    /// The letters are the ones used in the equation of ReconcileStatement, and the summary sheet
    /// prints them beside each total.
    /// </summary>
    public IReadOnlyList<(string Id, string Label, Total Total)> Totals =>
    [
        ("A", "Administrator report", Current.Totals.Administrator),
        ("B", "Agency report (held)", Current.Totals.Agency),
        ("C", "Matched", Current.Totals.Matched),
        ("D", "Administrator only", Current.Totals.AdministratorOnly),
        ("E", "Agency only", Current.Totals.AgencyOnly),
    ];

    /// <summary>
    /// Which sentence is shown rests only on the Reconciles flag; the difference amount appears
    /// only in the failing case.
    /// </summary>
    public string ReconcileStatement =>
        Current.Totals.Reconciles
            ? "A − D + E = B: the reports reconcile."
            : "A − D + E does not equal B: matched bonds differ by "
            + $"{Money.Format(Current.Totals.MatchedDifference)}. The value differences are listed and explained below.";

    public string Compliance
    {
        get
        {
            // Without a reconcile-by date no on-time check is possible, so the sign-off is not
            // mentioned.
            if (Current.ReconcileBy is not { } due)
            {
                return "Reconcile-by date unknown: the agency report carries no date.";
            }
            // The sign-off time is cut to its calendar day, so signing any time on the due day
            // still counts as on time and the next day counts as late.
            DateOnly? signed = Session.SignedOff is { } s ? DateOnly.FromDateTime(s.At.Date) : null;
            string rule = Session.Rules.ComplianceReference + ". Due " + due.ToString("dddd d MMMM yyyy", Au) + ".";
            return signed is { } day
                ? $"{rule} Signed off {day.ToString("d MMMM yyyy", Au)}: {(day <= due ? "on time" : "late")}."
                : rule + " Not yet signed off.";
        }
    }

    /// <summary>
    /// PreparedBy is appended only when non-empty; the time uses a 12-hour clock with AM or PM.
    /// </summary>
    public string SignOffLine =>
        Session.SignedOff is { } o
            ? $"{o.Name}, {o.Role}, {o.At.ToString("d MMMM yyyy h:mm tt", Au)}"
            + (o.PreparedBy is { Length: > 0 } p ? $". Prepared by {p}." : "")
            : "Not signed off: this is a draft.";

    public IEnumerable<BondMatch> MatchedWithIssues => Current.Matched.Where(m => m.HasIssues);

    /// <summary>Each manual link decision with the two bonds it names, as reference and address.</summary>
    public IEnumerable<(string Decision, string Administrator, string Agency, string Reason)> Decisions()
    {
        // Each report's bond ids must be unique, as ToDictionary throws on a repeated key.
        var admin = Session.AdministratorReport.Bonds.ToDictionary(b => b.Id);
        // Agency rows are grouped into bonds first, so an agency id from an override resolves to a
        // whole bond.
        var agency = ReconciliationEngineFacade.AgencyBonds(Session).ToDictionary(g => g.Id);
        // Exclusions are overrides too, but they have their own section; only links and unlinks
        // are decisions.
        foreach (var o in Session.Overrides.Where(o => o is ManualLink or ManualUnlink))
        {
            // The Where above admits only links and unlinks, so the last arm only makes the switch
            // complete.
            var (decision, adminId, agencyId) = o switch
            {
                ManualLink k => ("Linked", k.AdministratorId, k.AgencyId),
                ManualUnlink u => ("Not the same bond", u.AdministratorId, u.AgencyId),
                _ => ("", 0, ""),
            };
            // An id not found shows as "#" and the number, such as #42; the agency side falls back
            // to the raw id, and Trim drops the stray space when the reference or address is
            // empty.
            string a = admin.TryGetValue(adminId, out var ab) ? ab.ReferenceText + " " + Address(ab.Address) : $"#{adminId}";
            string g = agency.TryGetValue(agencyId, out var gb) ? (gb.ReferenceText + " " + Address(gb.Address)).Trim() : agencyId;
            yield return (decision, a, g, o.Comment);
        }
    }

    /// <summary>
    /// Carried-forward explanations name the month they came from instead of the date they were
    /// written.
    /// </summary>
    public string Explanation(string key)
    {
        if (Session.ExplanationFor(key) is not { } e)
        {
            return "Not explained";
        }
        return e.RememberedFrom is { Length: > 0 } from
            ? $"{e.Text} ({e.Author}; carried forward from {MonthName(from)})"
            : $"{e.Text} ({e.Author}, {e.At.ToString("d/MM/yyyy", Au)})";
    }

    /// <summary>"2026-07" as "July 2026", for text that has to make sense on a printed page.</summary>
    public static string MonthName(string period) =>
        DateOnly.TryParseExact(period + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("MMMM yyyy", Au)
            : period;

    /// <summary>
    /// Every kind other than Commercial is reported as needing no bond.
    /// </summary>
    public static string ExclusionName(AgencyExclusionKind kind) => kind == AgencyExclusionKind.Commercial
        ? "Commercial bond"
        : "No bond required";

    /// <summary>
    /// Like the workbook's excluded sheet, but the held amount is formatted money text rather than
    /// a number.
    /// </summary>
    public IEnumerable<(string Ref, string Addr, string Tenants, string Held, string Why)> Excluded =>
        Current.AgencyExcluded.Select(x => (x.Bond.ReferenceText, Address(x.Bond.Address), x.Bond.Tenants, Money.Format(x.Bond.Held), ExclusionReason(x)));

    public static string ExclusionReason(ExcludedAgencyBond x) =>
        $"{ExclusionName(x.Exclusion.Kind)} ({x.Exclusion.Author}, {x.Exclusion.At.ToString("d/MM/yyyy", Au)})";

    /// <summary>
    /// One line per check that needs explaining, joined by newlines so a cell shows them stacked;
    /// the result is empty when no check needs explaining.
    /// </summary>
    public static string Issues(BondMatch m) => string.Join("\n",
        m.Checks.Where(c => c.NeedsExplanation).Select(c => $"{CheckName(c.Kind)}: {c.Detail}"));

    /// <summary>
    /// Kinds without a listed name fall back to their enum name.
    /// </summary>
    public static string CheckName(CheckKind kind) => kind switch
    {
        CheckKind.Reference => "Reference",
        CheckKind.Address => "Address",
        CheckKind.Value => "Value",
        CheckKind.Rent => "Rent",
        CheckKind.Tenants => "Tenants",
        _ => kind.ToString(),
    };

    /// <summary>A street address with its runs of spaces collapsed to single spaces.</summary>
    public static string Address(PropertyAddress a) => string.Join(' ', a.Raw.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Systems not listed show their enum name.
    /// </summary>
    public string SystemName => Session.AgencyReport.System switch
    {
        AgencySystem.PropertyMe => "PropertyMe",
        AgencySystem.PropertyTree => "Property Tree",
        AgencySystem.Ailo => "Ailo",
        var other => other.ToString(),
    };
}
