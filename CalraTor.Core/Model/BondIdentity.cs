using CalraTor.Core.Addresses;

namespace CalraTor.Core.Model;

/// <summary>
/// A key for a bond that does not depend on the row it was read from:
/// its reference where it has one, otherwise its address and tenants.
/// </summary>
public static class BondIdentity
{
    public static string Of(AdministratorBond bond)
    {
        ArgumentNullException.ThrowIfNull(bond);
        return Of(bond.Reference, bond.Address, bond.Tenants);
    }

    public static string Of(AgencyBond bond)
    {
        ArgumentNullException.ThrowIfNull(bond);
        return Of(bond.Reference, bond.Address, bond.Tenants);
    }

    private static string Of(BondReference? reference, PropertyAddress address, string tenants)
    {
        // A reference, where present, settles identity whatever the address or tenants say.
        if (reference is { } known)
            return "ref:" + known;

        // Splitting on whitespace and dropping empties means "jo  SMITH " and "JO SMITH" give the
        // same key.
        var names = tenants.ToUpperInvariant()
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return "addr:" + address.Normalised.ToUpperInvariant() + "|" + string.Join(" ", names);
    }
}
