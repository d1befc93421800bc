using CalraTor.Core.Addresses;

namespace CalraTor.Core.Model;

/// <summary>
/// One bond as the administrator's report lists it.
/// </summary>
public sealed record AdministratorBond(
    int Id,
    string ReferenceText,
    BondReference? Reference,
    PropertyAddress Address,
    string Owners,
    string Tenants,
    decimal BondAmount,
    decimal PetBond,
    DateOnly? LodgedOn,
    string Status,
    decimal Balance);
