/*
 * Pairs bonds from an administrator report with bonds from an agency report in successive tiers,
 * then builds a Reconciliation with totals, suggestions and per-pair checks. Run first groups
 * agency rows into bonds and sets aside excluded ones. Every tier then draws from two shared
 * dictionaries of open bonds, and Link removes both sides so later tiers and the suggestions see
 * only what is left. Address and tenant comparisons are computed once for every allowed cross pair
 * before the address tiers filter them. Checks then compares each final pair field by field
 * against the state rules.
 */
using System.Globalization;
using CalraTor.Core.Addresses;
using CalraTor.Core.Calendar;
using CalraTor.Core.Model;

namespace CalraTor.Core.Matching;

/// <summary>
/// Matches the two reports and produces the answer.
/// </summary>
/// <remarks>
/// Tiers, first match wins and each bond is claimed at most once:
///   1. Links the user made by hand.
///   2. The same bond reference on exactly one bond of each report.
///   3. Same property and same amount, unless the tenants plainly differ.
///   4. Probably the same property, same amount and matching tenants.
///   5. Whatever is left on a likely address is only suggested.
///
/// Nobody who already matched is offered to anyone else, and a pairing the
/// user unlinked is never made again.
/// </remarks>
public static class ReconciliationEngine
{
    /// <summary>
    /// Overrides and holidays are optional; the three reports and rules are required and throw on
    /// null.
    /// </summary>
    public static Reconciliation Run(AdministratorReport administrator, AgencyReport agency, StateRules rules, IEnumerable<MatchOverride>? overrides = null, IHolidayCalendar? holidays = null)
    {
        ArgumentNullException.ThrowIfNull(administrator);
        ArgumentNullException.ThrowIfNull(agency);
        ArgumentNullException.ThrowIfNull(rules);

        // The overrides are materialised once because they are filtered by type several times
        // below.
        var all = overrides?.ToList() ?? [];
        // When several exclusions share an identity, the last one in override order wins;
        // identities compare ordinally.
        var excludedByIdentity = all.OfType<AgencyExclusion>().GroupBy(e => e.Identity, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);
        var excludedRows = new List<ExcludedAgencyBond>();
        var groupedAgency = new List<AgencyBond>();
        foreach (var grouped in GroupAgencyRows(agency.Rows))
        {
            // An excluded bond never enters openAgency, so it is never matched, suggested or
            // counted in the totals, and is only reported with its exclusion.
            if (excludedByIdentity.TryGetValue(BondIdentity.Of(grouped), out var e)) { excludedRows.Add(new ExcludedAgencyBond(grouped, e)); continue; }
            groupedAgency.Add(grouped);
        }
        var forbidden = all.OfType<ManualUnlink>().Select(u => (u.AdministratorId, u.AgencyId)).ToHashSet();

        // Both dictionaries are the single source of what is still unclaimed, and ToDictionary
        // throws if two bonds share an Id.
        var openAdmin = administrator.Bonds.ToDictionary(b => b.Id);
        var openAgency = groupedAgency.ToDictionary(b => b.Id, StringComparer.Ordinal);
        var links = new List<(AdministratorBond Admin, AgencyBond Agency, MatchMethod Method, string Evidence)>();

        // A pairing the user unlinked is never made again.
        bool Allowed(AdministratorBond a, AgencyBond g) => !forbidden.Contains((a.Id, g.Id));
        // Removing both bonds from the open dictionaries is what makes each bond claimable at most
        // once across all tiers.
        void Link(AdministratorBond a, AgencyBond g, MatchMethod method, string evidence)
        {
            links.Add((a, g, method, evidence));
            openAdmin.Remove(a.Id);
            openAgency.Remove(g.Id);
        }

        // Manual links run in override order without the unlink check; one naming a bond that is
        // missing or already linked by an earlier manual link is skipped silently.
        foreach (var pinned in all.OfType<ManualLink>())
        {
            if (openAdmin.TryGetValue(pinned.AdministratorId, out var a)
                && openAgency.TryGetValue(pinned.AgencyId, out var g))
            {
                Link(a, g, MatchMethod.Manual, string.IsNullOrWhiteSpace(pinned.Comment) ? "Linked by user." : pinned.Comment);
            }
        }

        // Only bonds still open after manual links are indexed, so a manually linked bond cannot
        // be claimed again by reference.
        var adminByReference = openAdmin.Values.Where(a => a.Reference is not null).ToLookup(a => a.Reference!.Value);
        var agencyByReference = openAgency.Values.Where(g => g.Reference is not null).ToLookup(g => g.Reference!.Value);
        foreach (var shared in adminByReference)
        {
            var others = agencyByReference[shared.Key].ToList();
            // A reference carried by two administrator bonds and one agency bond links nothing
            // here, leaving all three to the address tiers; a key absent from the agency lookup
            // yields an empty list.
            if (shared.Count() == 1 && others.Count == 1 && Allowed(shared.First(), others[0]))
            {
                Link(shared.First(), others[0], MatchMethod.BondReference, $"Bond reference {shared.Key} on both reports.");
            }
        }

        // Every open administrator bond is crossed with every open agency bond, keeping only
        // allowed pairs whose address is at least probable; the list is not pruned as tiers link,
        // so later steps recheck openness.
        var pairs = openAdmin.Values.SelectMany(a => openAgency.Values, (a, g) => (a, g))
            .Where(p => Allowed(p.a, p.g))
            .Select(p => (p.a, p.g, address: AddressComparer.Compare(p.a.Address, p.g.Address)))
            .Where(p => p.address.IsAtLeastProbable)
            .Select(p => new Pair(p.a, p.g, p.address, TenantNames.Compare(p.a.Tenants, p.g.Tenants)))
            .ToList();

        // Same property and same amount, unless the tenants plainly differ.
        Tier(pairs.Where(p => p.Address.IsSame && p.Admin.Balance == p.Agency.Held && p.Tenants != TenantMatch.None), MatchMethod.AddressAndAmount,
            p => $"Same property and same amount ({Money.Format(p.Admin.Balance)}).");

        // Probably the same property, with the same amount and matching tenants.
        Tier(pairs.Where(p => p.Admin.Balance == p.Agency.Held && (p.Tenants == TenantMatch.All || p.Tenants == TenantMatch.Some)), MatchMethod.AddressAndAmount,
            p => $"Probably the same property ({string.Join(" ", p.Address.Notes).TrimEnd('.')}), same amount ({Money.Format(p.Admin.Balance)}) and the same tenants.");

        // Whatever is still open on a likely address is only suggested.
        var suggestions = pairs.Where(OpenPair).Select(p => new Suggestion(p.Admin.Id, p.Agency.Id, Describe(p))).ToList();

        // Matched pairs are ordered by administrator Id, each carrying its check results,
        // including manual links whose checks may fail.
        var ordered = links.Select(l => new BondMatch(l.Admin, l.Agency, l.Method, l.Evidence, Checks(l.Admin, l.Agency, rules))).OrderBy(m => m.Administrator.Id).ToList();
        var adminOrdered = openAdmin.Values.OrderBy(a => a.Id).ToList();
        // Unmatched agency bonds keep report order by the line of their first row.
        var agencyOpen = openAgency.Values.OrderBy(g => g.First.Line).ToList();
        // A left-over agency bond holding zero is treated as a rental application rather than as
        // unattributable money.
        var agencyUnattributable = agencyOpen.Where(g => g.Held != 0m).ToList();
        var rentalApplications = agencyOpen.Where(g => g.Held == 0m).ToList();

        // The agency total leaves out zero-held bonds and excluded rows, matching how the
        // unmatched agency total is split.
        var totals = new ReconciliationTotals(
            Total.Of(administrator.Bonds, b => b.Balance),
            Total.Of(groupedAgency.Where(g => g.Held != 0m), g => g.Held),
            Total.Of(ordered, m => m.Administrator.Balance),
            Total.Of(ordered, m => m.Agency.Held),
            Total.Of(adminOrdered, a => a.Balance),
            Total.Of(agencyUnattributable, g => g.Held));

        // A deadline exists only when the agency report carries a date; the holiday calendar may
        // be null and is passed through.
        DateOnly? reconcileBy = agency.ReportDate is { } reportDate ? rules.ReconcileBy(reportDate, holidays) : null;

        return new Reconciliation(administrator, agency, rules, ordered, adminOrdered, agencyUnattributable, rentalApplications, suggestions, totals, reconcileBy, excludedRows);

        // Local functions are usable anywhere in the method, so this and Tier can follow the
        // return.
        bool OpenPair(Pair p) => openAdmin.ContainsKey(p.Admin.Id) && openAgency.ContainsKey(p.Agency.Id);

        // Links, within a tier, only the pairs that nobody else in the tier competes for.
        void Tier(IEnumerable<Pair> tierPairs, MatchMethod method, Func<Pair, string> evidence)
        {
            // Openness is checked when the tier runs, so the second address tier sees only what
            // the first left unclaimed.
            var available = tierPairs.Where(p => openAdmin.ContainsKey(p.Admin.Id) && openAgency.ContainsKey(p.Agency.Id)).ToList();
            foreach (var chosen in PickUnique(available))
            {
                // The note is judged against the whole tier, so it appears when a pair won only in
                // PickUnique's tenant pass.
                Link(chosen.Admin, chosen.Agency, method, evidence(chosen) + TieBreakNote(chosen, available));
            }
        }
    }

