using System.Runtime.CompilerServices;

namespace CalraTor.Core.Addresses;

public enum AddressMatchLevel { Different, Probable, Same }

/// <summary>How two addresses compare, with one sentence per difference found.</summary>
public sealed record AddressComparison(AddressMatchLevel Level, IReadOnlyList<string> Notes)
{
    public bool IsSame => Level == AddressMatchLevel.Same;
    public bool IsAtLeastProbable => Level >= AddressMatchLevel.Probable;
}

public static class AddressComparer
{
    // The engine compares every open pair, so each address is read into parts once.
    private static readonly ConditionalWeakTable<PropertyAddress, AddressParser.AddressParts> Read = new();

    /// <summary>
    /// The same property when the normalised addresses agree (a state or postcode that only one
    /// side gives is set aside); probably the same when the street number and name agree but the
    /// unit, street type or suburb differs or is missing on one side; otherwise not.
    /// </summary>
    public static AddressComparison Compare(PropertyAddress a, PropertyAddress b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        var x = Read.GetValue(a, p => AddressParser.Parts(p.Raw));
        var y = Read.GetValue(b, p => AddressParser.Parts(p.Raw));

        if (x.Number.Length == 0 || x.Number != y.Number || x.Street != y.Street)
            return new(AddressMatchLevel.Different, [$"Street differs: {Street(x)} vs {Street(y)}."]);

        var notes = new List<string>();
        Part(notes, "Unit", x.Unit, y.Unit, bothNeeded: false);
        Part(notes, "Street type", x.StreetType, y.StreetType, bothNeeded: false);
        Part(notes, "Suburb", x.Suburb, y.Suburb, bothNeeded: false);
        Part(notes, "State", x.State, y.State, bothNeeded: true);
        Part(notes, "Postcode", x.Postcode, y.Postcode, bothNeeded: true);
        return new(notes.Count == 0 ? AddressMatchLevel.Same : AddressMatchLevel.Probable, notes);
    }

    private static void Part(List<string> notes, string name, string? x, string? y, bool bothNeeded)
    {
        if (x == y || (bothNeeded && (x is null || y is null))) return;
        notes.Add(x is null || y is null
            ? $"{name} {x ?? y} on one report only."
            : $"{name} differs: {x} vs {y}.");
    }

    private static string Street(AddressParser.AddressParts p) =>
        string.Join(' ', new[] { p.Number, p.Street, p.StreetType }.Where(s => !string.IsNullOrEmpty(s)));
}
