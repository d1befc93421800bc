namespace CalraTor.Core.Model;

/// <summary>
/// The administrator's side of a reconciliation, with the count and
/// total the report itself declares, where it declares them.
/// </summary>
public sealed record AdministratorReport(
    string SourceName,
    string State,
    string AgentName,
    DateOnly? Period,
    IReadOnlyList<AdministratorBond> Bonds,
    int? DeclaredCount,
    decimal? DeclaredTotal)
{
    /// <summary>
    /// This is the sum of the listed balances, which may differ from DeclaredTotal; compare the two
    /// to check the report against itself.
    /// </summary>
    public decimal Total => Bonds.Sum(b => b.Balance);
}