    /// <summary>
    /// The agency report can print several rows for one bond.
    /// A bond is the group of rows that share a bond number.
    /// Rows without one stand alone.
    /// </summary>
    public static IReadOnlyList<AgencyBond> GroupAgencyRows(IEnumerable<AgencyRow> rows)
    {
        var bonds = new List<AgencyBond>();
        // Rows group by reference text, otherwise by "L" and their line, so each unreferenced row
        // forms its own bond.
        foreach (var rowsForOneBond in rows.GroupBy(r => r.Reference?.ToString() ?? $"L{r.Line}", StringComparer.Ordinal))
        {
            var data = rowsForOneBond.OrderBy(r => r.Line).ToList();
            var id = data[0].Reference is { } reference ? "R" + reference : $"L{data[0].Line.ToString(CultureInfo.InvariantCulture)}";
            bonds.Add(new AgencyBond(id, data));
        }
        return bonds;
    }

    /// <summary>
    /// Picks a one-to-one assignment from one tier.
    /// </summary>
    /// <remarks>
    /// First every pair whose two bonds appear in no other pair of the tier is
    /// taken. Then, among the pairs left over whose tenant names agree, those
    /// that are uncontested are taken as well.
    /// </remarks>
    private static List<Pair> PickUnique(List<Pair> pairs)
    {
        var chosen = new List<Pair>();
        // The first pass considers all pairs; the second only pairs whose tenants match fully or
        // partly.
        foreach (var candidates in new[] { pairs, pairs.Where(p => p.Tenants is TenantMatch.All or TenantMatch.Some).ToList() })
        {
            // Prefixing "A" and "G" keeps an administrator Id from colliding with an equal agency
            // Id in one set.
            var taken = chosen.SelectMany(p => new[] { "A" + p.Admin.Id, "G" + p.Agency.Id }).ToHashSet();
            var eligible = candidates.Where(p => !taken.Contains("A" + p.Admin.Id) && !taken.Contains("G" + p.Agency.Id)).ToList();

            var adminCounts = eligible.CountBy(p => p.Admin.Id).ToDictionary();
            var agencyCounts = eligible.CountBy(p => p.Agency.Id).ToDictionary();
            // Example: A1 pairs with G1 and G2 but tenants match only G1; pass one sees A1 twice
            // and takes nothing, pass two sees only A1–G1 and takes it.
            chosen.AddRange(eligible.Where(p => adminCounts[p.Admin.Id] == 1 && agencyCounts[p.Agency.Id] == 1));
        }
        return chosen;
    }

