namespace CalraTor.Core.Model;

public enum CheckOutcome { Pass, NotChecked, Warning, Fail }

public enum MatchMethod { BondReference, AddressAndAmount, Manual }

public enum CheckKind
{
    Reference,
    Address,
    Tenants,

    /// <summary>
    /// The administrator's balance against what the agency holds.
    /// </summary>
    Value,

    /// <summary>The bond against the state's weeks of rent.</summary>
    Rent,
}

public sealed record CheckResult(CheckKind Kind, CheckOutcome Outcome, string Detail)
{
    public bool NeedsExplanation => Outcome is CheckOutcome.Warning or CheckOutcome.Fail;
}

/// <summary>
/// A proposed pairing and EVERYTHING observed about it.
/// </summary>
public sealed record BondMatch(
    AdministratorBond Administrator,
    AgencyBond Agency,
    MatchMethod Method,
    string Evidence,
    IReadOnlyList<CheckResult> Checks)
{
    /// <summary>
    /// Identifies the pairing.
    /// </summary>
    public string Id => $"M:{Administrator.Id}:{Agency.Id}";

    /// <summary>
    /// NotChecked does not count as an issue; only Warning and Fail need a person's explanation.
    /// </summary>
    public bool HasIssues => Checks.Any(c => c.NeedsExplanation);

    /// <summary>
    /// Only a passed value check counts as agreement; a value that was
    /// <see cref="CheckOutcome.NotChecked"/> does not.
    /// </summary>
    public bool ValuesAgree => Check(CheckKind.Value).Outcome == CheckOutcome.Pass;

    /// <summary>
    /// Throws when no check of that kind was recorded, so every match must carry one check per kind
    /// it is asked about.
    /// </summary>
    public CheckResult Check(CheckKind kind) => Checks.First(c => c.Kind == kind);
}
