namespace CalraTor.Core.Model;

/// <summary>The result of comparing the administrator's report of bonds against the agency's own report.</summary>
/// <param name="ReconcileBy">
/// The date by which the month being reconciled has to be settled, or <c>null</c> when it isn't known.
/// </param>
/// <param name="AgencyExcluded">
/// Every agency bond an <see cref="AgencyExclusion"/> removed. See <see cref="ExcludedAgencyBond"/>.
/// </param>
public sealed record Reconciliation(
    AdministratorReport AdministratorReport,
    AgencyReport AgencyReport,
    StateRules Rules,
    IReadOnlyList<BondMatch> Matched,
    IReadOnlyList<AdministratorBond> AdministratorOnly,
    IReadOnlyList<AgencyBond> AgencyOnly,
    IReadOnlyList<AgencyBond> AgencyNothingHeld,
    IReadOnlyList<Suggestion> Suggestions,
    ReconciliationTotals Totals,
    DateOnly? ReconcileBy,
    IReadOnlyList<ExcludedAgencyBond> AgencyExcluded);

/// <summary>
/// One <see cref="AgencyBond"/> that an <see cref="AgencyExclusion"/> removed from reconciliation,
/// pairing it with why.
/// </summary>
public sealed record ExcludedAgencyBond(AgencyBond Bond, AgencyExclusion Exclusion);