    private static string TieBreakNote(Pair pair, List<Pair> tier)
    {
        // The pair itself is in the tier, so more than one sharing either bond means a rival
        // existed.
        var contested = tier.Count(p => p.Admin.Id == pair.Admin.Id || p.Agency.Id == pair.Agency.Id) > 1;
        return contested ? " Other bonds at this property; tenant names decided." : "";
    }

    /// <summary>
    /// Builds the suggestion text from the address level and notes, the amounts and the tenant
    /// agreement.
    /// </summary>
    private static string Describe(Pair p)
    {
        var parts = new List<string> { p.Address.IsSame ? "Same property" : "Probably the same property" };
        parts.AddRange(p.Address.Notes.Select(n => n.TrimEnd('.')));
        parts.Add(p.Admin.Balance == p.Agency.Held ? "same amount" : $"{Money.Format(p.Admin.Balance)} vs {Money.Format(p.Agency.Held)}");
        if (p.Tenants is TenantMatch.All or TenantMatch.Some) parts.Add("tenant names match");
        return string.Join("; ", parts) + ".";
    }

    /// <summary>
    /// The order is fixed: reference, address, value, rent, tenants.
    /// </summary>
    public static IReadOnlyList<CheckResult> Checks(AdministratorBond a, AgencyBond g, StateRules rules) =>
    [
        CheckReference(a, g),
        CheckAddress(a, g),
        CheckValue(a, g),
        CheckRent(a, g, rules),
        CheckTenants(a, g),
    ];

