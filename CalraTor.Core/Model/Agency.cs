using CalraTor.Core.Addresses;

namespace CalraTor.Core.Model;

/// <summary>
/// One bond as holding agencies report it.
/// </summary>
public sealed record AgencyRow(
    int Line,
    string ReferenceText,
    BondReference? Reference,
    PropertyAddress Address,
    string Tenants,
    decimal Held,
    decimal? Required,
    Rent? Rent,
    string Note,
    string? Manager = null);

/// <summary>One parsed export in any format.</summary>
public sealed record AgencyReport(
    string SourceName,
    AgencySystem System,
    string AgencyName,
    DateOnly? ReportDate,
    IReadOnlyList<AgencyRow> Rows)
{
    /// <summary>
    /// Sums held money over every row, so a bond split across several rows is counted once per row.
    /// </summary>
    public decimal Total => Rows.Sum(r => r.Held);
}

/// <summary>
/// One bond — rows of one agency that are the same record.
/// </summary>
public sealed record AgencyBond(string Id, IReadOnlyList<AgencyRow> Rows)
{
    /// <summary>
    /// The representative row. Reference, address and tenants are read
    /// from it; money is summed over all rows instead.
    /// </summary>
    public AgencyRow First => Rows[0];

    public BondReference? Reference => First.Reference;
    public string ReferenceText => First.ReferenceText;
    public PropertyAddress Address => First.Address;
    public string Tenants => First.Tenants;

    /// <summary>
    /// Summed over all rows; two rows of 100 and 250 give 350.
    /// </summary>
    public decimal Held => Rows.Sum(r => r.Held);

    /// <summary>
    /// Takes the first row that states a rent; later rows' rents are ignored even when they differ.
    /// </summary>
    public Rent? Rent => Rows.Select(r => r.Rent).FirstOrDefault(r => r.HasValue);

    /// <summary>Null when no member stated one.</summary>
    public decimal? Required =>
        Rows.Any(r => r.Required.HasValue) ? Rows.Sum(r => r.Required ?? 0) : null;
}

/// <summary>The property-management system an agency report came from.</summary>
public enum AgencySystem { Unknown, PropertyMe, PropertyTree, Ailo }
