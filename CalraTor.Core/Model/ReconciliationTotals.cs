namespace CalraTor.Core.Model;

/// <summary>Count and amount together.</summary>
public readonly record struct Total(int Count, decimal Amount)
{
    /// <summary>Totals a sequence. Materializes it first if it isn't already a collection, so the source is enumerated only once.</summary>
    public static Total Of<T>(IEnumerable<T> items, Func<T, decimal> amount)
    {
        // Arrays and lists already implement IReadOnlyCollection, so they are reused as they are.
        // Any other sequence is copied once into a list, so a lazy query is not run twice for the
        // count and the sum.
        var materialized = items as IReadOnlyCollection<T> ?? [.. items];
        // An empty sequence gives Count 0 and Amount 0. Decimal addition that exceeds its range
        // throws OverflowException. For example, amounts 100.50 and 250 give Total(2, 350.50).
        return new(materialized.Count, materialized.Sum(amount));
    }
}

/// <summary>
/// Every class of the match, totalled: everything Administrator lists, everything Agency
/// lists, the matched bonds as each side reports them, and what only one side lists.
/// </summary>
public sealed record ReconciliationTotals(
    Total Administrator, Total Agency,
    Total Matched, Total MatchedAgency,
    Total AdministratorOnly, Total AgencyOnly)
{
    /// <summary>How far the matched Administrator amount is from the matched Agency amount.</summary>
    public decimal MatchedDifference => Matched.Amount - MatchedAgency.Amount;

    /// <summary>
    /// The whole-file equality: what Administrator lists, less what only it lists, plus what only
    /// Agency lists, is exactly what Agency lists.
    /// </summary>
    public bool Reconciles =>
        Administrator.Amount - AdministratorOnly.Amount + AgencyOnly.Amount == Agency.Amount;
}