    private static CheckResult CheckReference(AdministratorBond a, AgencyBond g)
    {
        // Blank agency reference text and text that did not parse as a reference are reported
        // differently; both fail.
        if (g.Reference is not { } gr)
            return new CheckResult(CheckKind.Reference, CheckOutcome.Fail,
                string.IsNullOrWhiteSpace(g.ReferenceText) ? $"Agency has no bond reference; administrator has {a.ReferenceText}." : $"Agency reference '{g.ReferenceText}' is not a bond reference; administrator has {a.ReferenceText}.");
        if (a.Reference is not { } ar)
            return new CheckResult(CheckKind.Reference, CheckOutcome.Fail, $"Administrator reference '{a.ReferenceText}' is not valid.");

        // Pass only when both parsed references are equal.
        return ar == gr ? new CheckResult(CheckKind.Reference, CheckOutcome.Pass, ar.ToString()) : new CheckResult(CheckKind.Reference, CheckOutcome.Fail, $"Administrator {a.Reference} vs agency {g.Reference}.");
    }

    private static CheckResult CheckAddress(AdministratorBond a, AgencyBond g)
    {
        var cmp = AddressComparer.Compare(a.Address, g.Address);
        // The comparison's notes when there are any, otherwise the address itself.
        var text = cmp.Notes.Count == 0 ? a.Address.Normalised : string.Join(" ", cmp.Notes);
        // Same passes, Probable warns, and any other level fails, which a manual link can produce.
        return cmp.Level switch
        {
            AddressMatchLevel.Same => new CheckResult(CheckKind.Address, CheckOutcome.Pass, text),
            AddressMatchLevel.Probable => new CheckResult(CheckKind.Address, CheckOutcome.Warning, text),
            _ => new CheckResult(CheckKind.Address, CheckOutcome.Fail, text),
        };
    }

    private static CheckResult CheckValue(AdministratorBond a, AgencyBond g)
    {
        if (a.Balance == g.Held) return new CheckResult(CheckKind.Value, CheckOutcome.Pass, Money.Format(a.Balance));
        // The difference is positive when the administrator holds more than the agency.
        var diff = a.Balance - g.Held;
        return new CheckResult(CheckKind.Value, CheckOutcome.Fail, $"Administrator {Money.Format(a.Balance)} vs agency {Money.Format(g.Held)} (difference {Money.Format(diff)}).");
    }

    private static CheckResult CheckRent(AdministratorBond a, AgencyBond g, StateRules rules)
    {
        // A missing or non-positive weekly rent skips the check rather than failing it.
        if (g.Rent is not { Weekly: > 0 } rent)
            return new CheckResult(CheckKind.Rent, CheckOutcome.NotChecked, "Agency report has no rent.");

        // Example: weekly rent 500 and 4 weeks gives 2000 expected; a BondAmount of 1900 is 3.8
        // weeks and warns unless the tolerance is at least 100.
        var expected = rent.Weekly.Value * rules.BondWeeksOfRent;
        // The check uses BondAmount, not Balance; the pet bond is only mentioned in the text,
        // never added.
        var held = a.BondAmount;
        var petBond = a.PetBond > 0 ? $" plus {Money.Format(a.PetBond)} pet bond" : "";
        var weeks = Math.Round(held / rent.Weekly.Value, 1);
        var detail = $"{Money.Format(held)}{petBond} is {weeks.ToString("0.#", CultureInfo.InvariantCulture)} weeks of {Money.Format(rent.Weekly.Value)} rent; {rules.BondWeeksOfRent} weeks is {Money.Format(expected)}.";

        // The tolerance is inclusive, and a mismatch warns rather than fails.
        return Math.Abs(held - expected) <= rules.RentTolerance
            ? new CheckResult(CheckKind.Rent, CheckOutcome.Pass, $"{Money.Format(held)}{petBond} is {rules.BondWeeksOfRent} weeks of {Money.Format(rent.Weekly.Value)}.")
            : new CheckResult(CheckKind.Rent, CheckOutcome.Warning, detail);
    }

    /// <summary>
    /// Any tenant result other than All, Some or None is reported as not checked.
    /// </summary>
    private static CheckResult CheckTenants(AdministratorBond a, AgencyBond g) => TenantNames.Compare(a.Tenants, g.Tenants) switch
    {
        TenantMatch.All => new CheckResult(CheckKind.Tenants, CheckOutcome.Pass, "All tenants match."),
        TenantMatch.Some => new CheckResult(CheckKind.Tenants, CheckOutcome.Warning, $"Some tenants differ: {a.Tenants} vs {g.Tenants}."),
        TenantMatch.None => new CheckResult(CheckKind.Tenants, CheckOutcome.Fail, $"Tenants differ: {a.Tenants} vs {g.Tenants}."),
        _ => new CheckResult(CheckKind.Tenants, CheckOutcome.NotChecked, "Tenant names missing."),
    };

    /// <summary>
    /// Carries each pair's address and tenant comparisons so the tiers and suggestions do not
    /// recompute them.
    /// </summary>
    private sealed record Pair(AdministratorBond Admin, AgencyBond Agency, AddressComparison Address, TenantMatch Tenants);
}
